/*
 * Turns AmbitionTracker snapshots into what the ambitions page shows: tab counts, ambition rows, a
 * list of past seasons, a season clock and cabinet progress. It also runs a four-step wizard that
 * builds a new Ambition and hands it to the tracker. Every new snapshot, whether from the
 * constructor, from Attach or from the tracker's Changed event, goes through Rebuild, which
 * recomputes the lists and then calls RebuildEditor to recompute the wizard's choices and preview.
 * The wizard's answers live in private fields, and every setter or command that changes one ends
 * in RefreshPreview or RebuildEditor, so ValueProblem, CanAdd and the preview follow it. Attach
 * subscribes to the tracker and Detach unsubscribes, so the two are meant to be called in pairs.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.ViewModels.Competitions;

namespace IxreVia.ViewModels.Ambitions;

public sealed partial class AmbitionsViewModel : PageViewModel
{
    /// <summary>
    /// Supplies the snapshots and carries out load, add, remove and repeat; the lists here change
    /// only when it delivers a new snapshot.
    /// </summary>
    private readonly AmbitionTracker _tracker;
    /// <summary>
    /// May be null until the tracker has read something, so every read of it here goes through
    /// null-conditional access.
    /// </summary>
    private AmbitionsSnapshot _snapshot;

    // Ambition kinds the editor offers. `within` means "in N seasons" and is saved
    // as by-season.
    private const string KindTrophy = "trophy", KindCount = "count", KindWithin = "within";
    /// <summary>
    /// Each key becomes the Key of an AmbitionChoice built in RebuildEditor, and KindOf maps it to
    /// an AmbitionKind.
    /// </summary>
    private const string KindCabinet = "cabinet", KindLeague = "league", KindDebt = "debt";
    // Money and squad. budget and wagebudget are against the save's own budgets.
    private const string KindBudget = "budget", KindSpend = "spend", KindSignings = "signings";
    /// <summary>
    /// wagebudget is offered only when the facts carry both a wage bill and a wage budget.
    /// </summary>
    private const string KindOut = "out", KindWages = "wages", KindWageBudget = "wagebudget";

    /// <summary>
    /// RebuildEditor puts this back to trophy whenever the current key is not among the kinds it
    /// offers.
    /// </summary>
    private string _kind = KindTrophy;
    /// <summary>
    /// Starts at the enum's default and is replaced by the first allowed period whenever the kind
    /// does not allow it.
    /// </summary>
    private AmbitionPeriod _period;

    /// <summary>
    /// Takes the tracker's last snapshot without subscribing; only Attach listens for later
    /// changes.
    /// </summary>
    public AmbitionsViewModel(AmbitionTracker tracker)
    {
        _tracker = tracker;
        _snapshot = tracker.Last;
        Rebuild();
    }

    // -------- set up: tab list, rows, past seasons, career cabinet --------

    private bool _attached;

    /// <summary>
    /// Rebuilt on every Rebuild, so each tab's count always matches the current snapshot.
    /// </summary>
    public IReadOnlyList<AmbitionTabItem> Tabs { get; private set; } = [];
    public IReadOnlyList<AmbitionRow> Rows { get; private set; } = [];
    public IReadOnlyList<PastSeasonView> Past { get; private set; } = [];
    public string SeasonClock { get; private set; } = string.Empty;
    public string SeasonEnds { get; private set; } = string.Empty;
    public string SaveName { get; private set; } = string.Empty;
    public string CabinetBlurb { get; private set; } = string.Empty;
    /// <summary>
    /// One entry per leg, true for legs already done: with Legs 5 and Done 2 it is true, true,
    /// false, false, false.
    /// </summary>
    public IReadOnlyList<bool> CabinetBar { get; private set; } = [];

    public void Attach()
    {
        // Guards against a second subscription, which would make every Changed event run Rebuild
        // twice.
        if (_attached) return;
        _attached = true;
        _tracker.Changed += OnSnapshot;
        // A snapshot may have arrived while this was detached; comparing references catches a new
        // snapshot object without rebuilding for the same one.
        if (_tracker.Last is { } last && !ReferenceEquals(last, _snapshot))
        {
            _snapshot = last;
            Rebuild();
        }
    }

    public void Detach()
    {
        // Clearing the flag lets a later Attach subscribe again.
        _attached = false;
        _tracker.Changed -= OnSnapshot;
    }

    /// <summary>
    /// Replaces the snapshot with whatever the tracker raises and rebuilds everything from it.
    /// </summary>
    private void OnSnapshot(AmbitionsSnapshot snapshot)
    {
        _snapshot = snapshot;
        Rebuild();
    }

    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial string StatusLine { get; private set; } = string.Empty;

    /// <summary>
    /// True whenever Rebuild has set a problem text or the "Reading your ambitions…" message.
    /// </summary>
    public bool HasStatus => StatusLine.Length > 0;

    public AmbitionsTab Tab { get; private set; }

    public bool IsCareerTab => Tab == AmbitionsTab.Career;
    public bool IsPastTab => Tab == AmbitionsTab.Past;
    public bool ShowsRows => Tab != AmbitionsTab.Past;
    /// <summary>
    /// False on the Past tab, so the empty-rows text never shows where rows are hidden.
    /// </summary>
    public bool HasNoRows => ShowsRows && Rows.Count == 0;

    /// <summary>
    /// The All tab, and any other value, falls through to the general text.
    /// </summary>
    public string EmptyText => Tab switch
    {
        AmbitionsTab.Season => "No ambitions for this season yet. A trophy, a league finish, a spending limit or a wage ceiling.",
        AmbitionsTab.Career => "No career ambitions yet. A trophy by a certain season, ten trophies, or clearing the debt.",
        _ => "No ambitions yet. Set yourself a trophy to win, a league finish, or a budget to stay within.",
    };

    /// <summary>
    /// HasNoPast only applies on the Past tab, mirroring HasNoRows for the other tabs.
    /// </summary>
    public bool HasNoPast => IsPastTab && Past.Count == 0;

    /// <summary>Elapsed part of the current season, 0 to 1.</summary>
    public double SeasonFill { get; private set; }

    // -------- the cabinet ribbon --------

    public bool HasCabinet => false;
    /// <summary>
    /// Empty when there are no facts or no cabinet.
    /// </summary>
    public string CabinetName => _snapshot?.Facts is { Cabinet: { } } f ? f.Cabinet!.Name : string.Empty;
    public string CabinetLegs => _snapshot?.Facts is { Cabinet: { } } f
        ? f.Cabinet!.Done.ToString(CultureInfo.CurrentCulture) : "0";
    /// <summary>
    /// When the cabinet has as many trophies as legs it reads "of 5 legs"; otherwise, for example,
    /// "of 5 legs · 7 of 12 trophies".
    /// </summary>
    public string CabinetDetail => _snapshot?.Facts is { Cabinet: { } cab }
        ? cab.Trophies == cab.Legs ? $"of {cab.Legs} legs" : $"of {cab.Legs} legs · {cab.TrophiesWon} of {cab.Trophies} trophies"
        : string.Empty;

    // -------- commands --------

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Drops a load requested while one is already running; finally clears IsBusy even when
        // LoadAsync throws, and the exception still propagates.
        if (IsBusy) return;
        IsBusy = true;
        try { await _tracker.LoadAsync(); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void SelectTab(AmbitionsTab tab)
    {
        // Changing tabs rebuilds everything so the tab items' selected flags and the rows follow
        // the new tab.
        Tab = tab;
        Rebuild();
    }

    private void Rebuild()
    {
        // Read once so every part of this rebuild works from the same snapshot.
        var snapshot = _snapshot;
        // A problem text wins; with no snapshot yet the status shows the reading message;
        // otherwise it is cleared.
        StatusLine = snapshot?.Problem ?? (snapshot is null ? "Reading your ambitions…" : string.Empty);
        var facts = snapshot?.Facts;
        var ambitions = snapshot?.Current ?? [];

        SaveName = snapshot?.SaveLabel ?? string.Empty;
        // Season 0 when there are no facts, so this-season ambitions then match only if they were
        // set in season 0.
        var season = facts?.Season ?? 0;
        // The season tab holds every-season ambitions plus this-season ones set in the current
        // season.
        var onSeason = ambitions.Where(e => IsOnSeasonTab(e.Ambition, season)).ToList();
        var career = ambitions.Where(e => !AmbitionKinds.IsSeasonal(e.Ambition.Period)).ToList();
        // All is the season filter or the career filter in one pass, so an ambition matching both
        // is listed once.
        var all = ambitions.Where(e => IsOnSeasonTab(e.Ambition, season) || !AmbitionKinds.IsSeasonal(e.Ambition.Period)).ToList();
        // Built before Tabs because its count labels the Past seasons tab.
        Past = facts is not null && snapshot is not null ? BuildPast(snapshot.Document, facts) : [];
        Tabs = new[]
        {
            new AmbitionTabItem(AmbitionsTab.All, "All", all.Count, Tab == AmbitionsTab.All, SelectTabCommand),
            new AmbitionTabItem(AmbitionsTab.Season, "This season", onSeason.Count, Tab == AmbitionsTab.Season, SelectTabCommand),
            new AmbitionTabItem(AmbitionsTab.Career, "Career", career.Count, Tab == AmbitionsTab.Career, SelectTabCommand),
            new AmbitionTabItem(AmbitionsTab.Past, "Past seasons", Past.Count, Tab == AmbitionsTab.Past, SelectTabCommand),
        };

        // The Past tab gives no rows, since rows are not shown there.
        var shown = Tab switch
        {
            AmbitionsTab.Season => onSeason,
            AmbitionsTab.Career => career,
            AmbitionsTab.All => all,
            _ => [],
        };
        // Each row receives the shared command instances, so removing, repeating and menu toggling
        // all run through this view model.
        Rows = shown.Select(r => new AmbitionRow(r, RemoveCommand, RepeatCommand, ToggleMenuCommand)).ToList();

        // Without facts, the season clock, fill and end date keep their previous values.
        if (facts is not null)
        {
            // With a league schedule it reads, for example, "week 12 of 38"; otherwise it shows
            // the elapsed share of the season as a whole percentage.
            SeasonClock = facts.League is { Games: > 0 } league
                ? $"{AmbitionSeasons.Label(season)} · week {league.Played} of {league.Games}"
                : $"{AmbitionSeasons.Label(season)} · {AmbitionSeasons.Elapsed(facts.Today):P0} gone";
            // With 12 of 38 played the fill is about 0.316; the clamp keeps it within 0 to 1 if
            // Played ever exceeds Games.
            SeasonFill = facts.League is { Games: > 0 } l
                ? Math.Clamp(l.Played / (double)l.Games, 0, 1) : AmbitionSeasons.Elapsed(facts.Today);
            SeasonEnds = "ends " + AmbitionSeasons.End(season).ToString("d MMM yyyy", CultureInfo.CurrentCulture);
        }

        var cabinet = facts?.Cabinet;
        // A custom cabinet, or no cabinet at all, leaves the bar and blurb as they were.
        if (cabinet is not null && !cabinet.IsCustom)
        {
            CabinetBar = Enumerable.Range(0, cabinet.Legs).Select(i => i < cabinet.Done).ToList();
            // The blurb comes from the template with exactly the cabinet's name, or is empty when
            // no template matches.
            CabinetBlurb = CompetitionTemplateCatalog.Templates.FirstOrDefault(t => t.Name == cabinet.Name)?.Blurb ?? string.Empty;
        }

        // The editor runs after the lists because its kind choices and competition options depend
        // on the new facts.
        RebuildEditor();
        RaiseChanged();
    }

    // An ambition belongs to a season tab when it is judged this season.
    private static bool IsOnSeasonTab(Ambition ambition, int season) =>
        ambition.Period == AmbitionPeriod.EverySeason || (ambition.Period == AmbitionPeriod.ThisSeason && ambition.SetSeason == season);

    /// <summary>
    /// Every past season, going back to the first one the app knows anything about:
    /// the season the career started in, or the season the oldest ambition was set.
    /// </summary>
    public static IReadOnlyList<PastSeasonView> BuildPast(AmbitionsDocument document, AmbitionFacts facts)
    {
        // With no ambitions there is no past list, even when a career start season is known.
        if (document.Ambitions.Count == 0) return [];
        // With no career start, int.MaxValue leaves only the oldest SetSeason. Example: ambitions
        // set in 2021 and 2023, career start 2019 and current season 2024 give the seasons 2023
        // down to 2019, newest first.
        var first = Math.Min(document.Ambitions.Min(a => a.SetSeason), document.CareerStartSeason ?? int.MaxValue);
        var seasons = new List<PastSeasonView>();
        // Starts at the season before the current one, so the season still in progress never
        // appears here.
        for (var season = facts.Season - 1; season >= first; season--)
        {
            // Ambitions for which EvaluateSeason returns null for this season get no chip at all.
            var chips = document.Ambitions
                .Select(a => (Ambition: a, Verdict: AmbitionEvaluator.EvaluateSeason(a, facts, season)))
                .Where(x => x.Verdict is not null)
                .Select(x => new AmbitionChip(x.Verdict!.State, ChipText(x.Ambition), x.Verdict.Figure)).ToList();

            // If several checkpoints exist for the season, the last one in the list is used.
            var review = facts.Checkpoints.LastOrDefault(c => c.Season == season);
            // Club, league and, only once the league is complete and a position is known, the
            // finishing place, joined with dots and skipping empty parts.
            var at = review is null
                ? "No save of this season was read"
                : string.Join(" · ", new[] { review.Club ?? string.Empty, review.League ?? string.Empty,
                    review.IsLeagueComplete && review.Position is { } p ? "finished " + AmbitionSeasons.Ordinal(p) : string.Empty }
                    .Where(s => s.Length > 0));

            // met counts against every chip for the summary text, while the state compares met
            // with known, the chips that could be judged.
            var met = chips.Count(c => c.State == AmbitionState.Met);
            var known = chips.Count(c => c.State != AmbitionState.CantTell);
            // State: no chips gives null; none known gives CantTell; all known met gives Met; none
            // met gives Missed; otherwise Slipping. Example: 4 chips, one CantTell, 2 met gives "2
            // of 4 met" and Slipping.
            seasons.Add(new PastSeasonView(
                AmbitionSeasons.Label(season),
                at,
                chips.Count == 0 ? "—" : $"{met} of {chips.Count} met",
                chips.Count is 0 ? null : known == 0 ? AmbitionState.CantTell : met == known ? AmbitionState.Met : met == 0 ? AmbitionState.Missed : AmbitionState.Slipping,
                chips));
        }

        return seasons;
    }

    // The sentence shown on a chip, without the "this season" / "every season" part:
    // "won the League Cup this season" reads as noise on a per-season row.
    private static string ChipText(Ambition ambition)
    {
        // Only the first matching tail is removed: "won the League Cup this season" becomes "won
        // the League Cup".
        var sentence = AmbitionKinds.Sentence(ambition);
        foreach (var tail in new[] { " this season", " every season" })
            if (sentence.EndsWith(tail, StringComparison.Ordinal))
                return sentence[..^tail.Length];
        return sentence;
    }

    [RelayCommand]
    private void ToggleMenu(AmbitionRow? row)
    {
        if (row is null) return;
        // The new state is taken before the loop, because the loop also closes this row; at most
        // one menu is open afterwards.
        var open = !row.IsMenuOpen;
        foreach (var other in Rows) other.IsMenuOpen = false;
        row.IsMenuOpen = open;
    }

    /// <summary>
    /// A null row does nothing; otherwise removal is left entirely to the tracker.
    /// </summary>
    [RelayCommand]
    private Task RemoveAsync(AmbitionRow? row) =>
        row is null ? Task.CompletedTask : _tracker.RemoveAsync(row.Id);

    [RelayCommand]
    private Task RepeatAsync(AmbitionRow? row) =>
        row is null ? Task.CompletedTask : _tracker.ToggleRepeatAsync(row.Id);

    // -------- editor panel --------

    /// <summary>True while the add panel is open.</summary>
    [ObservableProperty]
    public partial bool IsAdding { get; set; }

    /// <summary>Raised when the add panel is opened.</summary>
    public event EventHandler? AddRequested;

    /// <summary>
    /// Runs from 1 to LastStep: what, how much, when, review.
    /// </summary>
    public int Step { get; private set; } = 1;
    public IReadOnlyList<AmbitionWizardStep> Steps { get; private set; } = [];
    public IReadOnlyList<AmbitionChoiceGroup> KindGroups { get; private set; } = [];
    public IReadOnlyList<AmbitionChoice> PeriodChoices { get; private set; } = [];
    public string FieldLabel { get; private set; } = string.Empty;
    public string Unit { get; private set; } = string.Empty;
    public string Placeholder { get; private set; } = string.Empty;

    public bool IsStepWhat => Step == 1;
    public bool IsStepHowMuch => Step == 2;
    public bool IsStepWhen => Step == 3;
    public bool IsStepReview => Step == 4;
    public bool CanGoBack => Step > 1;
    public bool ShowsNext => Step < LastStep;
    /// <summary>
    /// Next also needs the current step finished, while ShowsNext only decides whether the button
    /// is there.
    /// </summary>
    public bool CanGoNext => Step < LastStep && StepIsComplete(Step);
    public const int LastStep = 4;

    /// <summary>
    /// Step 2's title depends on the chosen kind; budget gets the same title as the default.
    /// </summary>
    public string StepTitle => Step switch
    {
        1 => "What do you want to achieve?",
        2 => _kind switch { KindTrophy => "Which trophy?", KindWithin => "Which trophy, and how soon?", KindBudget => "How much?", _ => "How much?" },
        3 => "By when?",
        _ => "Ready to add",
    };

    public string StepHint => Step switch
    {
        1 => "Pick the kind of ambition.",
        2 => _kind switch
        {
            KindTrophy => "The trophies the club is still in come first.",
            KindWithin => "Counted from the start of your career.",
            KindCount => "Every trophy you win as manager counts, at any club. Pick a trophy to count only that one.",
            KindCabinet => "A leg is done when every trophy in it is won.",
            KindSpend => "Fees paid minus fees received, permanent deals only. 0 means sales must pay for signings.",
            KindSignings => "Permanent signings, free transfers included. Loans don't count.",
            KindOut => "Permanent sales and free releases. Loans out don't count.",
            KindWages => "The weekly wages of every player under contract.",
            KindLeague => "1 means winning the league.",
            KindDebt => "Leave it blank, or 0, to clear the debt completely.",
            KindBudget => "Nothing to set: the limit is FM's own transfer budget for your club.",
            KindWageBudget => "Nothing to set: the limit is FM's own weekly wage budget for your club.",
            _ => string.Empty,
        },
        3 => _kind == KindWithin ? "Set by how many seasons you chose." : "Pick the time it covers.",
        _ => "This is how it will look, worked out from your latest save.",
    };

    /// <summary>
    /// Step 3 leads into the review, so its button says Review.
    /// </summary>
    public string NextText => Step == 3 ? "Review" : "Next";

    // which inputs the current kind needs
    public bool HasValueField { get; private set; }

    /// <summary>
    /// Only trophy and within ask for a single competition; count has its own list that includes
    /// "Any trophy".
    /// </summary>
    public bool HasCompetitionField => _kind is KindTrophy or KindWithin;
    public bool HasCountCompetitionField => _kind == KindCount;
    public bool HasNothingToSet => !HasValueField && !HasCompetitionField && !HasCountCompetitionField;
    /// <summary>
    /// Within sets its own deadline from the number of seasons, so the season slider is hidden for
    /// it.
    /// </summary>
    public bool HasBySeasonField => _kind != KindWithin && _period == AmbitionPeriod.BySeason;

    public IReadOnlyList<AmbitionOption<ImportedCompetition>> CompetitionOptions { get; private set; } = [];
    public IReadOnlyList<AmbitionOption<ImportedCompetition>> CountCompetitionOptions { get; private set; } = [];

    private AmbitionOption<ImportedCompetition>? _competition;
    public AmbitionOption<ImportedCompetition>? SelectedCompetition
    {
        get => _competition;
        // Setting the same option does nothing; any change re-runs validation and the preview.
        set { if (Equals(_competition, value)) return; _competition = value; RefreshPreview(); }
    }

    private AmbitionOption<ImportedCompetition>? _countCompetition;
    public AmbitionOption<ImportedCompetition>? SelectedCountCompetition
    {
        get => _countCompetition;
        set { if (Equals(_countCompetition, value)) return; _countCompetition = value; RefreshPreview(); }
    }

    /// <summary>
    /// An absolute season number, not an offset; RebuildEditor gives it a value whenever facts are
    /// present.
    /// </summary>
    private int? _bySeason;

    /// <summary>
    /// Without facts, it falls back to the season containing today's date.
    /// </summary>
    private int FirstBySeason => _snapshot?.Facts?.Season ?? AmbitionSeasons.Of(DateOnly.FromDateTime(DateTime.Today));
    public const int BySeasonReach = 15;

    /// <summary>The season under the slider, as an offset from the current one so the handle maps to zero at the left.</summary>
    public double BySeasonValue
    {
        // Reports the distance from the current season, so 0 sits at the slider's left end.
        get => (_bySeason ?? FirstBySeason) - FirstBySeason;
        set
        {
            // Rounds and clamps to 0 to 15: with a current season of 2024, 3.6 gives 2028 and 20
            // gives 2039.
            var season = FirstBySeason + (int)Math.Clamp(Math.Round(value), 0, BySeasonReach);
            if (_bySeason == season) return;
            _bySeason = season;
            RefreshPreview();
        }
    }

    public string BySeasonLabel => AmbitionSeasons.Label(_bySeason ?? FirstBySeason);

    private string _value = string.Empty;
    public string ValueText
    {
        get => _value;
        // A null value is stored as empty; the equality check runs before that, so null is never
        // equal to the stored text.
        set { if (_value == value) return; _value = value ?? string.Empty; RefreshPreview(); }
    }

    public string ValueProblem { get; private set; } = string.Empty;
    public bool HasValueProblem => ValueProblem.Length > 0;

    public string PreviewSentence { get; private set; } = string.Empty;
    public string PreviewNow { get; private set; } = string.Empty;
    public double PreviewFill { get; private set; }
    public AmbitionState PreviewState { get; private set; } = AmbitionState.CantTell;
    public string PreviewWarning { get; private set; } = string.Empty;
    public bool HasPreviewWarning => PreviewWarning.Length > 0;
    public string PreviewSource { get; private set; } = string.Empty;
    /// <summary>
    /// True exactly when BuildCandidate returned an ambition during the last preview refresh.
    /// </summary>
    public bool CanAdd { get; private set; }

    // -------- editor commands --------

    [RelayCommand]
    private void OpenAdd()
    {
        // Reopening starts at step 1 but keeps the kind, value and period chosen before.
        Step = 1;
        IsAdding = true;
        RebuildEditor();
        RaiseChanged();
        // Raised after the editor state is rebuilt, so handlers see step 1 ready.
        AddRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CloseAdd() => IsAdding = false;

    [RelayCommand]
    private void Next()
    {
        // Ignored unless the current step is finished and the last step has not been reached.
        if (!CanGoNext) return;
        Step++;
        RebuildEditor();
        RaiseChanged();
    }

    [RelayCommand]
    private void Back()
    {
        if (Step <= 1) return;
        Step--;
        RebuildEditor();
        RaiseChanged();
    }

    [RelayCommand]
    private void GoToStep(int step)
    {
        // Only over a finished step, so a user can review an earlier answer
        // and still cannot skip past one they have not given.
        if (step is < 1 or > 4 || step == Step) return;
        // Every step before the target must be finished: jumping to 4 needs steps 1 to 3, and step
        // 3 counts as finished only when a full candidate can be built. Going back is always
        // allowed, because step 1 is always finished.
        for (var i = 1; i < step; i++)
            if (!StepIsComplete(i)) return;
        Step = step;
        RebuildEditor();
        RaiseChanged();
    }

    [RelayCommand]
    private void SelectKind(string? key)
    {
        // A new kind resets the value to that kind's default; choosing the same kind again keeps
        // what was typed.
        if (key is null) return;
        if (key != _kind)
        {
            _kind = key;
            _value = DefaultValue(key);
            // keep the period only when the kind allows it
            var periods = PeriodsFor(key);
            // Keeps the current period when the new kind allows it, otherwise takes the kind's
            // first period.
            if (!periods.Contains(_period)) _period = periods[0];
        }
        // Choosing a kind on step 1 moves on to step 2; on any later step the wizard stays where
        // it is.
        if (Step == 1) Step = 2;
        RebuildEditor();
        RaiseChanged();
    }

    [RelayCommand]
    private void SelectPeriod(string? key)
    {
        // Period keys are the enum names that PeriodChoices puts in each choice, so TryParse turns
        // them back into values.
        if (key is null || !Enum.TryParse<AmbitionPeriod>(key, out var period) || period == _period) return;
        _period = period;
        RebuildEditor();
        RaiseChanged();
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Builds the candidate again, so nothing is sent while the answers are incomplete.
        if (BuildCandidate() is not { } ambition) return;
        // The panel closes before the save is awaited.
        IsAdding = false;
        await _tracker.AddAsync(ambition);
        // The value and step are reset for the next time the panel opens; OpenAdd rebuilds the
        // editor from them.
        _value = DefaultValue(_kind);
        Step = 1;
    }

    // -------- mechanics --------

    private bool StepIsComplete(int step) => step switch
    {
        1 => true,
        2 => ValueIsValid(),
        3 => BuildCandidate() is not null,
        _ => false,
    };

    /// <summary>
    /// Recomputes which kinds and periods are on offer, the field wording and the competition lists
    /// from the current snapshot, then refreshes the preview without raising changes.
    /// </summary>
    private void RebuildEditor()
    {
        // Marks the choice whose key matches the current kind as selected.
        AmbitionChoice Kind(string key, string label, string group, string blurb, string icon) => new(key, label, group, key == _kind, SelectKindCommand, blurb, icon);
        var facts = _snapshot?.Facts;
        // The trophy and league kinds are always on offer; money and squad kinds appear only when
        // the facts they are judged on are present.
        var kinds = new List<AmbitionChoice>
        {
            Kind(KindTrophy, "Win a trophy", "Trophies", "A cup, a league title or a continental trophy.", KindTrophy),
            Kind(KindCount, "Win a number of trophies", "Trophies", "Any trophies, adding up to a total.", KindCount),
            Kind(KindWithin, "Win a trophy within N seasons", "Trophies", "A trophy before the clock runs out.", KindWithin),
            Kind(KindLeague, "League finish", "League", "Finish in the top places of your league.", KindLeague),
        };
        if (facts?.Balance is not null) kinds.Add(Kind(KindDebt, "Reduce the club's debt", "Money", "Pay the debt down by an amount, or clear it.", "money"));
        if (facts?.TransferBudget is not null) kinds.Add(Kind(KindBudget, "Stay within the transfer budget", "Money", "Never go over the budget the board gives you.", "money"));
        if (facts?.Moves is not null) kinds.Add(Kind(KindSpend, "Limit net transfer spend", "Money", "Fees paid minus fees received, up to an amount.", "money"));
        if (facts?.WageBill is not null) kinds.Add(Kind(KindWages, "Keep the wage bill down", "Money", "A ceiling on the squad's weekly wages.", "money"));
        if (facts?.WageBill is not null && facts.WageBudget is not null)
            kinds.Add(Kind(KindWageBudget, "Stay within the wage budget", "Money", "Keep the squad's wages inside the board's budget.", "money"));
        if (facts?.Moves is not null)
        {
            kinds.Add(Kind(KindSignings, "Limit signings", "Squad", "Sign no more than a number of players.", "squad"));
            kinds.Add(Kind(KindOut, "Move players on", "Squad", "Sell or release at least a number of players.", "squad"));
        }
        // For example, if wages was selected and the new snapshot has no wage bill, the kind falls
        // back to trophy and the selected flags are rewritten to match.
        if (kinds.All(k => k.Key != _kind))
        {
            _kind = KindTrophy;
            kinds = [.. kinds.Select(k => k with { IsSelected = k.Key == _kind })];
        }
        // GroupBy keeps groups in the order they first appear: Trophies, League, Money, Squad.
        KindGroups = kinds.GroupBy(k => k.Group).Select(g => new AmbitionChoiceGroup(g.Key, [.. g])).ToList();

        // Checked again here because the kind may just have fallen back to trophy.
        var periods = PeriodsFor(_kind);
        if (!periods.Contains(_period)) _period = periods[0];
        PeriodChoices = periods.Select(p => new AmbitionChoice(p.ToString(), PeriodLabel(p), string.Empty, p == _period, SelectPeriodCommand, PeriodBlurb(p))).ToList();

        (FieldLabel, Unit, Placeholder, HasValueField) = _kind switch
        {
            KindTrophy => ("Trophy", string.Empty, string.Empty, false),
            KindCount => ("Trophies to win", "trophies", "10", true),
            KindWithin => ("Within", "seasons", "6", true),
            KindCabinet => ("Legs to complete", facts?.Cabinet is { } cab ? $"of {cab.Legs} legs" : "legs", "1", true),
            KindLeague => ("Finish in the top", "places", "4", true),
            KindDebt => ("Reduce the debt by", "e.g. £15M or 420k", "blank clears it", true),
            KindSpend => ("Net spend of at most", "e.g. £20M or 0", "£20M", true),
            KindSignings => ("Sign no more than", "players", "3", true),
            KindOut => ("Move on at least", "players", "3", true),
            KindWages => ("Wage bill of at most", "a week, e.g. £400k", "£400k", true),
            _ => (string.Empty, string.Empty, string.Empty, false),
        };
        // Debt may stay blank: a blank value clears the debt.
        if (_value.Length == 0 && HasValueField && _kind != KindDebt) _value = DefaultValue(_kind);

        // Competition lists are refreshed only when a snapshot exists; otherwise the earlier lists
        // stay.
        if (_snapshot is { } snapshot)
        {
            // Competitions the club is still running in sort first; with no facts the set is
            // empty.
            var running = facts?.Runs.Select(r => r.CompetitionId).ToHashSet() ?? [];
            // Ordered by whether the club is still in them, then by reputation from high to low,
            // then by name in the current culture.
            CompetitionOptions = snapshot.Competitions
                .OrderByDescending(c => running.Contains(c.Id))
                .ThenByDescending(c => c.Reputation).ThenBy(c => c.Name, StringComparer.CurrentCulture)
                .Select(c => new AmbitionOption<ImportedCompetition>(c.NationName.Length > 0 ? $"{c.Name} — {c.NationName}" : c.Name, c)).ToList();
            // Keeps the selection when an equal option is still listed; otherwise takes the first
            // option, or null when there are no competitions.
            if (_competition is null || !CompetitionOptions.Contains(_competition)) _competition = CompetitionOptions.FirstOrDefault();

            // -- Count: any trophy, or one competition --

            CountCompetitionOptions = new AmbitionOption<ImportedCompetition>[] { new("Any trophy", null) }
                .Concat(CompetitionOptions.Select(o => new AmbitionOption<ImportedCompetition>(o.Label, o.Value))).ToList();
            // Options are rebuilt each time, so the previous count choice is found again by
            // competition Id, falling back to "Any trophy".
            var counted = _countCompetition?.Value;
            _countCompetition = counted is null ? CountCompetitionOptions[0]
                : CountCompetitionOptions.FirstOrDefault(o => o.Value?.Id == counted.Id) ?? CountCompetitionOptions[0];
        }

        // Reset to two seasons ahead when unset or outside the current season to current plus 15:
        // in 2024, 2030 is kept and a stale 2022 becomes 2026.
        if (facts is not null && (_bySeason is not { } by || by < facts.Season || by > facts.Season + BySeasonReach))
            _bySeason = facts.Season + 2;

        // No raise here, because every caller raises RaiseChanged itself afterwards.
        RefreshPreview(raise: false);
    }

    private void RebuildSteps()
    {
        var names = new[] { "What", "How much", "When", "Add" };
        // Each step records whether it is the current one and whether it lies before the current
        // one.
        Steps = names.Select((name, i) => new AmbitionWizardStep(i + 1, name, Step == i + 1, Step > i + 1, GoToStepCommand)).ToList();
    }

    /// <summary>
    /// Within is always a by-season deadline; every other kind asks AmbitionKinds which periods it
    /// allows.
    /// </summary>
    private static IReadOnlyList<AmbitionPeriod> PeriodsFor(string kind) =>
        kind == KindWithin ? [AmbitionPeriod.BySeason] : AmbitionKinds.PeriodsFor(KindOf(kind));

    /// <summary>
    /// Keys with no case of their own, budget among them, map to TransferBudget.
    /// </summary>
    private static AmbitionKind KindOf(string kind) => kind switch
    {
        KindTrophy or KindWithin => AmbitionKind.Trophy,
        KindCount => AmbitionKind.TrophyCount,
        KindCabinet => AmbitionKind.Cabinet,
        KindLeague => AmbitionKind.LeagueFinish,
        KindDebt => AmbitionKind.ReduceDebt,
        KindSpend => AmbitionKind.NetSpend,
        KindSignings => AmbitionKind.SigningsAtMost,
        KindOut => AmbitionKind.PlayersOutAtLeast,
        KindWages => AmbitionKind.WageBill,
        KindWageBudget => AmbitionKind.WageBudget,
        _ => AmbitionKind.TransferBudget,
    };

    private static string PeriodLabel(AmbitionPeriod period) => period switch
    {
        AmbitionPeriod.ThisSeason => "This season",
        AmbitionPeriod.EverySeason => "Every season",
        AmbitionPeriod.BySeason => "By a season",
        _ => "Whole career",
    };

    private static string PeriodBlurb(AmbitionPeriod period) => period switch
    {
        AmbitionPeriod.ThisSeason => "Judged when this season ends.",
        AmbitionPeriod.EverySeason => "A fresh go each season; every season keeps its own result.",
        AmbitionPeriod.BySeason => "Any time up to the end of a season you pick.",
        _ => "Open-ended, for as long as the career runs.",
    };

    /// <summary>
    /// Debt defaults to the amount owed when the balance is negative; otherwise it is blank, which
    /// means clearing the debt.
    /// </summary>
    private string DefaultValue(string kind) => kind switch
    {
        KindWithin => "6",
        KindCount => "10",
        KindLeague => "4",
        KindCabinet => _snapshot?.Facts?.Cabinet is { Legs: > 0 } cab ? cab.Legs.ToString(CultureInfo.CurrentCulture) : "1",
        KindSignings or KindOut => "3",
        KindDebt => _snapshot?.Facts?.Balance is < 0 and var owed ? AmbitionSeasons.Money(-owed) : string.Empty,
        KindWages => _snapshot?.Facts?.WageBill is { } bill ? AmbitionSeasons.Money(bill) : string.Empty,
        KindSpend => "£20M",
        _ => string.Empty,
    };

    private bool ValueIsValid() => ValueProblemFor() is null;

    /// <summary>Why the typed value is not usable, or null when it is.</summary>
    private string? ValueProblemFor()
    {
        // Trophy and within need a selected competition before their value is looked at.
        if (HasCompetitionField && _competition is null) return "Pick a trophy.";
        switch (_kind)
        {
            // Within takes 1 to 40 seasons; league, count and cabinet take 1 to 999.
            case KindWithin when ParseCount(_value) is { } years && years is >= 1 and <= 40: return null;
            case KindWithin: return "Enter a number of seasons from 1 to 40.";
            case KindLeague or KindCount or KindCabinet when ParseCount(_value) is { } n && n is >= 1 and <= 999: return null;
            case KindLeague or KindCount or KindCabinet: return "Enter a whole number, 1 or more.";
            // Blank debt is valid; otherwise `is not >= 0` rejects both an unreadable amount
            // (null) and a negative one.
            case KindDebt when _value.Trim().Length == 0: return null;
            case KindDebt when ParseMoney(_value) is not >= 0: return "Enter an amount such as £15M or 420k, or leave it blank.";
            case KindDebt: return null;
            case KindSpend or KindWages:
                return ParseMoney(_value) is >= 0 ? null : "Enter an amount such as £20M or 420k.";
            // Signings allows 0, which means no signings at all, while moving players on needs at
            // least 1.
            case KindSignings when ParseCount(_value) is >= 0 and <= 999: return null;
            case KindSignings: return "Enter a whole number, 0 or more.";
            case KindOut when ParseCount(_value) is { } n && n is >= 1 and <= 999: return null;
            case KindOut: return "Enter a whole number, 1 or more.";
            // Trophy, budget and wage budget have nothing typed to check.
            default: return null;
        }
    }

    private Ambition? BuildCandidate()
    {
        // No facts means no season to set the ambition in, so nothing can be built.
        if (_snapshot?.Facts is not { } facts || !ValueIsValid()) return null;
        var kind = KindOf(_kind);
        // The current balance and transfer budget are stored with the ambition as its starting
        // point.
        var ambition = new Ambition
        {
            Kind = kind,
            Period = _period,
            SetSeason = facts.Season,
            SetOn = facts.Today,
            BaselineBalance = facts.Balance,
            BaselineTransferBudget = facts.TransferBudget,
        };
        // With "Any trophy" the counted option has a null Value, so no competition is stored and
        // every trophy counts.
        if (_kind == KindCount && _countCompetition?.Value is { } counted)
        {
            ambition.CompetitionId = counted.Id;
            ambition.CompetitionName = counted.Name;
        }
        if (_kind is KindTrophy or KindWithin)
        {
            // ValueIsValid has already required a selected competition for these two kinds.
            ambition.CompetitionId = _competition!.Value!.Id;
            ambition.CompetitionName = _competition.Value.Name;
            ambition.Value = 1;
        }
        if (_kind == KindWithin)
        {
            var years = (int)ParseCount(_value)!;
            // The deadline counts from the career start, or from the current season if that is
            // earlier or unknown: start 2020 with 6 seasons gives a deadline of 2025.
            var start = facts.CareerStartSeason is { } s ? Math.Min(s, facts.Season) : facts.Season;
            ambition.WithinSeasons = years;
            ambition.BySeason = start + years - 1;
            ambition.Period = AmbitionPeriod.BySeason;
            return ambition;
        }
        switch (_kind)
        {
            // Count-like kinds store the parsed whole number; money kinds store the parsed amount.
            case KindCount or KindCabinet or KindLeague or KindSignings or KindOut:
                ambition.Value = ParseCount(_value)!.Value;
                break;
            case KindSpend or KindWages:
                ambition.Value = ParseMoney(_value)!.Value;
                break;
            case KindDebt:
                // Blank debt is stored as 0.
                ambition.Value = _value.Trim().Length == 0 ? 0 : ParseMoney(_value)!.Value;
                break;
        }
        // A by-season ambition cannot be built until a season has been picked.
        if (_period == AmbitionPeriod.BySeason)
        {
            if (_bySeason is not { } season) return null;
            ambition.BySeason = season;
        }
        return ambition;
    }

    /// <summary>
    /// Re-validates, rebuilds the candidate and fills the preview fields from evaluating it against
    /// the current facts; with no candidate every preview field goes back to its placeholder.
    /// </summary>
    private void RefreshPreview(bool raise = true)
    {
        ValueProblem = ValueProblemFor() ?? string.Empty;
        var candidate = BuildCandidate();
        CanAdd = candidate is not null;
        if (candidate is null || _snapshot?.Facts is not { } facts)
        {
            PreviewSentence = "Fill in the steps to see it.";
            PreviewNow = string.Empty;
            PreviewFill = 0;
            PreviewState = AmbitionState.CantTell;
            PreviewWarning = string.Empty;
            PreviewSource = string.Empty;
        }
        else
        {
            var verdict = AmbitionEvaluator.Evaluate(candidate, facts);
            PreviewSentence = AmbitionKinds.Sentence(candidate, facts.Cabinet?.Name);
            // Figure and its "of" part, joined with the detail unless the detail is empty or
            // already contained in them.
            PreviewNow = Join((verdict.Figure + " " + verdict.Of).Trim(), verdict.Detail);
            PreviewFill = verdict.Fill;
            PreviewState = verdict.State;
            // Only Over, Met, Missed and CantTell produce a warning; CantTell shows the
            // evaluator's own detail.
            PreviewWarning = verdict.State switch
            {
                AmbitionState.Over => "That is already broken, but it can still recover before the season ends.",
                AmbitionState.Met => "That is already achieved.",
                AmbitionState.Missed => "That can no longer be met this season.",
                AmbitionState.CantTell => verdict.Detail,
                _ => string.Empty,
            };
            PreviewSource = AmbitionKinds.Source(candidate, facts);
        }
        // Step flags are rebuilt here because finishing a step can depend on the value just typed.
        RebuildSteps();
        if (raise) RaiseChanged();
    }

    /// <summary>
    /// ("12 of 38", "38") gives "12 of 38"; ("12 of 38", "cup run") gives "12 of 38 · cup run".
    /// </summary>
    private static string Join(string first, string second) =>
        first.Length == 0 ? second :
            second.Length == 0 || first.Contains(second, StringComparison.Ordinal) ? first : first + " · " + second;

    /// <summary>
    /// Integer parsing in the current culture: a leading sign is allowed, thousands separators are
    /// not.
    /// </summary>
    private static long? ParseCount(string text) =>
        long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) ? value : null;

    /// <summary>Parses "15M", "£420k", "1.5m" and "2500000" into a whole-currency amount.</summary>
    public static long? ParseMoney(string text)
    {
        // Removes the pound sign and spaces and turns the typographic minus into a hyphen before
        // parsing.
        var trimmed = text.Trim().Replace("£", string.Empty, StringComparison.Ordinal)
            .Replace("−", "-", StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (trimmed.Length == 0) return null;
        double multiply = 1;
        // A trailing k, m or b, in either case, sets the multiplier: "£1.5m" becomes 1.5 ×
        // 1,000,000 = 1,500,000.
        switch (char.ToLowerInvariant(trimmed[^1]))
        {
            case 'k': multiply = 1_000; trimmed = trimmed[..^1]; break;
            case 'm': multiply = 1_000_000; trimmed = trimmed[..^1]; break;
            case 'b': multiply = 1_000_000_000; trimmed = trimmed[..^1]; break;
        }
        // Thousands separators and decimals follow the current culture; results of 1e13 or more in
        // size are rejected, and negatives are returned for callers to refuse.
        return double.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) && Math.Abs(value * multiply) < 1e13
            ? (long)Math.Round(value * multiply) : null;
    }
}
