using System.Collections;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMDbApp.Controls;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.ViewModels.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Squad;
using FMPlayerDb.Pages;

namespace FMDbApp.ViewModels;

/// <summary>The home screen: the main tiles and the tool links, and the hub cards filled in from the loaded save.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    private readonly PlayerDatabaseService _database;
    private readonly ImportDialogService _importDialog;
    private readonly ShortlistService _shortlists;
    private readonly EntitlementService _entitlements;
    private readonly PassPromptService _pass;
    private readonly RegenWatchService _regens;
    /// <summary>
    /// True while a tile open is in progress.
    /// </summary>
    private bool _navigating;

    // The background open of the last save while it runs; a tapped tile waits for it before it navigates.
    private Task<bool>? _opening;

    private readonly SquadPlannerViewModel _planner;
    private readonly NonCheatMode _nonCheat;
    private readonly SavePageDocumentsService _pages;
    private readonly HolidayModeService _holiday;
    private readonly ICareerGateway _gateway;
    private readonly ICareerContext _careers;
    private readonly ProfileMatchWatch _matches;
    private readonly IxreVia.ViewModels.Staff.StaffPlanStore _staffPlans;
    private readonly IxreVia.ViewModels.Ambitions.AmbitionTracker _ambitions;
    private bool _hubLoading;
    /// <summary>
    /// The key of the intake stage shown as news but not yet marked seen.
    /// </summary>
    private string? _intakeKey;
    /// <summary>
    /// Season games keyed by UniqueId as (starts, substitutes, rating × 100). Each season load
    /// replaces it whole, and it starts empty, so a youth redraw before then finds no games.
    /// </summary>
    private IReadOnlyDictionary<long, (int, int, int?)> _seasonGames = new Dictionary<long, (int, int, int?)>();

    public HomeViewModel(
        PlayerDatabaseService database,
        ImportDialogService importDialog,
        ShortlistService shortlists,
        EntitlementService entitlements,
        PassPromptService pass,
        RegenWatchService regens,
        SquadPlannerViewModel planner,
        HolidayModeService holiday,
        ICareerGateway gateway,
        ICareerContext careers,
        ProfileMatchWatch matches,
        IxreVia.ViewModels.Staff.StaffPlanStore staffPlans,
        IxreVia.ViewModels.Ambitions.AmbitionTracker ambitions,
        NonCheatMode nonCheat,
        SaveWatchService saveWatch,
        SavePageDocumentsService pages)
    {
        _nonCheat = nonCheat;
        _pages = pages;
        // The watcher says when a holiday day has been filed, so the season card reloads by itself.
        saveWatch.HolidayFiled += () => MainThread.BeginInvokeOnMainThread(() => _ = Guard(LoadSeasonAsync));
        _ambitions = ambitions;
        _planner = planner;
        _holiday = holiday;
        _gateway = gateway;
        _careers = careers;
        _matches = matches;
        _staffPlans = staffPlans;
        _database = database;
        _importDialog = importDialog;
        _shortlists = shortlists;
        _entitlements = entitlements;
        _pass = pass;
        _regens = regens;

        // The New Regens companion exists only when non-cheat mode allows the watcher.
        Scouting = new HomeTile(PageThumbKind.Search, "Scouting", "Every player in the save, by Effective CA today and, with the pass, at his peak.", "PlayerSearch")
            { OpenCommand = OpenCommand, Companion = _nonCheat.Allows("RegenWatcher") ? Tile(PageThumbKind.Search, "New Regens", "New since last time.", "RegenWatcher") : null };
        SquadPlanner = Tile(PageThumbKind.Squad, "Squad Planner", "Now and the seasons ahead on one pitch, and the gaps worth buying for.", "SquadPlanner");
        Staff = new HomeTile(PageThumbKind.Staff, "Staff Search", "Every coach and scout in the save, with the hidden attributes FM never shows, and with the pass where they are heading.", "StaffSearch")
            { OpenCommand = OpenCommand, Companion = Tile(PageThumbKind.Staff, "Staff Planner", "Your backroom by department, ranked.", "StaffPlanner") };
        CoreTiles = [Scouting, SquadPlanner, Staff];
        // A core tile's column is its index, 0 to 2.
        for (var i = 0; i < CoreTiles.Count; i++) CoreTiles[i].Column = i;

        Intake = Tile(PageThumbKind.Intake, "Youth Intake", "See this season's intake before it arrives, and with the pass who each boy becomes.", "Intake");

        // The tool links. Non-cheat mode can hide the trophy, stats, holiday and manager pages; FM Titans depends only on
        // the release and always comes last.
        var trophies = new[] { Link("\uEB45", "Trophy Cabinet", "Every trophy of the career", "CompetitionTracker", gold: true), Link("\uEA59", "Stats", "Every season FM records", "DetailedStats"), Link("\uEF3D", "Holiday View", "Your week while FM is on holiday", "HolidayMode") };
        var manager = IxreVia.Contracts.ReleaseFeatures.ManagerEditor ? new[] { Link("\uEB4D", "Your Manager", "Your own attributes and reputation", "ManagerEditor") } : [];
        var titans = IxreVia.Contracts.ReleaseFeatures.Titans ? new[] { Link("\uEB2E", "FM Titans", "Cult heroes, back at their clubs", "Legends") } : [];
        var tools = new List<HomeTile>();
        // Non-cheat mode filters by route; the Titans link is added after the filter, so it is
        // never hidden by it.
        tools.AddRange(trophies.Concat(manager).Where(t => _nonCheat.Allows(t.Route)));
        tools.AddRange(titans);
        ToolTiles = tools;
        // Tool columns follow the order after filtering, so a hidden tool leaves no gap.
        for (var i = 0; i < ToolTiles.Count; i++) ToolTiles[i].Column = i;

        HolidayView = trophies.First(t => t.Route == "HolidayMode");

        SeasonReview = Link("\uEB43", "Season Review", "How the season went, and where to strengthen", "SeasonReview");
        StatsTile = trophies.First(t => t.Route == "DetailedStats");
        AmbitionsPage = Tile(PageThumbKind.Search, "Ambitions", "Goals you set yourself for this career", "Ambitions");
        TrophyCabinet = trophies.First(t => t.Route == "CompetitionTracker");
        ContractsSquadTile = Tile(PageThumbKind.Search, "Contracts", "Every planner player's contract.", "Contracts");
        ContractsStaffTile = Tile(PageThumbKind.Staff, "Contracts", "Every member of staff's contract.", "Contracts?tab=staff");
    }

    private HomeTile Link(string icon, string title, string blurb, string route, bool gold = false)
        => new(PageThumbKind.Search, title, blurb, route) { OpenCommand = OpenCommand, Icon = icon, IsIconGold = gold };

    private HomeTile Tile(PageThumbKind kind, string title, string blurb, string route) => new(kind, title, blurb, route) { OpenCommand = OpenCommand };

    /// <summary>Every tile the home screen carries, which the availability switch and the chip reads walk.</summary>
    private IEnumerable<HomeTile> AllTiles => [.. CoreTiles, .. CoreTiles.Select(t => t.Companion).OfType<HomeTile>(), Intake, .. ToolTiles, SeasonReview, AmbitionsPage, ContractsSquadTile, ContractsStaffTile];

    /// <summary>The three main tiles, each with its column.</summary>
    public IReadOnlyList<HomeTile> CoreTiles { get; }

    public HomeTile Scouting { get; }
    public HomeTile SquadPlanner { get; }
    public HomeTile Staff { get; }
    public HomeTile Intake { get; }

    /// <summary>The tool links, each with its column.</summary>
    public IReadOnlyList<HomeTile> ToolTiles { get; }

    public HomeTile StatsTile { get; private set; }

    [ObservableProperty] public partial string SaveName { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsDatabaseLoaded { get; set; }

    // Whether the pass is on, and the line that says until when.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProjectionOffered))] public partial bool HasPass { get; set; }
    [ObservableProperty] public partial string PassLine { get; set; } = string.Empty;
    public bool IsProjectionOffered => !HasPass;

    partial void OnIsDatabaseLoadedChanged(bool value)
    {
        // Every tile, companions and tool links included, follows the loaded state.
        foreach (var tile in AllTiles) tile.IsAvailable = value;
    }

    partial void OnHasPassChanged(bool value)
    {
        // The pitch depends on HasPass, so it is redrawn only once the planner has slots to draw.
        if (PitchSlots.Count > 0) ShowSquad();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        ReadPass();

        if (!_database.IsAvailable)
        {
            // At a cold start the file can be on disk already and the real open can be seconds away. The last import's path
            // is the one place to know that cheaply, so the home screen shows a save before anyone taps one.
            if (_opening is null)
            {
                IsDatabaseLoaded = !string.IsNullOrEmpty(DatabaseCatalog.LastOpened());
                // The open runs on the thread pool so the home screen is not held up.
                _opening = Task.Run(_database.EnsureOpen);
            }
            // Clearing the task in finally lets a later refresh start a fresh open after one that
            // failed. A second caller that arrives while it runs awaits the same task.
            try { await _opening; }
            finally { _opening = null; }
        }

        // The real open result replaces the guess made above.
        IsDatabaseLoaded = _database.IsAvailable;
        // No save name while nothing is loaded.
        SaveName = IsDatabaseLoaded ? _database.SaveLabel : string.Empty;

        await ReadSnapshotAsync();
        // Not awaited; LoadHubAsync ignores a call while one is running.
        _ = LoadHubAsync();
    }

    private void ReadPass()
    {
        HasPass = _entitlements.Has("projection");
        // The end date is shown in local time as day, short month and four-digit year; without one
        // the line is just "On".
        PassLine = _entitlements.Current?.PassEndsUtc is { } end
            ? "On until " + end.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture)
            : "On";
    }

    /// <summary>Asks for the pass where Projected is shown, which answers at once for anyone who already has it.</summary>
    [RelayCommand]
    private async Task SeeProjectionAsync()
    {
        // Re-reading the pass and snapshot afterwards shows the new state at once.
        await _pass.EnsureAsync("projection");
        ReadPass();
        await ReadSnapshotAsync();
    }

    /// <summary>Reads every tile's summary figures off the loaded database, one background hop for the lot.</summary>
    private async Task ReadSnapshotAsync()
    {
        // An unloaded save clears every chip so old counts do not stay under the greyed cards.
        if (!IsDatabaseLoaded)
        {
            // Left over from an open, so a save that no longer opens does not keep its counts under the greyed cards.
            foreach (var tile in AllTiles) tile.Chips = [];
            return;
        }

        // Captured before the background read, so the Intake chip matches the pass state the read
        // started with.
        var hasPass = HasPass;
        // One background hop reads every tile's figures.
        var snapshot = await Task.Run(() => HomeSnapshot.Read(_database, _shortlists));
        Scouting.Chips = snapshot.Scouting;
        SquadPlanner.Chips = snapshot.Squad;
        // The Intake chip is shown only with the pass.
        Intake.Chips = hasPass ? [new HomeChip("Projected · closest after FM's last roll", true)] : [];
        await ReadNewRegensAsync();

        SetChips("Holiday View", snapshot.Holiday);
        SetChips("Trophy Cabinet", snapshot.Trophies);
        SetChips("Stats", snapshot.Stats);
    }

    /// <summary>Counts the regens that appeared after the newest one the watcher last marked, for the line under the
    /// Scouting tile.</summary>
    private async Task ReadNewRegensAsync()
    {
        try
        {
            var document = await _regens.LoadAsync();
            // No document or no marks clears the note. This also keeps Max below from running on
            // an empty list, which would throw.
            if (document is not (_, { Marks.Count: > 0 } rec)) { Scouting.CompanionNote = string.Empty; return; }
            // The highest marked HolderId is the threshold; only regens after it are counted.
            var last = rec.Marks.Max(m => m.HolderId);
            var found = (await _regens.ReadNewAsync(last)).Count;
            Scouting.CompanionNote = found.ToString("N0", CultureInfo.CurrentCulture) + " since last time";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Scouting.CompanionNote = string.Empty; }
    }

    /// <summary>
    /// Matches on the exact title given in the constructor and skips coming-soon tiles. When
    /// non-cheat mode has left out that tool, nothing matches and the chips are dropped.
    /// </summary>
    private void SetChips(string title, IReadOnlyList<HomeChip> chips)
        => AllTiles.FirstOrDefault(t => !t.IsComingSoon && string.Equals(t.Title, title, StringComparison.Ordinal))?.Chips = chips;

    [RelayCommand]
    private async Task LoadSaveAsync()
    {
        await _importDialog.ShowAsync();
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task OpenAsync(HomeTile? tile)
    {
        OpenLog($"click {tile?.Title ?? "(no tile)"}: route={tile?.Route}, comingSoon={tile?.IsComingSoon}, " +
            $"available={tile?.IsAvailable}, navigating={_navigating}, at={Shell.Current?.CurrentState?.Location}");
        // A null or coming-soon tile does nothing. While one open is running, further taps are
        // ignored.
        if (tile == null || tile.IsComingSoon || _navigating) return;
        _navigating = true;
        try
        {
            // The background open only decides whether the button is live. Waiting out the rest of it stops navigation
            // racing the save being read, so the tile can only open a page with the rows behind it.
            if (_opening is { } opening) { await opening; tile.IsAvailable = _database.IsAvailable; }
            if (tile.IsAvailable)
            {
                // Marked seen before navigating, so the button is already cleared when the page
                // opens.
                if (tile == Intake) await MarkIntakeSeenAsync();
                // A tile's route can carry its own query, and one load then lands it on that view rather than the default.
                await Shell.Current.GoToAsync(tile.Route);
            }
            else
            {
                // A tile with no save behind it opens the import dialog instead of its page.
                await LoadSaveAsync();
            }
            OpenLog($"  done {tile.Title}: at={Shell.Current?.CurrentState?.Location}");
        }
        catch (Exception ex) { OpenLog($"  failed {tile.Title}: {ex}"); throw; }
        finally { _navigating = false; }
    }

    /// <summary>Writes one line to hub-open.log in the tools folder's logs, the file that records which page a tile
    /// opened and which ones it failed on. Starts the file over once it passes 256 KB.</summary>
    private static void OpenLog(string line)
    {
        try
        {
            var dir = Path.Combine(FMPlugin.Contracts.FmToolsFolders.RootFolder, "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "hub-open.log");
            // The file restarts once it passes 256 × 1024 = 262,144 bytes; deleting it first means
            // the append creates a new one.
            if (new FileInfo(path) is { Exists: true, Length: > 256 * 1024L }) File.Delete(path);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (IOException) { }                 // The file is a convenience; a locked copy costs nothing else.
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The season card's figures, or null when the save has no season to show.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSeason), nameof(HasNoSeason))] public partial HubSeason? Season { get; set; }
    public bool HasSeason => Season is not null;
    public bool HasNoSeason => Season is null;

    /// <summary>What fills the season card when there is nothing to show it: what the save said, or why it would not say.</summary>
    [ObservableProperty] public partial string SeasonNote { get; set; } = "Reading the season from your save…";

    /// <summary>The squad pitch, one slot per planner position.</summary>
    [ObservableProperty] public partial IReadOnlyList<HubPitchSlot> PitchSlots { get; set; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsBarScale))] public partial string BarScaleText { get; set; } = string.Empty;
    public bool ShowsBarScale => BarScaleText.Length > 0;

    [ObservableProperty] public partial string ProfilesText { get; set; } = "–";
    [ObservableProperty] public partial string TargetsText { get; set; } = "–";

    /// <summary>The targets assigned in the planner, split into now and youth.</summary>
    [ObservableProperty] public partial IReadOnlyList<HubFigureLine> TargetsLines { get; set; } = [];

    /// <summary>The name of the planner's current formation.</summary>
    [ObservableProperty] public partial string FormationText { get; set; } = string.Empty;
    [ObservableProperty] public partial IReadOnlyList<HubDepartment> Departments { get; set; } = [];
    [ObservableProperty] public partial string StaffLeagueText { get; set; } = "rank in your league";
    [ObservableProperty] public partial string StaffContractsText { get; set; } = "–";

    public IReadOnlyList<ContractLine> SquadContractLines { get; private set; } = [];
    public IReadOnlyList<ContractLine> StaffContractLines { get; private set; } = [];
    /// <summary>
    /// Only kept lines with some urgency, earliest end first. Ties go by ordinal name, so the order
    /// does not change with culture.
    /// </summary>
    private static IReadOnlyList<ContractLine> Ending(IEnumerable<ContractGroup> groups)
        => groups.SelectMany(g => g.Lines).Where(l => l.IsKept && l.Urgency > 0).OrderBy(l => l.Ends).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();

    [ObservableProperty] public partial string StaffKeptText { get; set; } = string.Empty;
    [ObservableProperty] public partial string StaffWithinYearText { get; set; } = "–";
    [ObservableProperty] public partial string StaffWithinTwoYearsText { get; set; } = "–";
    [ObservableProperty] public partial string SquadContractsText { get; set; } = "–";
    [ObservableProperty] public partial IReadOnlyList<HubFigureLine> SquadContractsLines { get; set; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIntakeNews))] public partial string IntakeNews { get; set; } = string.Empty;
    public bool HasIntakeNews => IntakeNews.Length > 0;
    public string IntakeButtonText => HasIntakeNews ? "Youth Intake · " + IntakeNews : "Youth Intake";

    partial void OnIntakeNewsChanged(string value) => OnPropertyChanged(nameof(IntakeButtonText));

    [ObservableProperty] public partial string StaffTargetsText { get; set; } = "–";
    [ObservableProperty] public partial IReadOnlyList<HubFigureLine> StaffTargetsLines { get; set; } = [];
    public IReadOnlyList<IxreVia.ViewModels.Staff.HubStaffTarget> StaffTargets { get; private set; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStaffNote))] public partial string StaffNote { get; set; } = string.Empty;
    public bool HasStaffNote => StaffNote.Length > 0;

    [ObservableProperty] public partial IxreVia.ViewModels.Ambitions.AmbitionStrip Ambitions { get; set; } = IxreVia.ViewModels.Ambitions.AmbitionStrip.Empty;
    [ObservableProperty] public partial int AmbitionPage { get; set; }

    public IReadOnlyList<IxreVia.ViewModels.Ambitions.AmbitionTile> AmbitionTiles => Ambitions.Page(AmbitionPage);

    /// <summary>
    /// Dots only for two or more pages. The clamp keeps one dot selected even if the page is out of
    /// range.
    /// </summary>
    public IReadOnlyList<HubPageDot> AmbitionDots => Ambitions.Pages >= 2
        ? Enumerable.Range(0, Ambitions.Pages).Select(i => new HubPageDot(i, i == Math.Clamp(AmbitionPage, 0, Ambitions.Pages - 1), ShowAmbitionPageCommand)).ToList()
        : [];

    public bool HasAmbitionPages => Ambitions.Pages > 1;

    partial void OnAmbitionsChanged(IxreVia.ViewModels.Ambitions.AmbitionStrip value)
    {
        // When the strip shrinks, the page is pulled back onto the new last page.
        if (AmbitionPage >= value.Pages) AmbitionPage = value.Pages - 1;
        RaiseAmbitionPage();
    }

    partial void OnAmbitionPageChanged(int value) => RaiseAmbitionPage();

    private void RaiseAmbitionPage()
    {
        OnPropertyChanged(nameof(AmbitionTiles));
        OnPropertyChanged(nameof(AmbitionDots));
        OnPropertyChanged(nameof(HasAmbitionPages));
    }

    [RelayCommand] private void ShowAmbitionPage(int page) => AmbitionPage = Math.Clamp(page, 0, Ambitions.Pages - 1);
    /// <summary>
    /// Wraps around: with 3 pages, next from page 2 goes to page 0.
    /// </summary>
    [RelayCommand] private void NextAmbitionPage() => AmbitionPage = (AmbitionPage + 1) % Ambitions.Pages;
    /// <summary>
    /// Adding Pages before the modulo keeps it non-negative: with 3 pages, previous from 0 gives (0
    /// − 1 + 3) % 3 = 2.
    /// </summary>
    [RelayCommand] private void PreviousAmbitionPage() => AmbitionPage = (AmbitionPage - 1 + Ambitions.Pages) % Ambitions.Pages;

    [ObservableProperty] public partial IReadOnlyList<HubYouthPlayer> YouthPlayers { get; set; } = [];
    [ObservableProperty] public partial string YouthText { get; set; } = "–";
    [ObservableProperty] public partial IReadOnlyList<HubFigureLine> YouthLines { get; set; } = [];
    [ObservableProperty] public partial bool HasYouthWithoutPlan { get; set; }
    [ObservableProperty] public partial string YouthWarningTip { get; set; } = string.Empty;

    [RelayCommand] private void OpenHubPlayer(long uniqueId) => OpenPlayer(uniqueId);

    public HomeTile AmbitionsPage { get; private set; }
    public HomeTile TrophyCabinet { get; private set; }
    public HomeTile HolidayView { get; private set; }
    public HomeTile SeasonReview { get; private set; }
    public HomeTile? StaffPlannerTile => Staff.Companion;
    public HomeTile ContractsSquadTile { get; private set; }
    public HomeTile ContractsStaffTile { get; private set; }

    public SquadTransferSpend TargetSpend { get; private set; } = SquadTransferSpend.From([], null);

    public event EventHandler<long>? PlayerOpenRequested;

    /// <summary>Fills the hub's cards once a save is loaded; a call while one is still running does nothing.</summary>
    private async Task LoadHubAsync()
    {
        // A second call while one is running returns at once.
        if (!IsDatabaseLoaded || _hubLoading) return;
        _hubLoading = true;

        try
        {
            // The four reads run side by side, and one that fails leaves the others to finish.
            await Task.WhenAll(
                Guard(LoadStaffAsync),
                Guard(LoadSeasonAsync),
                Guard(LoadAmbitionsAsync),
                Guard(LoadSquadAndAlertsAsync));
        }
        finally { _hubLoading = false; }
    }

    /// <summary>
    /// Swallows everything but OutOfMemoryException, so one failing card cannot stop the others.
    /// The fire-and-forget callers also never hold a faulted task.
    /// </summary>
    private static async Task Guard(Func<Task> read)
    {
        try { await read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private async Task LoadSeasonAsync()
    {
        var loaded = await _holiday.LoadAsync();
        if (loaded.View is { } season)
        {
            Season = HubSeason.From(season);
            SeasonNote = string.Empty;
            // Loan squads sort first, so DistinctBy keeps a player's loan-squad figures when he is
            // listed in more than one squad. Without it ToDictionary would throw on the repeated
            // UniqueId.
            _seasonGames = season.Squads
                .OrderByDescending(squad => squad.IsLoans)
                .SelectMany(squad => squad.Players)
                .DistinctBy(p => p.UniqueId)
                .ToDictionary(p => p.UniqueId, p => (p.Starts, p.Substitutes, p.RatingX100));
            // The youth rows carry these games, so they are redrawn once the planner has its slots.
            if (_planner.Slots.Count > 0) ShowYouth();
        }
        else
        {
            Season = null;
            SeasonNote = loaded.Problem ?? "The season could not be read from this save.";
        }
    }

    /// <summary>Reads the career's ambitions and shows them as a paged strip.</summary>
    private async Task LoadAmbitionsAsync()
    {
        var snapshot = await _ambitions.LoadAsync();
        var strip = IxreVia.ViewModels.Ambitions.AmbitionStrip.From(snapshot);
        // Set on the main thread because the property is bound.
        await MainThread.InvokeOnMainThreadAsync(() => Ambitions = strip);
    }

    private async Task LoadStaffAsync()
    {
        var career = await _careers.EnsureLoadedAsync();
        if (career is null || !career.IsReady) return;

        var data = await _gateway.StaffPlannerAsync(career.Key);
        // Staff with a club gives no note. Staff without a managed club says so, and no staff at
        // all asks for a fresh import.
        StaffNote = data.HasStaff && data.Staff.Count > 0
            ? data.ClubId is null ? "This save has no managed club to rank." : string.Empty
            : "This import has no staff in it. Import the save again to rank your backroom.";
        var plan = await _staffPlans.LoadAsync(career.Key, CancellationToken.None);

        var summary = await IxreVia.ViewModels.Staff.StaffTargetSummary.ReadAsync(_gateway, career.Key, plan);
        StaffTargets = summary.All;
        StaffTargetsText = plan.Targets.Count.ToString("N0", CultureInfo.CurrentCulture);
        var active = plan.Targets.Count(t => t.Active);
        // With no targets the card asks for a shortlist instead of showing an active count.
        StaffTargetsLines = plan.Targets.Count == 0 ? [HubFigureLine.Note("shortlist staff")] : [HubFigureLine.Of(active, "active", FMDbApp.Controls.ThemeColors.AccentLight)];
        StaffLeagueText = data.LeagueName is { Length: > 0 } name ? $"rank in the {name}" : "rank in your league";

        // Green in the top quarter of the league, grey down to two thirds, amber below that.
        Departments = [.. IxreVia.ViewModels.Staff.StaffDepartmentRanks.From(data, summary.Active).Select(d => new HubDepartment(d.Label, d.RankText, d.Fill,
            d.Rank is { } rank ? rank <= Math.Max(1, d.Of / 4) ? FMDbApp.Controls.ThemeColors.Green : rank <= d.Of * 2 / 3 ? FMDbApp.Controls.ThemeColors.TextMuted : FMDbApp.Controls.ThemeColors.Amber : FMDbApp.Controls.ThemeColors.TextMoreMuted) { FillAfterTargets = d.FillAfterTargets, AfterTargetsText = d.RankAfterTargetsText })];

        // The career's own date wins; the staff file's game date is the fallback.
        var date = career.SaveGameDate ?? IxreVia.ViewModels.Contracts.ContractTimeline.Date(data.GameDate);
        // Without a managed club no staff are counted, so the kept text stays empty and the
        // contract counts are zero.
        IReadOnlyList<IxreVia.Contracts.Staff.StaffRow> staff = data.ClubId is not null ? data.Staff : [];
        var kept = staff.Count(s => plan.Kept.Contains(s.StaffId));
        // Empty when there is no staff to count.
        StaffKeptText = staff.Count == 0 ? string.Empty : $"{kept} of {staff.Count} total staff marked as 'to keep'";
        // With no game date the staff contract figures keep their previous values.
        if (date is not { } today) return;

        var staffLines = IxreVia.ViewModels.Contracts.ContractTimeline.Staff(staff, plan.Kept, today);
        StaffContractLines = Ending(staffLines);
        var staffCounts = IxreVia.ViewModels.Contracts.ContractTimeline.Count(staffLines);
        StaffContractsText = staffCounts.Total.ToString(CultureInfo.CurrentCulture);
        StaffWithinYearText = staffCounts.WithinYear.ToString(CultureInfo.CurrentCulture);
        StaffWithinTwoYearsText = staffCounts.WithinTwoYears.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>A contract line's CA as the non-cheat setting lets it be shown: for its position where it has one, and as
    /// its role's CA otherwise.</summary>
    public string ContractCaText(ContractLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var figures = _nonCheat.Figures;
        // Position-aware CA when the line has a position key, role CA otherwise.
        return line.PositionKey is { } key ? figures.EffectiveCa(line.RoleCa, key) : figures.RoleCa(line.RoleCa);
    }

    public string StaffCaText(int? roleCa) => _nonCheat.Figures.RoleCa(roleCa);

    /// <summary>The two lines under a contracts count: how many run out within a year, and within two.</summary>
    private static IReadOnlyList<HubFigureLine> ContractsLines(ContractCounts counts)
        => [HubFigureLine.Of(counts.WithinYear, "< 1 year", FMDbApp.Controls.ThemeColors.DangerLight), HubFigureLine.Of(counts.WithinTwoYears, "< 2 years", FMDbApp.Controls.ThemeColors.Amber)];

    private async Task LoadSquadAndAlertsAsync()
    {
        // Planner slots and non-cheat figures are awaited first, because ShowSquad reads both
        // without waiting.
        await _planner.EnsureLoadedAsync();
        await _nonCheat.FiguresAsync();
        ShowSquad();
        await _matches.CheckAsync();
        // Runs after CheckAsync, which is awaited in full before the alerts are read here.
        await ShowIntakeNewsAsync();
    }

    /// <summary>
    /// GK, DF and MF come first in that order; any other group sorts after them.
    /// </summary>
    private static int GroupOrder(string group) => group switch { "GK" => 0, "DF" => 1, "MF" => 2, _ => 3 };

    private void ShowSquad()
    {
        var figures = _nonCheat.Figures;
        // Projected figures only when the pass is on and the planner has a projection.
        var project = HasPass && _planner.HasProjection;

        var bars = SquadCaBars.For(_planner.Slots, ScoringPhase.InPossession, project);

        var today = _careers.Current?.SaveGameDate;
        var pitch = _planner.Slots.Select(slot => HubPitchSlots.For(slot, ScoringPhase.InPossession, figures, bars.GetValueOrDefault(slot), project, today)).ToList();

        // Empty when ability is hidden or there are no bars; otherwise the first bar's range, e.g.
        // Min 90 and Max 160 give "90–160".
        BarScaleText = figures.ShowsAbility && bars.Values.FirstOrDefault() is { } bar ? $"{bar.Min}–{bar.Max}" : string.Empty;
        PitchSlots = pitch;
        FormationText = _planner.FormationFor(ScoringPhase.InPossession)?.Name ?? string.Empty;
        ProfilesText = _planner.ProfileSlots.Count.ToString(CultureInfo.CurrentCulture);
        // With no save date the squad contract figures keep their previous values.
        if (today is { } kept) { var lines = ContractTimeline.Squad(_planner.Slots, kept); SquadContractLines = Ending(lines); var counts = ContractTimeline.Count(lines); SquadContractsText = counts.Total.ToString(CultureInfo.CurrentCulture); SquadContractsLines = ContractsLines(counts); }
        // The targets assigned in the planner, now and for the youth plan.
        var (now, youth) = _planner.AssignedTargetCounts();
        // The headline is the sum, e.g. 3 now and 2 youth show 5.
        TargetsText = (now + youth).ToString(CultureInfo.CurrentCulture);
        TargetsLines = [HubFigureLine.Of(now, "now", FMDbApp.Controls.ThemeColors.AccentLight), HubFigureLine.Of(youth, "youth", FMDbApp.Controls.ThemeColors.Gold)];
        ShowYouth();
    }

    /// <summary>Fills the youth card: each youth player with his games this season, where the players stand, the warning
    /// for those without a plan, and the transfer spend.</summary>
    private void ShowYouth()
    {
        var stats = _seasonGames;
        var summary = YouthSummary.From(_planner.Slots);
        // Players with no row in this season's games get null games.
        YouthPlayers = [.. summary.Select(r => HubYouthPlayer.From(r, stats.TryGetValue(r.UniqueId, out var games) ? games : null) with { Open = OpenHubPlayerCommand })];
        var cover = YouthSummary.Cover(summary);
        YouthText = summary.Count.ToString(CultureInfo.CurrentCulture);
        // The third line only when someone is in a youth squad.
        List<HubFigureLine> lines =
        [
            HubFigureLine.Of(cover.OnLoan, "on loan", FMDbApp.Controls.ThemeColors.AccentLight),
            HubFigureLine.Of(cover.Available, "available for " + (cover.AvailableSide ?? "youth sides"), FMDbApp.Controls.ThemeColors.Green),
        ];
        if (cover.InSquad > 0) lines.Add(HubFigureLine.Of(cover.InSquad, "in youth squads", FMDbApp.Controls.ThemeColors.TextPrimary));
        YouthLines = lines;
        HasYouthWithoutPlan = cover.NoPlan > 0;
        // Singular wording for exactly one player, plural for any other count.
        YouthWarningTip = cover.NoPlan == 1
            ? "Not all players have a plan: 1 first-teamer is neither on loan nor available for the U21s or U18s"
            : $"Not all players have a plan: {cover.NoPlan} first-teamers are neither on loan nor available for the U21s or U18s";
        TargetSpend = SquadTransferSpend.From(_planner.Slots, null);
    }

    /// <summary>Puts the intake's stage on the Youth Intake button while that stage of this career's intake has not been
    /// seen.</summary>
    private async Task ShowIntakeNewsAsync()
    {
        var alerts = await _matches.LoadAsync();
        var newsItem = await Task.Run<(string Key, string Label)?>(() =>
        {
            // The filed intake page, dated by the Intake page's own season rule.
            var document = _pages.FiledIntake()?.Document;
            // No filed intake, or a game date with no season, gives no news.
            if (document is null || IntakeSaveReader.SeasonOf(document.Snapshot.GameDate) is not { } season) return null;
            var intake = document.Snapshot;
            // Career, season and stage together make the key, so each stage of each season's
            // intake counts as news once.
            var key = $"{intake.CareerId}:{season}:{intake.Stage}";
            // Any other stage gives no news.
            return intake.Stage switch
            {
                SaveIntakeStage.Pool => (key, "Preview"),
                SaveIntakeStage.Announced => (key, "Announced"),
                SaveIntakeStage.Unsigned => (key, "To sign"),
                _ => null,
            };
        });
        // A stage already in SeenIntake gives no key, and the button then shows no news.
        _intakeKey = newsItem is { } news && !alerts.SeenIntake.Contains(news.Key) ? news.Key : null;
        // Set on the main thread because the property is bound.
        await MainThread.InvokeOnMainThreadAsync(() => IntakeNews = _intakeKey is null ? string.Empty : newsItem!.Value.Label);
    }

    /// <summary>Opening the intake page clears its news, so the button stops naming a stage that has been seen.</summary>
    private async Task MarkIntakeSeenAsync()
    {
        // With nothing pending there is nothing to record, and nothing is saved.
        if (_intakeKey is not { } key) return;
        var alerts = await _matches.LoadAsync();
        // The check keeps the seen list free of repeats.
        if (!alerts.SeenIntake.Contains(key)) alerts.SeenIntake.Add(key);
        await _matches.SaveAsync();
        _intakeKey = null;
        IntakeNews = string.Empty;
    }

    /// <summary>
    /// Singular for exactly one; otherwise the count is grouped by culture, e.g. 1200 gives "1,200"
    /// and the plural noun.
    /// </summary>
    private static string Players(int count, string one, string many)
        => count == 1 ? "1 " + one : count.ToString("N0", CultureInfo.CurrentCulture) + " " + many;

    public void OpenPlayer(long uniqueId) => PlayerOpenRequested?.Invoke(this, uniqueId);

    /// <summary>Reads a yyyy-MM-dd date, or null when the text is not one.</summary>
    private static DateOnly? Date(string text)
        => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
}
