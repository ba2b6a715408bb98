using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Application.Players.Similarity;
using IxreVia.Contracts;
using IxreVia.Contracts.Errors;
using IxreVia.Contracts.Players;
using IxreVia.ViewModels.Players;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMTools.Graphics;
using Microsoft.Maui.Storage;

namespace FMDbApp.ViewModels;

/// <summary>
/// Finds the players whose attribute shapes sit closest to the target's, weighed the way the match
/// engine weighs them. The panel keeps its values under its own preferences key, as JSON, and
/// resets to fixed defaults.
///
/// <para>
/// On a non-cheat save, where the database has no CA, the search is restricted to scouted players
/// and the CA range is dropped. The page size is named here once rather than left to the finder's
/// default.
/// </para>
/// </summary>
public sealed partial class SimilarPlayersViewModel : ObservableObject
{
    private const string PreferencesKey = "similar-players.panel";

    /// <summary>
    /// This is passed to the finder as NumToTake.
    /// </summary>
    public const int Take = 20;

    public const string AnyNation = "Any";

    /// <summary>The only ranking this screen offers; carried as data so the page can show what it asked for.</summary>
    public const SimilarityRanking RankBy = SimilarityRanking.MatchEngineWeighted;

    private readonly PlayerDatabaseService _database;

    private readonly SimilarPlayerFinder _finder;

    private readonly PlayerPortraitResolver _portraits;

    private readonly RemoteFacePortraits _localFaces;

    private readonly EntitlementService _entitlements;

    private long _targetUid;

    private Dictionary<string, int> _nationIdsByName = new(StringComparer.Ordinal);

    private int _loadedGeneration = -1;

    /// <summary>
    /// This is read and written across threads only through Interlocked and Volatile.
    /// </summary>
    private int _portraitVersion;

    private readonly NonCheatMode _nonCheat;

    public SimilarPlayersViewModel(
        PlayerDatabaseService database,
        SimilarPlayerFinder finder,
        PlayerPortraitResolver portraits,
        RemoteFacePortraits localFaces,
        EntitlementService entitlements,
        NonCheatMode nonCheat)
    {
        _nonCheat = nonCheat;
        _entitlements = entitlements;
        _database = database;
        _finder = finder;
        _portraits = portraits;
        _localFaces = localFaces;
        // Apply reads CanUseProjection, so it must run after the entitlement service is assigned.
        Apply(ReadPanel());
    }

    /// <summary>The player this screen is finding shapes similar to.</summary>
    [ObservableProperty]
    public partial PlayerRow? Target { get; set; }

    /// <summary>The finder's answer, or <c>null</c> until the first search runs.</summary>
    [ObservableProperty]
    public partial SimilarPlayersPageDto? Page { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial bool HasProjection { get; set; }

    public bool CanUseProjection => _entitlements.Has("projection");

    /// <summary>
    /// The switch also appears when the feature is locked, even on a save without projection.
    /// </summary>
    public bool ShowsProjectionSwitch => HasProjection || !CanUseProjection;

    /// <summary>Every nation in the open database, headed by the option that matches any nation.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> NationOptions { get; set; } = new[] { AnyNation };

    [ObservableProperty]
    public partial string SaveName { get; set; } = "";

    /// <summary>The target's portrait as a PNG data URL, or <c>null</c> while there is none.</summary>
    [ObservableProperty]
    public partial string? PortraitDataUrl { get; set; }

    [ObservableProperty]
    public partial string PortraitStatus { get; set; } = "No image for this player yet.";

    [ObservableProperty]
    public partial FigureFormat Figures { get; set; } = FigureFormat.Full;

    public bool IsNonCheat => Figures.IsNonCheat;

    /// <summary>A player's effective CA as the current figure format renders it, or a dash where there is none.</summary>
    public string EffectiveCaText(PlayerRow row) => Figures.EffectiveCa(row.MeEffectiveCa, row.MeBestFamiliarPositionKey ?? string.Empty) is { Length: > 0 } ca ? ca : "—";

    /// <summary>His <b>peak</b> effective CA, at his peak best familiar position or, failing that, his current one.</summary>
    public string PeakEffectiveCaText(PlayerRow row) => Figures.EffectiveCa(row.PeakMeEffectiveCa, row.PeakMeBestFamiliarPositionKey ?? row.MeBestFamiliarPositionKey ?? string.Empty) is { Length: > 0 } peak ? peak : "—";

    /// <summary>The peak row's tooltip, with the position behind the figure.</summary>
    public string PeakEffectiveCaTitle(PlayerRow row) => !row.PeakMeEffectiveCa.HasValue
        ? "No projection of him: peak effective CA comes from attribute projection, part of the pass."
        : $"Peak effective CA: what his attributes are projected to be worth at {row.PeakMeBestFamiliarPositionKey ?? "his best familiar position"} at his peak.";

    /// <summary>The figure's tooltip: the definition, and on a non-cheat save the band his stars map to.</summary>
    public string EffectiveCaTitle(PlayerRow row)
    {
        // A cheat save shows the definition; a non-cheat save shows the star band.
        if (!IsNonCheat) return "Effective CA: the CA his attributes are worth to the match engine at his best familiar position.";
        var position = row.MeBestFamiliarPositionKey ?? string.Empty;

        return Figures.EffectiveCaStars(row.MeEffectiveCa, position) is { } stars
            ? $"{StarRating.Describe(stars)} at his best familiar position, {Figures.Stars.Against(position)}"
            : "Not rated";
    }

    // ===================================================== Query parameters

    public int LevelPercent { get; set; } = 50;

    public int PositionalPercent { get; set; } = 60;

    /// <summary>Position-relative projected attributes rather than the player's own figures. On by default.</summary>
    public bool UseProjectedAttributes { get; set; } = true;

    public bool UseTraits { get; set; }

    /// <summary>How many traits the match must share. Bounded by the target's own count, which is all he has to share.</summary>
    public int MinSharedTraits { get; set; } = 1;

    /// <summary>
    /// Never below 1, so the clamp range stays valid when the target has no traits or none is
    /// loaded.
    /// </summary>
    public int MaxSharedTraits => Math.Max(1, Target?.TraitCount ?? 1);

    public int MinAge { get; set; }

    public int MaxAge { get; set; } = 60;

    public int MinCurrentAbility { get; set; }

    public int MaxCurrentAbility { get; set; } = 200;

    /// <summary>The match-engine ability range; not applied on a non-cheat save.</summary>
    public int MinEffectiveCa { get; set; }

    public int MaxEffectiveCa { get; set; } = 200;

    /// <summary>The best position score range.</summary>
    public int MinRoleScore { get; set; }

    public int MaxRoleScore { get; set; } = 100;

    public string NationFilter { get; set; } = AnyNation;

    /// <summary>The wording the level slider's value reads as.</summary>
    public string LevelLabel => LevelPercent switch
    {
        0 => "Any level - a cheaper version of him counts",
        < 50 => "Leaning towards any level",
        100 => "Same output - a like-for-like replacement",
        > 50 => "Leaning towards the same output",
        _ => "Balanced",
    };

    /// <summary>The wording the positional slider's value reads as.</summary>
    public string PositionalLabel => PositionalPercent switch
    {
        < 45 => "Loose - any position with this shape",
        < 75 => "Overlapping positions",
        _ => "Strict - essentially the same positions",
    };

    // ================================================================ Loading

    /// <summary>
    /// Points the panel at a player, reloading him only when his uid or the open save's generation
    /// has changed, since a save swapped in from the menu is invisible to the id alone.
    /// </summary>
    public void SetTarget(long uid)
    {
        // A null Target never short-circuits, so a uid that failed to load is looked up again on
        // every call.
        if (_targetUid == uid && _loadedGeneration == _database.Generation && Target is not null) return;

        _targetUid = uid;
        _loadedGeneration = _database.Generation;
        // The old page and error go before anything else can fail, so a stale result never sits
        // beside a new target.
        Page = null;
        Error = null;

        // With no database, only the target and error change; the save name, nations and figures
        // keep their previous values.
        if (!_database.IsAvailable)
        {
            Target = null;
            Error = _database.StatusLine;

            return;
        }

        SaveName = _database.SaveLabel;
        HasProjection = _database.SupportsProjectedAttributes;

        // The projection is switched off wherever the save lacks it or it is not unlocked.
        if (!HasProjection || !CanUseProjection) UseProjectedAttributes = false;

        // Names are grouped first because ToDictionary would throw on a repeated nation name; the
        // first id wins.
        _nationIdsByName = _database.Nations()
            .GroupBy(n => n.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);

        // The list is sorted by culture for display, while lookups stay ordinal; the any-nation
        // option always comes first.
        NationOptions = [AnyNation, .. _nationIdsByName.Keys.Order(StringComparer.CurrentCulture)];

        // A nation from the previous save that this one lacks falls back to any nation.
        if (!_nationIdsByName.ContainsKey(NationFilter)) NationFilter = AnyNation;

        // Figures are set before the target is published, so the CA texts render in this save's
        // format.
        Figures = _nonCheat.Figures;

        var target = _database.FindById(uid);

        // His peak comes from the projected row, where the save has one.
        if (target is not null && _database.FindProjected(uid) is (var ranked, _))
        {
            target.PeakMeEffectiveCa = ranked.MeEffectiveCa;
            target.PeakMeBestFamiliarPositionKey = ranked.MeBestFamiliarPositionKey;
        }

        Target = target;

        if (Target is null)
            Error = $"No player with id {uid} is in the open database.";
        else
            LoadPortrait(Target);

        // The upper bound follows the target, so an old minimum can outlive his trait count.
        MinSharedTraits = Math.Clamp(MinSharedTraits, 1, MaxSharedTraits);
    }

    /// <summary>Fetches his portrait off the UI thread; a later call supersedes one still in flight.</summary>
    private void LoadPortrait(PlayerRow target)
    {
        // The version is taken before the work starts; only the latest call's result is published.
        var version = Interlocked.Increment(ref _portraitVersion);

        PortraitDataUrl = null;
        PortraitStatus = "Looking for an image...";

        _ = Task.Run(async () =>
        {
            // The resolver is tried first, then the face source.
            var png = _portraits.Resolve(target.UniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture))?.Png
                ?? await _localFaces.PortraitAsync(IxreVia.Application.Players.PlayerRowMapper.ToFoundPlayer(target));

            var status = png is { Length: > 0 }
                ? png.Length < 256 ? "No image for this player yet." : "Face only. Whole body unique name still to follow."
                : "Could not create a face for this player. Check the player database and photo files.";

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // A newer call has already bumped the version, so this result is dropped.
                if (version != Volatile.Read(ref _portraitVersion)) return;

                PortraitDataUrl = png is { Length: > 0 } ? "data:image/png;base64," + Convert.ToBase64String(png) : null;
                PortraitStatus = status;
            });
        });
    }

    public async Task SearchAsync()
    {
        // IsBusy prevents overlapping searches; a second call while one is running returns at
        // once.
        if (Target is null || IsBusy) return;
        IsBusy = true;
        Error = null;

        try
        {
            // The figures are refreshed before BuildRequest, which reads IsNonCheat from them.
            Figures = await _nonCheat.FiguresAsync();
            var request = BuildRequest();
            // The uid is captured here, so the background read keeps the target that was current
            // when the search began.
            var uid = _targetUid;

            Page = await Task.Run(() => _database.Read(query => _finder.Find(query, uid, request)));

            if (Page is null) Error = "No database is open.";
            // Settings are saved only after a search that throws no BackroomException. The nation
            // filter is not among them.
            WritePanel(Snapshot());
        }
        catch (BackroomException ex) { Page = null; Error = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Reverts the whole query to its defaults.</summary>
    public void Reset()
    {
        // The arguments follow the panel's field order as listed in Snapshot. Only LevelLabel is
        // announced here.
        Apply(new SimilarPlayersPanel(50, 80, true, false, 1, 0, 60, 0, 200, 0, 200, 0, 100));
        OnPropertyChanged(nameof(LevelLabel));
    }

    /// <summary>The request this screen runs the finder with.</summary>
    public SimilarPlayersRequest BuildRequest()
    {
        // A slider at its stop means no bound. For example, ages 18 to 60 become the range (18,
        // null).
        var filter = new PlayerFilter
        {
            Age = new ValueRange(MinAge <= 0 ? null : MinAge, MaxAge >= 60 ? null : MaxAge),
            CurrentAbility = new ValueRange(MinCurrentAbility <= 0 ? null : MinCurrentAbility, MaxCurrentAbility >= 200 ? null : MaxCurrentAbility),
            NationId = _nationIdsByName.TryGetValue(NationFilter, out var nationId) ? nationId : null,
            IsInLoadedLeague = _database.KnowsLoadedLeagues() ? true : null,
        };

        // This is the same object as filter, not a copy.
        var request = filter;

        if (IsNonCheat)
        {
            // A non-cheat save has no CA to filter on, so the search keeps to scouted players
            // and drops the CA range.
            request.ScoutedOnly = true;
            // This clears the CA range that was set above.
            request.CurrentAbility = default;
        }
        else if (MinEffectiveCa > 0 || MaxEffectiveCa < 200)
        {
            // Only bind effective CA once the sliders have moved off their stops.
            request.AttributeRanges["MeEffectiveCa"] = new ValueRange(MinEffectiveCa <= 0 ? null : MinEffectiveCa, MaxEffectiveCa >= 200 ? null : MaxEffectiveCa);
        }

        if (MinRoleScore > 0 || MaxRoleScore < 100)
            request.AttributeRanges["BestPositionScore"] = new ValueRange(MinRoleScore <= 0 ? null : MinRoleScore, MaxRoleScore >= 100 ? null : MaxRoleScore);

        // The projection needs all three: the user's choice, the save's support and the
        // entitlement.
        var useProjected = UseProjectedAttributes && HasProjection && CanUseProjection;

        return new SimilarPlayersRequest(
            UseProjectedAttributes: useProjected,
            PositionalThreshold: PositionalPercent / 100d,
            LevelWeight: LevelPercent / 100d,
            RankBy: RankBy,
            MinSharedTraits: UseTraits ? Math.Clamp(MinSharedTraits, 1, MaxSharedTraits) : null,
            ExcludeTargetClub: false,
            Filter: request.IsEmpty ? null : request,
            Take: Take);
    }

    // ========================================================== Preferences

    private SimilarPlayersPanel Snapshot() => new(
        LevelPercent, PositionalPercent, UseProjectedAttributes, UseTraits, MinSharedTraits, MinAge, MaxAge,
        MinCurrentAbility, MaxCurrentAbility, MinEffectiveCa, MaxEffectiveCa, MinRoleScore, MaxRoleScore);

    private void Apply(SimilarPlayersPanel panel)
    {
        LevelPercent = Math.Clamp(panel.LevelPercent, 0, 100);
        PositionalPercent = Math.Clamp(panel.PositionalPercent, 0, 100);
        // Stored preferences are honoured only when the feature is entitled; save support is
        // checked later, in SetTarget.
        UseProjectedAttributes = panel.UseProjectedAttributes && CanUseProjection;
        UseTraits = panel.UseTraits;
        // The upper bound depends on the target, so it is applied in SetTarget.
        MinSharedTraits = Math.Max(1, panel.MinSharedTraits);
        // Ages and CA are stored unclamped; BuildRequest treats anything past a stop as an open
        // end.
        MinAge = panel.MinAge;
        MaxAge = panel.MaxAge;
        MinCurrentAbility = panel.MinCurrentAbility;
        MaxCurrentAbility = panel.MaxCurrentAbility;
        MinEffectiveCa = Math.Clamp(panel.MinEffectiveCa, 0, 200);
        MaxEffectiveCa = Math.Clamp(panel.MaxEffectiveCa, 0, 200);
        MinRoleScore = Math.Clamp(panel.MinRoleScore, 0, 100);
        MaxRoleScore = Math.Clamp(panel.MaxRoleScore, 0, 100);
    }

    private static SimilarPlayersPanel ReadPanel()
    {
        try
        {
            var json = Preferences.Default.Get(PreferencesKey, string.Empty);
            // A missing key, or a stored JSON "null", yields the defaults.
            return string.IsNullOrEmpty(json)
                ? new SimilarPlayersPanel(50, 80, true, false, 1, 0, 60, 0, 200, 0, 200, 0, 100)
                : JsonSerializer.Deserialize<SimilarPlayersPanel>(json) ?? new SimilarPlayersPanel(50, 80, true, false, 1, 0, 60, 0, 200, 0, 200, 0, 100);
        }
        // An unreadable panel falls back to the defaults.
        catch (JsonException) { return new SimilarPlayersPanel(50, 80, true, false, 1, 0, 60, 0, 200, 0, 200, 0, 100); }
    }

    private static void WritePanel(SimilarPlayersPanel panel) => Preferences.Default.Set(PreferencesKey, JsonSerializer.Serialize(panel));

    // ========================================================== Result text

    /// <summary>The name an attribute is shown under, from the same table the page's columns come from.</summary>
    public static string AttributeName(string column) => PlayerColumns.All.FirstOrDefault(c => c.Property == column)?.Name ?? column;

    public static string Sigmas(double sigmas) => $"{sigmas:+0.0;-0.0;0.0}σ";

    public static string Why(ShapeComparisonDto comparison)
    {
        // The capacity is three because there is at most one line each for strengths, weaknesses
        // and differences.
        var lines = new List<string>(3);

        if (comparison.SharedStrengths.Count > 0) lines.Add("Both strong: " + string.Join(", ", comparison.SharedStrengths.Select(s => AttributeName(s.Attribute))));

        if (comparison.SharedWeaknesses.Count > 0) lines.Add("Both weak: " + string.Join(", ", comparison.SharedWeaknesses.Select(s => AttributeName(s.Attribute))));

        if (comparison.Differences.Count > 0) lines.Add("Differs: " + string.Join(", ", comparison.Differences.Select(d => $"{AttributeName(d.Attribute)} {Sigmas(d.Delta)}")));

        return lines.Count == 0 ? "Nothing stands out either way." : string.Join("\n", lines);
    }

    /// <summary>
    /// Level text appears only when the finder applied it; at 0% an unapplied level says nothing.
    /// </summary>
    public string ResultSummary => Page is null
        ? ""
        : $"{Page.Players.Count} of {Page.CandidatesConsidered:N0} candidates, ranked by match-engine weighted shape"
          + (Page.LevelApplied ? $" with level at {LevelPercent}%" : LevelPercent > 0 ? " (level ignored: the target has no match-engine score)" : "")
          + (Page.Players.Count == 0 ? ". Nobody passed the gates - loosen the position or the filters." : ".");
}
