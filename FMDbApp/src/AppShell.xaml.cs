/*
 * Shell that registers the detail-page routes and screens every navigation through NonCheatMode by
 * the target's last route segment. Construction starts save watching and the faces handoff and
 * begins an entitlement refresh without awaiting it. When the mode changes, LeaveHiddenPage runs
 * on the main thread and backs out of the current page if it is no longer allowed. LastRoute gives
 * the navigation check and the mode-change handler the same segment to test.
 */
using FMDbApp.Services;
using FMDbApp.Services.Pass;

namespace FMDbApp;

public partial class AppShell : Shell
{
    public const string SquadPlannerRoute = "SquadPlanner";
    public const string PlayerSearchRoute = "PlayerSearch";
    public const string DetailedStatsRoute = "DetailedStats";
    public const string StaffSearchRoute = "StaffSearch";
    public const string StaffPlannerRoute = "StaffPlanner";
    public const string ContractsRoute = "Contracts";
    public const string HolidayModeRoute = "HolidayMode";
    public const string ManagerEditorRoute = "ManagerEditor";
    public const string RegenWatcherRoute = "RegenWatcher";
    public const string IntakeRoute = "Intake";
    public const string CompetitionTrackerRoute = "CompetitionTracker";
    public const string SeasonReviewRoute = "SeasonReview";
    public const string AmbitionsRoute = "Ambitions";
    public const string PlayerInformationRoute = "PlayerInformation";
    public const string SimilarPlayersRoute = "SimilarPlayers";
    public const string LegendsRoute = "Legends";

    private readonly NonCheatMode _nonCheat;

    public AppShell(SaveWatchService saveWatch, EntitlementService entitlements,
        NonCheatMode nonCheat, FacesCareerPublisher facesHandoff)
    {
        _nonCheat = nonCheat;
        InitializeComponent();
        // The handler is marshalled to the main thread because Shell navigation has to run there.
        _nonCheat.Changed += () => MainThread.BeginInvokeOnMainThread(LeaveHiddenPage);
        saveWatch.Start();
        facesHandoff.Start();
        // Discarding the task lets construction finish before the refresh completes.
        _ = entitlements.RefreshAsync();

        Routing.RegisterRoute(SquadPlannerRoute, typeof(Views.SquadPlannerPage));
        Routing.RegisterRoute(PlayerSearchRoute, typeof(Views.PlayerSearchPage));
        Routing.RegisterRoute(DetailedStatsRoute, typeof(Views.DetailedStatsPage));
        Routing.RegisterRoute(StaffSearchRoute, typeof(Views.StaffSearchPage));
        Routing.RegisterRoute(StaffPlannerRoute, typeof(Views.StaffPlannerPage));
        Routing.RegisterRoute(ContractsRoute, typeof(Views.ContractsPage));
        Routing.RegisterRoute(HolidayModeRoute, typeof(Views.HolidayModePage));
        Routing.RegisterRoute(ManagerEditorRoute, typeof(Views.ManagerEditorPage));
        Routing.RegisterRoute(RegenWatcherRoute, typeof(Views.RegenWatcherPage));
        Routing.RegisterRoute(IntakeRoute, typeof(Views.IntakeReviewPage));
        Routing.RegisterRoute(CompetitionTrackerRoute, typeof(Views.CompetitionTrackerPage));
        Routing.RegisterRoute(SeasonReviewRoute, typeof(Views.SeasonReviewPage));
        Routing.RegisterRoute(AmbitionsRoute, typeof(Views.AmbitionsPage));
        Routing.RegisterRoute(PlayerInformationRoute, typeof(Views.PlayerInformationPage));
        Routing.RegisterRoute(SimilarPlayersRoute, typeof(Views.SimilarPlayersPage));
        // Legends is registered only when this flag is set; otherwise the Legends route has no
        // page behind it.
        if (IxreVia.Contracts.ReleaseFeatures.Titans)
        {
            Routing.RegisterRoute(LegendsRoute, typeof(FMDbApp.Views.LegendsPage));
        }
    }

    /// <summary>
    /// Last non-empty segment of a navigation location, e.g. "StaffSearch" for
    /// "//Home/StaffSearch".
    /// </summary>
    private static string LastRoute(string location)
    {
        // Trimming and removing empty entries turn "//Home/StaffSearch/" into "StaffSearch". An
        // empty location or "//" yields null from LastOrDefault, which becomes an empty string.
        string trimmed = location.TrimEnd('/');
        return trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
    }

    protected override void OnNavigating(ShellNavigatingEventArgs args)
    {
        base.OnNavigating(args);
        // A null target or location skips the check and lets navigation proceed.
        var location = args.Target?.Location;
        // A disallowed route is only blocked when the navigation can be cancelled; otherwise it
        // goes ahead.
        if (location is not null
            && !_nonCheat.Allows(LastRoute(location.OriginalString))
            && args.CanCancel)
        {
            args.Cancel();
        }
    }

    /// <summary>Switching ON must not strand the user on a page that just disappeared.</summary>
    private void LeaveHiddenPage()
    {
        var current = CurrentState?.Location;
        if (current is not null && !_nonCheat.Allows(LastRoute(current.OriginalString)))
        {
            // The ".." route goes back one level, and that navigation also passes through
            // OnNavigating.
            _ = GoToAsync("..");
        }
    }
}
