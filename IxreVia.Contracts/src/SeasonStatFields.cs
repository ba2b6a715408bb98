/*
 * Builds one static catalogue of season stat fields from four sources: a fixed table of stored
 * totals, a table of derived rates whose edit-recording value is worked out from their inputs, a
 * generated percentile field for each ranked field, and a generated role-profile summary for each
 * preset in SeasonRoleScores. Static initializers run top to bottom, so the two tables must come
 * before RankedFields, RankedFields before All, and All before Groups and the name lookup. Callers
 * read the result through All, Find and InGroup. PercentileColumn turns a percentile field and a
 * peer choice into the column that holds its value.
 */
namespace IxreVia.Contracts;

/// <summary>
/// Every statistic a season record carries, named once.
///
/// The stored totals come first, then the rates a client derives from them,
/// a percentile for each ranked figure, and one summary per role profile.
///
/// Every stored figure stays an integer. Where a figure is scaled (xG x100,
/// distance x10), the scale is recorded here, not applied.
/// </summary>
public static class SeasonStatFields
{
    // What a stat is worth once edited, per its own `AtMc`.
    private const AtMcRecording McDropped = AtMcRecording.Dropped;
    private const AtMcRecording McPartlyKept = AtMcRecording.PartlyKept;

    // Display groups.
    public const string PlayingTime = "Playing time";
    /// <summary>
    /// Group strings are compared ordinally by InGroup and collected into Groups, so a field
    /// belongs to a group only when its Group argument is exactly one of these values. Changing a
    /// value's text renames that group in every listing.
    /// </summary>
    public const string Attacking = "Attacking";
    public const string Passing = "Passing & creation";
    public const string Defending = "Defending & duels";
    public const string Discipline = "Discipline";
    public const string Goalkeeping = "Goalkeeping & team";
    public const string Physical = "Physical";
    public const string Expected = "Expected";
    public const string Calculated = "Calculated";
    public const string Percentiles = "Percentile vs position";

    
    /// <summary>
    /// BuildAll puts the percentile of a calculated rate under Percentiles and the percentile of a
    /// stored figure under this group. It chooses by whether the source field carries a derived
    /// spec, because stored figures are ranked per 90.
    /// </summary>
    public const string PercentilesPer90 = "Percentile vs position, per 90";

    // The stored stats.
    private static readonly SeasonStatField[] Stored =
    [
        new("Minutes", "Min", "Minutes", PlayingTime, 1, false, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("Starts", "St", "Starts", PlayingTime, 1, false, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("SubAppearances", "Sub", "Substitute appearances", PlayingTime, 1, false, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("CountedAppearances", "CApp", "Counted appearances", PlayingTime, 1, false, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("GamesWon", "W", "Games won", PlayingTime, 1, false, false, false, true, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("GamesLost", "L", "Games lost", PlayingTime, 1, false, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PlayerOfTheMatch", "PoM", "Player of the match", PlayingTime, 1, false, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("Goals", "Gls", "Goals", Attacking, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("Assists", "Ast", "Assists", Attacking, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ShotAttempts", "Sh", "Shots attempted", Attacking, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ShotsOnTarget", "SoT", "Shots on target", Attacking, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ShotsBlocked", "ShB", "Shots blocked", Attacking, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("ShotsFromOutsideTheBox", "ShOB", "Shots from outside the box", Attacking, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("GoalsFromOutsideTheBox", "GlOB", "Goals from outside the box", Attacking, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("GoalsFromDirectFreeKicks", "GlFK", "Goals from direct free kicks", Attacking, 1, true, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("FreeKickShots", "FKS", "Free-kick shots", Attacking, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PenaltiesTaken", "Pen", "Penalties taken", Attacking, 1, true, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PenaltiesScored", "PenS", "Penalties scored", Attacking, 1, true, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("Offsides", "Off", "Offsides", Attacking, 1, true, false, false, false, true, null, false, null, true, null, null, AtMcRecording.Dropped),
        new("MinutesSinceLastGoal", "MSG", "Minutes since last goal", Attacking, 1, false, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PassAttempts", "Pas", "Passes attempted", Passing, 1, true, false, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("PassesCompleted", "PsC", "Passes completed", Passing, 1, true, false, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("KeyPasses", "KeyP", "Key passes", Passing, 1, true, true, false, true, true, null, false, null, false, null, null, AtMcRecording.PartlyKept),
        new("OpenPlayKeyPasses", "OPKP", "Open-play key passes", Passing, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.PartlyKept),
        new("ProgressivePasses", "PrgP", "Progressive passes", Passing, 1, true, true, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("ClearCutChancesCreated", "CCC", "Clear-cut chances created", Passing, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("CrossAttempts", "Crs", "Crosses attempted", Passing, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.PartlyKept),
        new("CrossesCompleted", "CrsC", "Crosses completed", Passing, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.PartlyKept),
        new("OpenPlayCrossAttempts", "OPCr", "Open-play crosses attempted", Passing, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("OpenPlayCrossesCompleted", "OPCrC", "Open-play crosses completed", Passing, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("DribblesMade", "Drb", "Dribbles made", Passing, 1, true, false, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("TackleAttempts", "Tck", "Tackles attempted", Defending, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("TacklesCompleted", "TckC", "Tackles won", Defending, 1, true, false, false, true, false, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("KeyTackles", "KTck", "Key tackles", Defending, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("Interceptions", "Int", "Interceptions", Defending, 1, true, true, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("Clearances", "Clr", "Clearances", Defending, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("Blocks", "Blk", "Blocks", Defending, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("HeaderAttempts", "Hdr", "Headers attempted", Defending, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("HeadersWon", "HdrW", "Headers won", Defending, 1, true, false, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("HeadersLost", "HdrL", "Headers lost", Defending, 1, true, false, false, false, true, null, false, null, true, null, null, AtMcRecording.Dropped),
        new("KeyHeaders", "KHdr", "Key headers", Defending, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("PossessionWon", "PosW", "Possession won", Defending, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PossessionLost", "PosL", "Possession lost", Defending, 1, true, true, false, false, true, null, false, null, true, null, null, AtMcRecording.Kept),
        new("PressuresAttempted", "Prs", "Pressures attempted", Defending, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("PressuresCompleted", "PrsC", "Pressures completed", Defending, 1, true, true, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("MistakesLeadingToGoals", "Err", "Mistakes leading to a goal", Defending, 1, true, false, false, false, true, null, false, null, true, null, null, AtMcRecording.PartlyKept),
        new("YellowCards", "Yel", "Yellow cards", Discipline, 1, true, false, false, true, true, null, false, null, true, null, null, AtMcRecording.Kept),
        new("RedCards", "Red", "Red cards", Discipline, 1, true, false, false, false, false, null, false, null, true, null, null, AtMcRecording.Kept),
        new("FoulsMade", "Fls", "Fouls conceded", Discipline, 1, true, false, false, false, false, null, false, null, true, null, null, AtMcRecording.PartlyKept),
        new("FoulsAgainst", "FlsA", "Fouls won", Discipline, 1, true, false, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("SavesHeld", "Svh", "Saves held", Goalkeeping, 1, true, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("SavesParried", "Svp", "Saves parried", Goalkeeping, 1, true, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("SavesTipped", "Svt", "Saves tipped", Goalkeeping, 1, true, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ShotsOnTargetFaced", "SoTF", "Shots on target faced", Goalkeeping, 1, true, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PenaltiesFaced", "PenF", "Penalties faced", Goalkeeping, 1, false, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("PenaltiesSaved", "PenSv", "Penalties saved", Goalkeeping, 1, false, true, true, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("GoalsConceded", "Con", "Goals conceded", Goalkeeping, 1, true, false, true, false, false, null, false, null, true, null, null, AtMcRecording.Kept),
        new("CleanSheets", "CS", "Clean sheets", Goalkeeping, 1, false, false, true, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("MinutesSinceLastConceded", "MSC", "Minutes since last conceded", Goalkeeping, 1, false, false, true, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("TeamGoals", "TmG", "Team goals while on the pitch", Goalkeeping, 1, true, false, false, false, true, null, false, null, false, null, null, AtMcRecording.Kept),
        new("TeamConceded", "TmC", "Team goals conceded while on the pitch", Goalkeeping, 1, true, false, false, false, true, null, false, null, true, null, null, AtMcRecording.Kept),
        new("DistanceKilometresX10", "Dist", "Distance covered, km", Physical, 10, true, true, false, true, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("Sprints", "Spr", "Sprints", Physical, 1, true, true, false, false, true, null, false, null, false, null, null, AtMcRecording.Dropped),
        new("ExpectedGoalsX100", "xG", "Expected goals", Expected, 100, true, true, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("NonPenaltyExpectedGoalsX100", "npxG", "Non-penalty expected goals", Expected, 100, true, true, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ExpectedAssistsX100", "xA", "Expected assists", Expected, 100, true, true, false, true, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ExpectedGoalsPreventedX100", "xGP", "Expected goals prevented: xG faced minus goals conceded, below zero when more went in than the shots were worth", Expected, 100, true, true, true, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ExpectedGoalsFacedX100", "xGF", "Expected goals faced", Expected, 100, true, true, true, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
        new("ExpectedGoalsOverperformanceX100", "xG-OP", "Expected goals overperformance: goals minus expected goals, below zero when the chances were worth more than the finishing", Expected, 100, true, true, false, false, false, null, false, null, false, null, null, AtMcRecording.Kept),
    ];

    // Derived from the stored figures.
    private static readonly SeasonStatField[] CalculatedFields =
    [
        Derive("NpxGxAPer90", "npxG+xA", "Non-penalty xG + xA per 90 — the best single output metric the stats support",
            new SeasonDerivedSpec(
                [("NonPenaltyExpectedGoalsX100", 0.01), ("ExpectedAssistsX100", 0.01)],
                [("MinutesMeasured", 1)], 900, true, false, false, true), visible: true, places: 2),
        Derive("GoalInvolvementsPer90", "G+A/90", "Goals + assists per 90",
            new SeasonDerivedSpec([("Goals", 1), ("Assists", 1)], [("MinutesAll", 1)], 900, true, false, false, true),
            places: 2),
        Derive("GoalsMinusXg", "G−xG", "Goals minus expected goals — finishing above or below the chances; one season of it is mostly luck",
            new SeasonDerivedSpec([("Goals", 1), ("ExpectedGoalsX100", -0.01)], [], 0, false, false, false, true),
            places: 2),
        Derive("ConversionRate", "Conv%", "Goals per shot attempted",
            new SeasonDerivedSpec([("Goals", 1)], [("ShotAttempts", 1)], 10, false, true, false, true),
            places: 1),
        Derive("OnTargetConversionRate", "SoTCv%", "Goals per shot on target",
            new SeasonDerivedSpec([("Goals", 1)], [("ShotsOnTarget", 1)], 5, false, true, false, false),
            places: 1),
        Derive("PassCompletionRate", "Pas%", "Passes completed per pass attempted",
            new SeasonDerivedSpec([("PassesCompleted", 1)], [("PassAttempts", 1)], 100, false, true, false, false),
            visible: true, places: 1),
        Derive("KeyPassRate", "KP%", "Key passes per pass attempted",
            new SeasonDerivedSpec([("KeyPasses", 1)], [("PassAttempts", 1)], 100, false, true, false, false),
            places: 1),
        Derive("ProgressivePassRate", "Prg%", "Progressive passes per pass attempted",
            new SeasonDerivedSpec([("ProgressivePasses", 1)], [("PassAttempts", 1)], 100, false, true, false, false),
            places: 1),
        Derive("CrossRate", "Crs%", "Crosses per pass attempted — how much of his passing is crossing",
            new SeasonDerivedSpec([("CrossAttempts", 1)], [("PassAttempts", 1)], 100, false, true, false, false),
            places: 1),
        Derive("XaPerKeyPass", "xA/KP", "Expected assists per key pass — the quality of the chances created",
            new SeasonDerivedSpec([("ExpectedAssistsX100", 0.01)], [("KeyPasses", 1)], 5, false, false, false, false),
            places: 2),
        Derive("BallLossShare", "Loss%", "Possession lost as a share of possessions involved in — lower is better",
            new SeasonDerivedSpec([("PossessionLost", 1)], [("PossessionLost", 1), ("PossessionWon", 1)], 50, false, true, true, true),
            visible: true, places: 1),
        Derive("HeaderWinRate", "HdW%", "Headers won per header contested",
            new SeasonDerivedSpec([("HeadersWon", 1)], [("HeaderAttempts", 1)], 10, false, true, false, true),
            visible: true, places: 1),
        Derive("DefensiveActionsPer90", "Def/90", "Tackles won + interceptions + clearances + blocks per 90",
            new SeasonDerivedSpec([("TacklesCompleted", 1), ("Interceptions", 1), ("Clearances", 1), ("Blocks", 1)],
                [("MinutesMeasured", 1)], 900, true, false, false, false),
            places: 2),
        Derive("FoulsPerTackle", "Fl/Tck", "Fouls conceded per tackle attempted — lower is cleaner",
            new SeasonDerivedSpec([("FoulsMade", 1)], [("TackleAttempts", 1)], 10, false, false, true, true),
            places: 2),
        Derive("CardsPerFoul", "Cd/Fl", "Cards per foul conceded, a red counting double — lower is cleaner",
            new SeasonDerivedSpec([("YellowCards", 1), ("RedCards", 2)], [("FoulsMade", 1)], 5, false, false, true, false),
            places: 2),
        Derive("SprintsPerKm", "Spr/km", "Sprints per kilometre covered — explosiveness net of how much football the detail layer saw",
            new SeasonDerivedSpec([("Sprints", 1)], [("DistanceKilometresX10", 0.1)], 20, false, false, false, true),
            places: 2),
        Derive("OnPitchGoalDiffPer90", "GD/90", "Team goals minus team goals conceded while on the pitch, per 90",
            new SeasonDerivedSpec([("TeamGoals", 1), ("TeamConceded", -1)], [("MinutesAll", 1)], 900, true, false, false, false),
            places: 2),
        Derive("WinRate", "Win%", "Games won as a share of games decided while he played",
            new SeasonDerivedSpec([("GamesWon", 1)], [("GamesWon", 1), ("GamesLost", 1)], 5, false, true, false, true),
            places: 1),
        Derive("TeamGoalShare", "TmG%", "His goals as a share of the team's while he was on the pitch",
            new SeasonDerivedSpec([("Goals", 1)], [("TeamGoals", 1)], 5, false, true, false, false),
            places: 1),
        Derive("MinutesPerAppearance", "M/App", "Minutes per appearance — how much of a game he is trusted with",
            new SeasonDerivedSpec([("MinutesAll", 1)], [("Starts", 1), ("SubAppearances", 1)], 5, false, false, false, true),
            places: 0),
        Derive("SaveShare", "Sv%", "Save share — saves held, parried or tipped per shot on target faced",
            new SeasonDerivedSpec([("SavesHeld", 1), ("SavesParried", 1), ("SavesTipped", 1)], [("ShotsOnTargetFaced", 1)], 20, false, true, false, true),
            places: 1),
    ];

    /// <summary>
    /// Every calculated field gets the Calculated group and a scale argument of 1; only the name,
    /// label, title, visibility, places and spec differ between calls. The flag after visibility is
    /// the negation of the spec's CoverageSafe. The AtMc value comes from AtMcOf, which reads
    /// Stored, so Stored has to be initialized before CalculatedFields, as its earlier declaration
    /// ensures.
    /// </summary>
    private static SeasonStatField Derive(string name, string label, string title, SeasonDerivedSpec spec, bool visible = false, int? places = null) =>
        new(name, label, title, Calculated, 1, false, false, false, visible, !spec.CoverageSafe, spec, false, places, false, null, null, AtMcOf(spec));

    // A calculated figure keeps an edit as its stored inputs do; the minutes never count.
    private static AtMcRecording AtMcOf(SeasonDerivedSpec spec)
    {
        // Minute inputs are filtered out because MinutesAll and MinutesMeasured are not names in
        // Stored, and Single would throw on them. Every other input name must match exactly one
        // stored field, or the type fails to initialize. An input that appears twice, such as
        // PossessionLost in both parts of BallLossShare, counts once after Distinct.
        var recordings = spec.Numerator.Concat(spec.Denominator)
            .Where(t => t.Item1 is not ("MinutesAll" or "MinutesMeasured"))
            .Select(t => Stored.Single(f => f.Name == t.Item1).AtMc)
            .Distinct()
            .ToArray();
        // With no input left after filtering, the figure counts as Kept; with one distinct value
        // it inherits that value; with mixed values it is PartlyKept. ConversionRate reads Goals
        // and ShotAttempts, both Kept, giving Kept. PassCompletionRate reads two Dropped inputs,
        // giving Dropped. KeyPassRate mixes PartlyKept KeyPasses with Dropped PassAttempts, giving
        // PartlyKept.
        return recordings.Length switch
        {
            0 => AtMcRecording.Kept,
            1 => recordings[0],
            _ => AtMcRecording.PartlyKept,
        };
    }

    /// <summary>
    /// The fields that get a percentile: the calculated rates, then every
    /// stored figure that supports per 90.
    /// </summary>
    public static IReadOnlyList<SeasonStatField> RankedFields { get; } =
    [
        .. CalculatedFields,
        .. Stored.Where(f => f.SupportsPer90),
    ];

    /// <summary>
    /// Built once during type initialization, after RankedFields, which BuildAll reads. Groups and
    /// ByName are built from this list in turn. ByName's ToDictionary throws on a repeated name, so
    /// stored, calculated, percentile (name plus Pctl) and preset (name plus Score) names must all
    /// be distinct across the whole catalogue.
    /// </summary>
    public static readonly IReadOnlyList<SeasonStatField> All = BuildAll();

    /// <summary>The figures a client derives from the stored ones — calculated, not collected.</summary>
    public static IReadOnlyList<SeasonStatField> CalculatedMetrics => CalculatedFields;

    // Display groups for `All` in declaration order.
    public static readonly IReadOnlyList<string> Groups = All.Select(f => f.Group).Distinct(StringComparer.Ordinal).ToList();

    // Name lookup for any caller that reads by name.
    private static readonly Dictionary<string, SeasonStatField> ByName =
        All.ToDictionary(f => f.Name, StringComparer.Ordinal);

    /// <summary>The display group of a family's role profiles.</summary>
    public static string RoleProfiles(string family) => "Role profile · " + family;

    // Column suffixes of the percentile fields.
    public const string PercentileSuffix = "Pctl";
    /// <summary>
    /// A percentile field's Name is its source name plus PercentileSuffix, and its RanksField is
    /// the bare source name. For Goals, the default column is GoalsPctl, the league column is
    /// GoalsLeaguePctl and the weighted column is GoalsWeightedPctl.
    /// </summary>
    public const string LeaguePercentileSuffix = "LeaguePctl";
    /// <summary>
    /// In PercentileColumn, any peers value other than League or Weighted reads the percentile
    /// field's own Name, so that column ends in Pctl alone.
    /// </summary>
    public const string WeightedPercentileSuffix = "WeightedPctl"; // all leagues, weighted

    /// <summary>
    /// The column a percentile is read from for the given peers.
    /// </summary>
    public static string PercentileColumn(SeasonStatField percentile, SeasonPercentilePeers peers) => peers switch
    {
        SeasonPercentilePeers.League => percentile.RanksField + LeaguePercentileSuffix,
        SeasonPercentilePeers.Weighted => percentile.RanksField + WeightedPercentileSuffix,
        _ => percentile.Name,
    };

    /// <summary>
    /// The stored and calculated fields, then one percentile per ranked field,
    /// then one summary per role profile preset.
    /// </summary>
    private static SeasonStatField[] BuildAll()
    {
        // Each ranked field yields one percentile field, with the goalkeeping flag copied and the
        // source name kept as RanksField. Goals becomes GoalsPctl, labelled Gls/90ᵖ, titled Goals
        // per 90 followed by the percentile note, in PercentilesPer90. ConversionRate becomes
        // ConversionRatePctl, labelled Conv%ᵖ, in Percentiles. The Select is lazy and is
        // enumerated twice, by the dictionary and by the final spread, so each pass builds its own
        // instances; the dictionary's copies are used only for their titles.
        var percentiles = RankedFields.Select<SeasonStatField, SeasonStatField>(f =>
            new SeasonStatField(f.Name + PercentileSuffix, f.Label + (f.Derived is null ? "/90ᵖ" : "ᵖ"),
                f.Title + (f.Derived is null ? " per 90" : "")
                + " — percentile among players of the same position family that season, in the same league or across every league as the page's Compare setting says; 900+ minutes of first-team football, higher always better",
                f.Derived is null ? PercentilesPer90 : Percentiles,
                1, false, false, f.IsGoalkeeping, false, false, null, true, 0, false, f.Name, null, AtMcRecording.Kept));
        // TermName looks up percentile terms here by full name, so a role term that names a
        // percentile must use the Pctl form. A term name that is not here throws
        // KeyNotFoundException, and the whole type then fails to initialize.
        var byName = percentiles.ToDictionary(f => f.Name, StringComparer.Ordinal);
        // One summary field per preset, named from the preset's first item plus Score and labelled
        // by its second. The title lists each term with its weight formatted as a whole percent in
        // the current culture, so 0.25 shows as 25% under English settings, then the families it
        // applies to. A MinSeasons of 3 appends ", on a line combining 3+ seasons"; a value of 1
        // or less adds nothing. The group comes from RoleProfiles, so each preset family gets its
        // own display group.
        var presets = SeasonRoleScores.Presets.Select(preset => new SeasonStatField(preset.Item1 + "Score", preset.Item2,
                Sentence(preset.Item1) + " — role profile, not a rating: how much the season looks like " + preset.Item3.Role
                + ". The weighted mean of its percentiles in "
                + string.Join(", ", preset.Item3.Terms.Select(t => $"{TermName(t, byName)} ({t.Weight:P0})"))
                + ". Shown for " + string.Join(", ", preset.Item3.Families) + " seasons only"
                + (preset.Item3.MinSeasons > 1 ? $", on a line combining {preset.Item3.MinSeasons}+ seasons" : "") + ".",
                RoleProfiles(preset.Item3.Family), 1, false, false, false, false, false, null, false, 0, false, null, preset.Item3, AtMcRecording.Kept)).ToArray();
        // This order fixes the order of Groups and of InGroup results. The stored groups come in
        // order of first appearance, then Calculated, then the two percentile groups, then one
        // role-profile group per family.
        return [.. Stored, .. CalculatedFields, .. percentiles, .. presets];
    }

    /// <summary>
    /// Turns a preset's name into the words used in tooltips. A name with no case here is returned
    /// unchanged, so a new preset shows its raw name until a case is added.
    /// </summary>
    private static string Sentence(string name) => name switch
    {
        "ShotStopper" => "Shot stopper",
        "AerialDominance" => "Aerial dominance",
        "BallPlayingCb" => "Ball-playing CB",
        "AttackingFullBack" => "Attacking full back",
        "DefensiveFullBack" => "Defensive full back",
        "BallWinner" => "Ball winner",
        "DeepPlaymaker" => "Deep playmaker",
        "BallCarrier" => "Ball carrier",
        "BoxToBox" => "Box-to-box",
        "BallSecurity" => "Ball security",
        "ChanceCreator" => "Chance creator",
        "DribblingWinger" => "Dribbling winger",
        "PressingForward" => "Pressing forward",
        "BoxThreat" => "Box threat",
        "TargetMan" => "Target man",
        _ => name,
    };

    /// <summary>
    /// A term's name for the tooltip: a role score by its sentence, a
    /// percentile by its field's title up to the first dash or colon.
    /// </summary>
    private static string TermName(RoleScoreTerm term, IReadOnlyDictionary<string, SeasonStatField> percentiles)
    {
        // A term that ends in Score refers to another role score and is not looked up in the
        // percentile dictionary. BoxThreatScore loses its suffix, becomes Box threat, and reads as
        // "box threat score".
        if (term.Field.EndsWith("Score", StringComparison.Ordinal))
            return Sentence(term.Field[..^"Score".Length]).ToLowerInvariant() + " score";
        // Every other term must be a key of the percentile lookup; a missing one throws here.
        var title = percentiles[term.Field].Title;
        // Percentile titles always contain the em dash that BuildAll adds, so the cut lands at or
        // before it. "Goals per 90 — percentile…" is cut to "Goals per 90". "Non-penalty xG + xA
        // per 90 — the best…" is cut at its own first dash.
        var cut = title.IndexOfAny(['—', ':']);
        // A mark at position 0, or no mark at all, keeps the whole title. The result is trimmed
        // and lower-cased to fit inside the tooltip sentence, so "Goals per 90" becomes "goals per
        // 90".
        return (cut > 0 ? title[..cut] : title).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The null check comes first because TryGetValue throws on a null key, so a null name returns
    /// null instead. Matching is ordinal and case-sensitive: "goals" finds nothing, while "Goals",
    /// "GoalsPctl" and a preset name plus Score all resolve.
    /// </summary>
    public static SeasonStatField? Find(string name) =>
        name is not null && ByName.TryGetValue(name, out var field) ? field : null;

    /// <summary>
    /// Returns fields in the order of All, matching the group text exactly; an unknown group yields
    /// an empty sequence rather than an error.
    /// </summary>
    public static IEnumerable<SeasonStatField> InGroup(string group) =>
        All.Where(f => string.Equals(f.Group, group, StringComparison.Ordinal));
}
