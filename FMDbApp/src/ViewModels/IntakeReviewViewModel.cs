using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using IxreVia.ViewModels.Squad;
using FMDatabase.Save;
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMReader.Models;

namespace FMDbApp.ViewModels;

/// <summary>
/// The boys your next intake announces: who they are, where they line up, which
/// attributes make each boy worth remembering, and (on a pass) what a trained
/// projector says each one becomes. Before the announcement these are the
/// pool's sixteen, named and clubbed from the save, though Football Manager
/// refits their attributes and rolls their personality when the intake actually
/// arrives, so on that banner the figures here can differ from the finished
/// article.
/// </summary>
/// <remarks>
/// A point in time, like the squad and compare pages: it reads the filed intake
/// page and fills in, and is only read again when the page is opened and a
/// newer one has been filed since.
/// </remarks>
public sealed partial class IntakeReviewViewModel : ObservableObject
{
    private readonly SavePageDocumentsService _pages;
    private readonly IntakeCandidateStore _store;
    private readonly PlayerDatabaseService _database;
    private readonly EntitlementService _entitlements;
    private readonly PassPromptService _pass;
    private readonly FMTools.Projection.IBatchAttributeProjector _projector;
    private readonly FMTools.Graphics.PlayerPortraitResolver _portraits;
    private readonly RemoteFacePortraits _faces;

    /// <summary>
    /// The age given to a pool boy whose record carries none, so the projector
    /// has an age to work from.
    /// </summary>
    private const int PoolAge = 15;

    private string? _filedStamp;
    private int _version;

    public IntakeReviewViewModel(
        SavePageDocumentsService pages,
        IntakeCandidateStore store,
        PlayerDatabaseService database,
        EntitlementService entitlements,
        PassPromptService pass,
        FMTools.Projection.IBatchAttributeProjector projector,
        FMTools.Graphics.PlayerPortraitResolver portraits,
        RemoteFacePortraits faces,
        NonCheatMode nonCheat)
    {
        _pages = pages;
        _store = store;
        _database = database;
        _entitlements = entitlements;
        _pass = pass;
        _projector = projector;
        _portraits = portraits;
        _nonCheat = nonCheat;
        _faces = faces;
    }

    public ObservableCollection<IntakeReviewRow> Rows { get; } = new();

    private readonly NonCheatMode _nonCheat;

    /// <summary>Column headers follow the user's preferred figure formats.</summary>
    public string CaHeader => _nonCheat.Figures.ShowsAbility ? "CA" : "";
    public string PaHeader => _nonCheat.Figures.ShowsAbility ? "PA" : "";
    public string PeakHeader => _nonCheat.Figures.ShowsAbility ? "PEAK" : "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    public partial bool IsBusy { get; set; }

    public bool IsIdle => !IsBusy;

    [ObservableProperty]
    public partial string Status { get; set; } = "Reading your intake…";

    /// <summary>Which point of the intake cycle these boys are at; empty when there is not one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhase))]
    public partial string Phase { get; set; } = string.Empty;

    public bool HasPhase => Phase.Length > 0;

    /// <summary>A save that holds no intake said so plainly rather than being empty; so does a file not yet filed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmptyText))]
    public partial string EmptyText { get; set; } = string.Empty;

    public bool HasEmptyText => EmptyText.Length > 0;

    [ObservableProperty] public partial bool HasRows { get; set; }

    /// <summary>True when the shown boys are the pool's own records rather than the announced ones.</summary>
    [ObservableProperty] public partial bool IsPool { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPassOffered))]
    public partial bool HasPass { get; set; }

    /// <summary>The padlock over the projected figures, standing until the pass is held.</summary>
    public bool IsPassOffered => !HasPass && HasRows;

    /// <summary>Where the projections stand, for the boys on hand.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectionNote))]
    public partial string ProjectionNote { get; set; } = string.Empty;

    public bool HasProjectionNote => ProjectionNote.Length > 0;

    public async Task AttachAsync()
    {
        // A second call while one is running returns at once without waiting for it.
        if (IsBusy)
            return;

        // Reloading is skipped only when rows are shown and the filed stamp has not changed. An
        // empty page always reads again, so a save filed after a failed or empty read still
        // appears.
        bool unchanged = Rows.Count > 0 && await Task.Run(() => _pages.FiledStamp(PageDocument.Intake)) == _filedStamp;
        if (unchanged)
            return;

        await RefreshAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        // Each refresh takes a new version. Work started under an older version checks it and
        // drops its results, so a slow earlier pass never overwrites a newer render.
        int version = ++_version;
        try
        {
            FiledPageDocument<IntakePageDocument>? filed = await Task.Run(_pages.FiledIntake);
            _filedStamp = filed?.Stamp;
            Render(filed?.Document);

            // The pass is read again on every refresh, so one granted mid-session takes effect on
            // the next refresh.
            HasPass = _entitlements.Has("projection");
            // This is not awaited. Portraits arrive in the background while the ability figures
            // and projections load.
            LoadPortraits(version);
            await LoadEffectiveCaAsync(version);
            if (HasPass)
                await ProjectAsync(version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clearing the rows on failure also makes the next AttachAsync read again instead of
            // trusting the stale stamp.
            Rows.Clear();
            HasRows = false;
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // IsPassOffered also depends on HasRows, which raises no change for it, so it is
            // raised here once both have settled.
            OnPropertyChanged(nameof(IsPassOffered));
        }
    }

    /// <summary>
    /// Fills in each announced boy's best effective ability today and at his
    /// projected peak, from the player database. A boy the database does not
    /// hold keeps his cells blank.
    /// </summary>
    private async Task LoadEffectiveCaAsync(int version)
    {
        // A UniqueId that does not parse, or parses to zero or less, maps to 0 and is skipped.
        // Pool records are skipped too, so they never get effective figures.
        var rows = Rows
            .Select(r => (row: r, id: long.TryParse(r.Player.UniqueId, out long i) ? i : 0L))
            .Where(r => !r.row.IsPoolRecord && r.id > 0)
            .ToList();
        if (rows.Count == 0)
            return;

        try
        {
            // The results keep the order of rows, so effective[i] belongs to rows[i].
            var effective = await Task.Run(() => rows
                .Select(r => (
                    current: IxreVia.Application.Squad.SquadScoring.BestEffectiveCa(_database.FindById(r.id)),
                    peak: _database.FindProjected(r.id) is (var p, _)
                        ? IxreVia.Application.Squad.SquadScoring.BestEffectiveCa(p) : (ValueTuple<string, int>?)null))
                .ToList());
            if (version != _version)
                return;

            var format = _nonCheat.Figures;
            for (int i = 0; i < rows.Count; i++)
            {
                if (effective[i].current is var (position, value))
                {
                    var (text, tone) = SquadFormat.EffectiveCa(value, position, format);
                    rows[i].row.EffectiveCa = text;
                    rows[i].row.EffectiveCaPosition = position;
                    rows[i].row.EffectiveCaColour = FMDbApp.Converters.ScoreToneColorConverter.ColorOf(tone);
                }
                if (effective[i].peak is var (peakPosition, peakValue))
                {
                    var (text, tone) = SquadFormat.EffectiveCa(peakValue, peakPosition, format);
                    rows[i].row.PeakEffectiveCa = text;
                    rows[i].row.PeakEffectiveCaPosition = peakPosition;
                    rows[i].row.PeakEffectiveCaColour = FMDbApp.Converters.ScoreToneColorConverter.ColorOf(tone);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A database that will not read leaves the cells as they are.
        }
    }

    private void Render(IntakePageDocument? document)
    {
        Rows.Clear();
        // The store is cleared with the rows, so a row's Index and the store's list always
        // describe the same render.
        _store.Clear();
        // The header texts depend on the figure format, which can change between renders and
        // raises nothing here.
        OnPropertyChanged(nameof(CaHeader));
        OnPropertyChanged(nameof(PaHeader));
        OnPropertyChanged(nameof(PeakHeader));
        EmptyText = string.Empty;
        ProjectionNote = string.Empty;
        IsPool = false;

        if (document is null)
        {
            Phase = string.Empty;
            Status = string.Empty;
            EmptyText =
                "Your save has not been read yet. Save in Football Manager with the app open, and this page fills in once the app has updated from it.";
            HasRows = false;
            return;
        }

        var snapshot = document.Snapshot;
        // The country's reference data fills each pool boy in; without it a
        // boy is shown by name alone.
        IntakeReferenceData? reference = SaveIntakeService.RenderReference(document.ClubNationId);
        var format = _nonCheat.Figures;
        var foundPlayers = new List<FoundPlayer>();

        switch (snapshot.Stage)
        {
            case SaveIntakeStage.Pool:
            {
                IsPool = true;
                Phase = "Intake in the pool, before the announcement";
                // Each row keeps its place in the pool, which is how opening a
                // boy finds him again in the store.
                for (int i = 0; i < snapshot.PoolCandidates.Count; i++)
                {
                    var candidate = snapshot.PoolCandidates[i];
                    // Without reference data a pool boy is shown by name alone.
                    FoundPlayer player = reference is null
                        ? new FoundPlayer { Name = candidate.Name }
                        : IntakePlayers.ToFoundPlayer(candidate, reference);
                    foundPlayers.Add(player);
                    var row = new IntakeReviewRow(i, player, isPoolRecord: true) { Figures = format };
                    row.Standout = IntakeRowFormat.Standouts([.. candidate.Attributes.Select(LiveRecordReader.ToDisplay)]);
                    row.OpenCommand = OpenPlayerCommand;
                    Rows.Add(row);
                }
                _store.Set(foundPlayers);
                break;
            }
            case SaveIntakeStage.Announced:
            case SaveIntakeStage.Unsigned:
                Phase = snapshot.Stage == SaveIntakeStage.Unsigned
                    ? "Intake in the youth squad, awaiting contracts"
                    : "Intake announced";
                for (int i = 0; i < snapshot.Players.Count; i++)
                {
                    var intakeBoy = snapshot.Players[i];
                    var player = IntakePlayers.ToFoundPlayer(intakeBoy);
                    foundPlayers.Add(player);
                    var row = new IntakeReviewRow(i, player) { Figures = format };
                    row.Standout = IntakeRowFormat.Standouts([.. intakeBoy.Identity.Attributes.Select(LiveRecordReader.ToDisplay)]);
                    row.OpenCommand = OpenPlayerCommand;
                    Rows.Add(row);
                }
                // Announced boys go in as confirmed and pool boys as plain candidates.
                // OpenPlayerAsync chooses its query key on the same distinction.
                _store.SetConfirmed(foundPlayers);
                break;
            case SaveIntakeStage.InactiveSave:
                Phase = "No intake in the pool yet";
                EmptyText =
                    $"There is no intake pool in {snapshot.SaveName}" +
                    $"{(snapshot.GameDate is { } d ? $" ({d:d MMM yyyy})" : "")}. " +
                    "Football Manager rolls your intake on preview day, which depends on the country and the year; the sixteen appear here from then.";
                break;
            default:
                Phase = string.Empty;
                // An unrecognised stage shows the snapshot's own explanation as the empty text.
                EmptyText = snapshot.Explanation;
                break;
        }

        HasRows = Rows.Count > 0;
        // With rows, the status carries the snapshot's explanation. Without rows, EmptyText
        // carries the message instead.
        Status = HasRows
            ? snapshot.Explanation
            : string.Empty;
    }

    /// <summary>
    /// Portraits for the announced boys, from the local portrait files first and
    /// the remote faces after, one boy at a time. The boys still without one are
    /// drawn in a single batch when the remote faces allow it. A newer render
    /// discards this work.
    /// </summary>
    private void LoadPortraits(int version)
    {
        // Only announced boys without a portrait are looked up; pool records never get one here.
        var rows = Rows.Where(row => !row.IsPoolRecord && row.Portrait is null).ToList();
        if (rows.Count == 0)
            return;

        _ = Task.Run(async () =>
        {
            var faceless = new List<(IntakeReviewRow Row, FoundPlayer Player)>();

            foreach (var row in rows)
            {
                // This runs off the main thread, so the version is read with Volatile.Read. The
                // other checks run on the UI context after an await.
                if (version != Volatile.Read(ref _version))
                    return;

                byte[]? png;
                try
                {
                    // The local file comes first and the remote face only when it has none. A
                    // failure for one boy counts as no portrait and does not stop the others.
                    png = _portraits.Resolve(row.Player.UniqueId)?.Png
                        ?? await _faces.PortraitAsync(row.Player, "intake");
                }
                catch (Exception)
                {
                    png = null;
                }

                if (png is null)
                    faceless.Add((row, row.Player));
                else
                    Attach(row, png, version);
            }

            // The boys without a portrait go to the remote faces as one batch.
            if (faceless.Count > 0 && !_faces.CanDrawAny && _faces.CanDrawIntake
                && version == Volatile.Read(ref _version))
            {
                try
                {
                    await _faces.DrawIntakeAsync(
                        faceless.Select(f => f.Player).ToList(),
                        (index, png) => Attach(faceless[index].Row, png, version));
                }
                catch (Exception)
                {
                }
            }
        });
    }

    private void Attach(IntakeReviewRow row, byte[] png, int version)
    {
        // Portrait is bound to the view, so it is set on the main thread. The version is checked
        // again there because a refresh can begin between posting and running.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (version == Volatile.Read(ref _version))
                row.Portrait = png;
        });
    }

    /// <summary>Attributes never shown among a boy's standouts.</summary>
    private static readonly HashSet<string> NotStandout =
    [
        "LeftFoot", "RightFoot",
        nameof(FMTools.Projection.AttributeType.Consistency), nameof(FMTools.Projection.AttributeType.ImportantMatches),
        "InjuryProneness", "Versatility",
        nameof(FMTools.Projection.AttributeType.NaturalFitness), "Dirtiness",
        nameof(FMTools.Projection.AttributeType.Eccentricity), nameof(FMTools.Projection.AttributeType.RushingOutTendency),
        nameof(FMTools.Projection.AttributeType.PunchingTendency),
    ];

    private async Task ProjectAsync(int version)
    {
        int edition = GameEdition();
        var rows = Rows.ToList();

        var inputs = new List<(IntakeReviewRow Row, FMTools.Projection.HiddenProjectionInput Input)>();
        foreach (var row in rows)
        {
            // A pool boy with no age gets PoolAge on a copy. The row keeps its own player
            // untouched.
            var visible = row.IsPoolRecord && row.Player.Age <= 0
                ? WithAge(row.Player, PoolAge)
                : row.Player;
            // A boy whose input cannot be built gets no projection. The inputs list pairs each
            // input with its row so the outcomes line up.
            if (PlayerTrajectoryInput.From(visible, edition) is { } input)
                inputs.Add((row, input));
        }

        if (inputs.Count == 0)
            return;

        try
        {
            ProjectionNote = "Projecting…";
            var outcomes = await _projector.ProjectAsync(inputs.Select(i => i.Input).ToList());
            if (version != _version)
                return;

            // This is bounded by both counts. If the projector returns fewer outcomes, the later
            // rows are left without projected figures.
            for (int i = 0; i < inputs.Count && i < outcomes.Count; i++)
            {
                var (row, input) = inputs[i];
                var outcome = outcomes[i];
                row.Becomes = ProjectedStandouts(outcome.ProjectedAttributes);
                // The peak is the ability the boy is forecast to reach, from his
                // current and potential ability and the growth the projector estimates.
                int peak = FMTools.Projection.ProjectedAbility.For(
                    input.CurrentAbility, input.PotentialAbility, outcome.EstimatedGrowthBudget);
                row.Peak = IntakeRowFormat.AbilityCell(_nonCheat.Figures, peak);
            }

            ProjectionNote = IsPool
                ? "Projected from the pool records. Football Manager refits each boy's attributes and rolls his personality on announcement day, so these move a little once the boys are built."
                : "Projected with each boy's attributes and personality as Football Manager built them.";
        }
        catch (FMTools.Projection.ProjectionUnavailableException ex)
        {
            ProjectionNote = "The projections could not be fetched: " + ex.Message;
        }
    }

    private static FoundPlayer WithAge(FoundPlayer player, int age)
    {
        var copy = player.ShallowCopy();
        copy.Age = age;
        return copy;
    }

    private static IReadOnlyList<StandoutAttribute> ProjectedStandouts(IReadOnlyDictionary<FMTools.Projection.AttributeType, int> attributes)
    {
        // This keeps at most four attributes, all positive and none in NotStandout, highest first.
        return attributes
            .Where(a => a.Value > 0 && !NotStandout.Contains(a.Key.ToString()))
            .OrderByDescending(a => a.Value)
            .Take(4)
            .Select(a => new StandoutAttribute(Abbreviate(a.Key.ToString()), a.Value.ToString()))
            .ToList();
    }

    /// <summary>
    /// This keeps the first three letters, e.g. "Finishing" becomes "Fin". Names of three letters
    /// or fewer stay whole.
    /// </summary>
    private static string Abbreviate(string name) => name.Length > 3 ? name[..3] : name;

    /// <summary>The game edition the player database was built from, read from its metadata; zero when it cannot be told.</summary>
    private int GameEdition()
    {
        try
        {
            // The first four characters must parse as a number of at least 2600, which is then
            // divided by 100. For example, a value starting "2640" gives 26 and one starting
            // "2599" gives 0.
            return _database.ReadMeta().TryGetValue("GameDatabaseVersion", out var version)
                && version.Length >= 4 && int.TryParse(version.AsSpan(0, 4), out int year) && year >= 2600
                ? year / 100
                : 0;
        }
        catch (Exception)
        {
            // A database that will not read gives no edition.
            return 0;
        }
    }

    [RelayCommand]
    public async Task OpenPlayerAsync(IntakeReviewRow? row)
    {
        if (row is null || Shell.Current is null)
            return;

        // The key says whether the index refers to a pool candidate or an announced boy. The value
        // is the row's index in the current render.
        await Shell.Current.GoToAsync("PlayerInformation", new ShellNavigationQueryParameters
        {
            [row.IsPoolRecord ? "intakeCandidate" : "intakePlayer"] = row.Index.ToString()
        });
    }

    /// <summary>Asks for the one pass that turns these boys from their age into what a trained projector says they become.</summary>
    [RelayCommand]
    public async Task SeePassAsync()
    {
        // Refreshing after a granted pass runs the projections. If the pass is declined, the page
        // is left as it was.
        if (await _pass.EnsureAsync("projection"))
            await RefreshAsync();
    }
}
