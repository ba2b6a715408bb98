/*
 * Shows a popup bound to the ambitions view model, closing it when IsAdding turns false and
 * clearing IsAdding when the popup closes some other way.
 */
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Ambitions;

namespace FMDbApp.Popups;

public partial class AmbitionWizardPopup : Popup
{
    private readonly AmbitionsViewModel _viewModel;
    private bool _closing;

    public AmbitionWizardPopup(AmbitionsViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelChanged;

        Closed += (_, _) =>
        {
            _closing = true;
            // Unsubscribed before IsAdding is cleared, so that change cannot start a second close.
            _viewModel.PropertyChanged -= OnViewModelChanged;

            _viewModel.IsAdding = false;
        };
    }

    private async void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name means every property changed, so IsAdding is checked then
        // too.
        if (!_closing && !_viewModel.IsAdding && e.PropertyName is nameof(AmbitionsViewModel.IsAdding) or "" or null)
        {
            _closing = true;
            await CloseAsync();
        }
    }
}
