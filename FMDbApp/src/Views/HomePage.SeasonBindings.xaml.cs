/*
 * Builds compiled bindings for the home page from static lambdas, and each call returns a new
 * BindingBase from BindingBase.Create. The page-level bindings take HomeViewModel as source and
 * reach into Season or Ambitions with ?., so while either is null the path yields null instead of
 * throwing. The item-level bindings take HubCompetition, HubLeaderBoard or HubLeader as source and
 * resolve only when the element's binding context is of that type.
 */
using FMDbApp.ViewModels;
using System.Windows.Input;

// The [RelayCommand] properties are bound typed as ICommand: the binding generator reads a command
// it cannot see (another generator makes it) as ICommand, and its interceptor only applies when the
// lambda returns that type.
namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
    // Season summary

    internal static BindingBase LastFivePointsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Season?.LastFivePoints);

    /// <summary>
    /// Yields null, not an empty collection, while Season is null, so the target sees no items
    /// until a season loads.
    /// </summary>
    internal static BindingBase CompetitionsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Season?.Competitions);

    /// <summary>
    /// Uses HubCompetition as source, so this and the next three bindings suit the items of a
    /// templated list, not the page's HomeViewModel context.
    /// </summary>
    internal static BindingBase CompetitionTipBinding() =>
        BindingBase.Create(static (HubCompetition competition) => competition.Tip);

    internal static BindingBase CompetitionNameBinding() =>
        BindingBase.Create(static (HubCompetition competition) => competition.Name);

    internal static BindingBase CompetitionStatusBinding() =>
        BindingBase.Create(static (HubCompetition competition) => competition.Status);

    internal static BindingBase CompetitionStatusColorBinding() =>
        BindingBase.Create(static (HubCompetition competition) => competition.StatusColor);

    // Leader boards

    internal static BindingBase LeaderBoardsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Season?.Leaders);

    /// <summary>
    /// Uses HubLeaderBoard as source; the Leaders binding of this group hands a board's leaders on
    /// to the HubLeader bindings.
    /// </summary>
    internal static BindingBase LeaderBoardColumnBinding() =>
        BindingBase.Create(static (HubLeaderBoard board) => board.Column);

    internal static BindingBase LeaderBoardTitleBinding() =>
        BindingBase.Create(static (HubLeaderBoard board) => board.Title);

    internal static BindingBase LeaderBoardLeadersBinding() =>
        BindingBase.Create(static (HubLeaderBoard board) => board.Leaders);

    /// <summary>
    /// The HubLeader bindings are the innermost item type among these bindings.
    /// </summary>
    internal static BindingBase LeaderRankBinding() =>
        BindingBase.Create(static (HubLeader leader) => leader.Rank);

    internal static BindingBase LeaderNameBinding() =>
        BindingBase.Create(static (HubLeader leader) => leader.Name);

    internal static BindingBase LeaderFigureBinding() =>
        BindingBase.Create(static (HubLeader leader) => leader.Figure);

    internal static BindingBase LeaderFigureColorBinding() =>
        BindingBase.Create(static (HubLeader leader) => leader.FigureColor);

    // Season note and tiles

    internal static BindingBase SeasonNoteBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.SeasonNote);

    /// <summary>
    /// Has no null-conditional step, so it reads HasNoSeason straight from the view model even when
    /// Season is null.
    /// </summary>
    internal static BindingBase HasNoSeasonBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.HasNoSeason);

    internal static BindingBase HolidayViewCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    internal static BindingBase HolidayViewTileBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.HolidayView);

    /// <summary>
    /// Resolves to the same OpenCommand as the holiday tile's command binding, so the two tiles
    /// share one command.
    /// </summary>
    internal static BindingBase SeasonReviewCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    internal static BindingBase SeasonReviewTileBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.SeasonReview);

    // Ambitions

    internal static BindingBase AmbitionsSeasonLabelBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Ambitions?.SeasonLabel);

    /// <summary>
    /// The false null value turns a missing Ambitions into false rather than null, so a bool target
    /// still gets a real value before ambitions load.
    /// </summary>
    internal static BindingBase HasAmbitionsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Ambitions?.HasAmbitions, targetNullValue: false);

    /// <summary>
    /// Cast to ICommand for the same reason as the other command bindings.
    /// </summary>
    internal static BindingBase NextAmbitionPageCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.NextAmbitionPageCommand);
}
