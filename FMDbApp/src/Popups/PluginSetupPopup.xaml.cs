/*
 * Popup code-behind that binds the supplied view model, starts its refresh, and closes itself from
 * a click handler.
 */
using FMDbApp.ViewModels;

namespace FMDbApp.Popups;

public partial class PluginSetupPopup : CommunityToolkit.Maui.Views.Popup
{
    public PluginSetupPopup(PluginSetupViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        ViewModel = viewModel;
        // Constructors cannot await, so the refresh starts unawaited and may still be running
        // after construction returns.
        _ = viewModel.RefreshCommand.ExecuteAsync(null);
    }

    public PluginSetupViewModel ViewModel { get; }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }
}
