/*
 * Shows a Community Toolkit popup whose XAML binds to the given season view model, exposes that
 * model to callers, and closes from the close handler.
 */
using CommunityToolkit.Maui.Views;
using FMDbApp.ViewModels;

namespace FMDbApp.Popups;

public partial class SeasonAttributesPopup : Popup
{
    public SeasonAttributesPopup(SeasonAttributesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        ViewModel = viewModel;
    }

    public SeasonAttributesViewModel ViewModel { get; }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Awaiting lets the handler wait for the popup's close to complete.
        await CloseAsync();
    }
}
