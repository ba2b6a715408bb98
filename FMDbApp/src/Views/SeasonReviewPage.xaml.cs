/*
 * Binds the page to a season review view model and builds each bindable list's rows in code
 * through the page's row builders. Tap handlers read the tapped element's BindingContext, check
 * its type and pass the item or its key to the view model. The view model raises
 * PlayerOpenRequested, and the page answers by navigating through Shell. Loading is started each
 * time the page appears, without awaiting it.
 */
using IxreVia.ViewModels.SeasonReview;
using System.Globalization;

namespace FMDbApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SeasonReviewPage : ContentPage
{
    private readonly SeasonReviewViewModel _viewModel;
    /// <summary>
    /// Rises by one on every card tap and is never reset, so each tap's ZIndex is higher than all
    /// earlier ones; after taps on cards A, B, A, card A has 3 and B has 2.
    /// </summary>
    private int _frontmost;

    public SeasonReviewPage(SeasonReviewViewModel viewModel)
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(RolePitch, new DataTemplate(CreatePitchPlayer));
        // The popup's lists take their rows from the page's row builders.
        BindableLayout.SetItemTemplate(SquadRows, new DataTemplate(CreatePlayerRow));
        // The riser and faller lists each get their own template instance from a separate call.
        BindableLayout.SetItemTemplate(RiserRows, CreateRankedPlayerRowTemplate());
        BindableLayout.SetItemTemplate(FallerRows, CreateRankedPlayerRowTemplate());
        BindableLayout.SetItemTemplate(TableRows, new DataTemplate(CreateStandingRow));
        BindableLayout.SetItemTemplate(TieRows, new DataTemplate(BuildTieRow));

        BindingContext = _viewModel = viewModel;
        // The id is formatted with the invariant culture so the query value does not change with
        // the device locale.
        viewModel.PlayerOpenRequested += (_, id) =>
            Shell.Current.GoToAsync(AppShell.PlayerInformationRoute,
                new ShellNavigationQueryParameters { { "playerId", id.ToString(CultureInfo.InvariantCulture) } });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is discarded, so OnAppearing returns before loading finishes.
        _ = _viewModel.EnsureLoadedAsync();
    }

    private void OnSeasonTapped(object? sender, TappedEventArgs e)
    {
        // A tap whose element is not bound to a SeasonOption does nothing.
        if ((sender as BindableObject)?.BindingContext is SeasonOption season)
            _ = _viewModel.SelectSeasonAsync(season.StartYear);
    }

    private void OnCompetitionTapped(object? sender, TappedEventArgs e)
    {
        _viewModel.OpenCompetition((sender as BindableObject)?.BindingContext as CompetitionLine);
    }

    private void OnSlotCardTapped(object? sender, TappedEventArgs e)
    {
        // The tapped card comes to the front of all cards raised before it.
        if (sender is VisualElement card)
            card.ZIndex = ++_frontmost;
    }

    private void OnRatingsByRole(object? sender, EventArgs e)
    {
        _viewModel.OpenRatingsByRole((sender as BindableObject)?.BindingContext as SlotCard);
    }

    private void OnSlotTabTapped(object? sender, TappedEventArgs e)
    {
        _viewModel.SelectSlotPlayer((sender as BindableObject)?.BindingContext as SlotTab);
    }

    private void OnPlayerTapped(object? sender, TappedEventArgs e)
    {
        // Player lines and mover lines both carry a UniqueId.
        var id = (sender as BindableObject)?.BindingContext switch
        {
            PlayerLine p => p.UniqueId,
            MoverLine m => m.UniqueId,
            _ => 0L
        };
        // Zero marks a context that is neither line type, and such a tap is ignored.
        if (id != 0)
        {
            _viewModel.ClosePopup();
            _viewModel.OpenPlayer(id);
        }
    }

    private void OnTrophyCabinet(object? sender, EventArgs e)
    {
        _ = Shell.Current.GoToAsync(AppShell.CompetitionTrackerRoute);
    }

    private void OnSquadPlanner(object? sender, EventArgs e)
    {
        _ = Shell.Current.GoToAsync(AppShell.SquadPlannerRoute);
    }
}
