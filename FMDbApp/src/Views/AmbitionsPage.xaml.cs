/*
 * Code-behind for a page that fills two row containers before binding its view model, then ties
 * the view model to page visibility: it attaches and subscribes to add requests on appearing, and
 * undoes both on disappearing. An add request opens a wizard popup, and a button navigates to
 * another route. Each is guarded against reentry.
 */
using IxreVia.ViewModels.Ambitions;
using FMDbApp.Popups;
using CommunityToolkit.Maui.Extensions;

namespace FMDbApp.Views;

public partial class AmbitionsPage : ContentPage
{
    private readonly AmbitionsViewModel _viewModel;
    private bool _navigating;
    private bool _wizardOpen;

    public AmbitionsPage(AmbitionsViewModel viewModel)
    {
        InitializeComponent();
        BuildRows(AmbitionsRows);
        BuildPastSeasonRows(PastSeasonRows);
        BindingContext = _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.Attach();
        // Removed again in OnDisappearing, so repeated appearances never stack duplicate handlers.
        _viewModel.AddRequested += OnAddRequested;
        _viewModel.LoadCommand.Execute(null);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _viewModel.AddRequested -= OnAddRequested;
        _viewModel.Detach();
    }

    private async void OnAddRequested(object? sender, EventArgs e)
    {
        // Drops repeated requests while the popup is already showing.
        if (_wizardOpen) { return; }
        _wizardOpen = true;
        try
        {
            await this.ShowPopupAsync(new AmbitionWizardPopup(_viewModel));
        }
        finally
        {
            _wizardOpen = false;
            // Runs in finally, so the adding state clears even if the popup throws.
            _viewModel.IsAdding = false;
        }
    }

    private async void OnCabinetClicked(object sender, EventArgs e)
    {
        // Ignores extra taps while a navigation is still pending.
        if (_navigating) { return; }
        
        _navigating = true;
        try
        {
            await Shell.Current.GoToAsync("CompetitionTracker");
        }
        finally
        {
            _navigating = false;
        }
    }
    
}
