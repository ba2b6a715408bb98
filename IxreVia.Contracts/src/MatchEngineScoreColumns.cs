namespace IxreVia.Contracts;

/// <summary>
/// Names for Backroom's whole-squad in-engine score — a player's standing in the Match Engine's own terms,
/// complementing <see cref="PlayerScoreColumns"/>'s per-role summaries.
/// </summary>
/// <remarks>
/// The store carries one value per player, per scored position, plus overall figures such as
/// <see cref="Ability"/>. Population-relative measures - efficiency and market surplus - are populated by
/// <c>EngineObservation.Application.MatchEngineObservationImporter</c> rather than computed here.
/// </remarks>
public static class MatchEngineScoreColumns
{
    /// <summary>
    /// Closed ability integer — the single most useful number this surface produces per player.
    /// </summary>
    public const string Ability = "MeAbility";

    /// <summary>
    /// Position-averaged raw score, retained beside the closed projection.
    /// </summary>
    public const string AbilityRaw = "MeAbilityRaw";

    /// <summary>Display name of the best-scoring position — promoted to a column because it is read on every player row</summary>
    public const string BestPosition = "MeBestPosition";

    /// <summary>Position key of the best-scoring position, the counterpart to <see cref="BestPosition"/> for sorting and grouping</summary>
    public const string BestPositionKey = "MeBestPositionKey";

    /// <summary>
    /// Display name of the best position this player can actually <em>play</em> - the deployment
    /// recommendation, as opposed to <see cref="BestPosition"/>'s innate-aptitude figure.
    /// </summary>
    public const string BestFamiliarPosition = "MeBestFamiliarPosition";

    /// <summary>Position key of the deployment recommendation, the counterpart to <see cref="BestFamiliarPosition"/></summary>
    public const string BestFamiliarPositionKey = "MeBestFamiliarPositionKey";

    /// <summary>
    /// Whole-squad efficiency: <c>min(ability, overall CA) / max(ability, overall CA)</c> as a closed integer.
    /// Populated by <c>EngineObservation.Application.MatchEngineObservationImporter</c>.
    /// </summary>
    public const string OverallEfficiency = "MeEfficiency";

    /// <summary>
    /// Effective CA - CA actually delivered in the Match Engine's own terms, not FM's own number.
    /// </summary>
    public const string OverallEffectiveCa = "MeEffectiveCa";

    /// <summary>
    /// The gap from parity: negative where FM overrates relative to the engine, positive where it underrates.
    /// </summary>
    public const string CaEfficiencyDelta = "MeCaDelta";

    /// <summary>The negative side of <see cref="CaEfficiencyDelta"/>: CA FM sees that the engine does not realise</summary>
    public const string WastedCa = "MeWastedCa";

    /// <summary>The positive side of <see cref="CaEfficiencyDelta"/>: realised value FM's figure understates</summary>
    public const string BonusCa = "MeBonusCa";

    /// <summary>
    /// FM's asking price compared with the price supported by the engine's figures.
    /// </summary>
    public const string MarketSurplus = "MeMarketSurplus";

    /// <summary>
    /// Population rank of <see cref="MarketSurplus"/>.
    /// </summary>
    public const string MarketSurplusPercentile = "MeMarketSurplusPercentile";

    /// <summary>
    /// Where this player's ability ranks among all of the database's players who have any MatchEngine
    /// coverage.
    /// </summary>
    public const string OverallAbilityPercentile = "MeAbilityPercentile";

    /// <summary>
    /// Where this player's efficiency ranks among all of the database's players who have any MatchEngine
    /// coverage - the companion to <see cref="OverallAbilityPercentile"/> along the efficiency axis.
    /// </summary>
    public const string OverallEfficiencyPercentile = "MeEfficiencyPercentile";

    /// <summary>Property-name prefix for every player's recorded peak of one of its current-state scalars.</summary>
    /// <remarks>Used by <see cref="PeakSource"/> and the peak subsystem.</remarks>
    public const string PeakPrefix = "Peak";

    /// <summary>Every player's recorded peak <see cref="OverallEffectiveCa"/>.</summary>
    public const string PeakOverallEffectiveCa = "PeakMeEffectiveCa";

    /// <summary>
    /// This must stay equal to Peak(BestFamiliarPositionKey), so that PeakSource strips "Peak" back
    /// to "MeBestFamiliarPositionKey". PeakProperties lookups ignore case, and PeakSource returns
    /// the input's own casing.
    /// </summary>
    public const string PeakBestFamiliarPositionKey = "PeakMeBestFamiliarPositionKey";

    /// <summary>
    /// Raw score for one scored position, before calibration.
    /// </summary>
    public static string Raw(string key) => $"MeRaw{key}";

    /// <summary>
    /// Calibrated score for one scored position - <see cref="Raw"/> after calibration.
    /// </summary>
    public static string Adjusted(string key) => $"MeAdj{key}";

    /// <summary>
    /// Positional familiarity for one scored position - how well the player can <em>play</em> the
    /// position, distinct from the predictive <see cref="Raw"/>/<c>Adjusted</c> aptitude.
    /// </summary>
    public static string Familiarity(string key) => $"MeFam{key}";

    /// <summary>
    /// Per-player in-engine efficiency for one scored position: min(ability, CA) / max(ability, CA), as a
    /// closed integer. Populated by <c>EngineObservation.Application.MatchEngineObservationImporter</c>, not here.
    /// </summary>
    public static string Efficiency(string key) => $"MeEff{key}";

    /// <summary>
    /// Effective CA for one scored position, the per-position counterpart to <see cref="OverallEffectiveCa"/>.
    /// </summary>
    public static string EffectiveCa(string key) => $"MeEffCa{key}";

    /// <summary>
    /// Effective CA for one scored position at the player's <em>current</em> ability.
    /// </summary>
    public static string EffectiveCaNow(string key) => $"MeEffCaNow{key}";

    /// <summary>Position-specific <see cref="CaEfficiencyDelta"/>.</summary>
    public static string CaDelta(string key) => CaEfficiencyDelta + key;

    /// <summary>Position-specific counterpart of <see cref="MarketSurplus"/>.</summary>
    public static string MarketSurplusAt(string key) => $"MeMktSur{key}";

    /// <summary>Position-specific rank of <see cref="MarketSurplusAt"/>.</summary>
    public static string MarketSurplusPercentileAt(string key) => $"MeMktPct{key}";

    /// <summary>Where this position's ability ranks among all players with engine coverage.</summary>
    public static string AbilityPercentile(string key) => $"MePct{key}";

    /// <summary>Where this position's efficiency ranks among all players with engine coverage.</summary>
    public static string EfficiencyPercentile(string key) => $"MeEffPct{key}";

    /// <summary>One player's all-time peak of any current-state scalar's column.</summary>
    public static string Peak(string column) => PeakPrefix + column;

    /// <summary>
    /// For key "ST" this gives "PeakMeEffCaNowST", and PeakSource maps it back to "MeEffCaNowST".
    /// </summary>
    public static string PeakEffectiveCaNow(string key) => Peak(EffectiveCaNow(key));

    /// <summary>
    /// For key "ST" this gives "PeakMeEffCaST". Both per-position peaks share the "PeakMeEffCa"
    /// prefix, so only the full name tells them apart.
    /// </summary>
    public static string PeakEffectiveCa(string key) => Peak(EffectiveCa(key));

    /// <summary>
    /// The current-state source column a <c>Peak…</c> property shadows, or <c>null</c> when
    /// <paramref name="property"/> is not a peak.
    /// </summary>
    public static string? PeakSource(string property) =>
        PeakProperties.Contains(property) ? property[PeakPrefix.Length..] : null;

    /// <summary>Columns holding market-surplus or market-surplus percentile values.</summary>
    public static IReadOnlySet<string> ValueRankColumns { get; } = new HashSet<string>(
    [
        ..ScoredPositions.All.SelectMany(p => new[] { MarketSurplusAt(p.Key), MarketSurplusPercentileAt(p.Key) }),
        MarketSurplus, MarketSurplusPercentile,
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>Every per-player score column - raw, adjusted and familiarity per scored position, then
    /// ability, raw ability and the best and best-familiar positions</summary>
    public static IReadOnlyList<(string Name, string SqliteType)> PerPlayer { get; } = BuildPerPlayer();

    /// <summary>
    /// Every population-derived column - efficiency, effective CA, CA delta, market surplus and percentiles,
    /// per scored position and overall.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> PopulationDerived { get; } = BuildPopulationDerived();

    /// <summary>
    /// Every column this surface declares, for <c>DataModelSchema.GetStaticPlayerColumns</c>, in declaration
    /// sequence - per-player columns first, then population-derived ones.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> All { get; } =
        PerPlayer.Concat(PopulationDerived).ToArray();

    /// <summary>
    /// The indexed per-player columns.
    /// </summary>
    public static IReadOnlyList<string> IndexedPerPlayer { get; } = BuildIndexedPerPlayer();

    /// <summary>
    /// Only the four overall figures are indexed. Per-position population columns, WastedCa,
    /// BonusCa and all percentiles are not. Indexed is built from this and IndexedPerPlayer, and
    /// static initialisers run in text order, so both must stay declared above Indexed or it would
    /// read null.
    /// </summary>
    public static IReadOnlyList<string> IndexedPopulationDerived { get; } = new[]
    {
        OverallEfficiency, OverallEffectiveCa, CaEfficiencyDelta, MarketSurplus,
    };

    /// <summary>
    /// Every indexed column: <see cref="IndexedPerPlayer"/> followed by <see cref="IndexedPopulationDerived"/>.
    /// </summary>
    public static IReadOnlyList<string> Indexed { get; } = IndexedPerPlayer
        .Concat(IndexedPopulationDerived)
        .ToArray();

    /// <summary>
    /// This gives three columns per scored position, then six overall, so N positions give 3N+6
    /// columns. All reads PerPlayer and PopulationDerived during static initialisation, so those
    /// properties must stay declared above All. All keeps per-player columns first.
    /// </summary>
    private static List<(string Name, string SqliteType)> BuildPerPlayer()
    {
        var columns = new List<(string Name, string SqliteType)>();
        foreach (var p in ScoredPositions.All)
        {
            // The per-position order is Raw, Adjusted, Familiarity, and All keeps this order. For
            // example, key "ST" gives MeRawST, MeAdjST and MeFamST.
            columns.Add((Raw(p.Key), "INTEGER"));
            columns.Add((Adjusted(p.Key), "INTEGER"));
            columns.Add((Familiarity(p.Key), "INTEGER"));
        }

        columns.Add((Ability, "INTEGER"));
        columns.Add((AbilityRaw, "INTEGER"));
        columns.Add((BestPosition, "TEXT"));
        columns.Add((BestPositionKey, "TEXT"));
        columns.Add((BestFamiliarPosition, "TEXT"));
        columns.Add((BestFamiliarPositionKey, "TEXT"));
        return columns;
    }

    /// <summary>
    /// This gives eight columns per scored position plus nine overall, so 8N+9. Percentiles are
    /// REAL; every other column here is INTEGER.
    /// </summary>
    private static List<(string Name, string SqliteType)> BuildPopulationDerived()
    {
        var columns = new List<(string Name, string SqliteType)>();
        foreach (var p in ScoredPositions.All)
        {
            columns.Add((Efficiency(p.Key), "INTEGER"));
            columns.Add((EffectiveCa(p.Key), "INTEGER"));
            columns.Add((EffectiveCaNow(p.Key), "INTEGER"));
            // CaDelta appends the key to "MeCaDelta", giving e.g. MeCaDeltaST, unlike the
            // abbreviated prefixes beside it.
            columns.Add((CaDelta(p.Key), "INTEGER"));
            columns.Add((MarketSurplusAt(p.Key), "INTEGER"));
            columns.Add((AbilityPercentile(p.Key), "REAL"));
            columns.Add((EfficiencyPercentile(p.Key), "REAL"));
            columns.Add((MarketSurplusPercentileAt(p.Key), "REAL"));
        }

        columns.Add((OverallEfficiency, "INTEGER"));
        columns.Add((OverallEffectiveCa, "INTEGER"));
        columns.Add((CaEfficiencyDelta, "INTEGER"));
        columns.Add((WastedCa, "INTEGER"));
        columns.Add((BonusCa, "INTEGER"));
        columns.Add((MarketSurplus, "INTEGER"));
        columns.Add((MarketSurplusPercentile, "REAL"));
        columns.Add((OverallAbilityPercentile, "REAL"));
        columns.Add((OverallEfficiencyPercentile, "REAL"));
        return columns;
    }

    /// <summary>
    /// Familiarity is declared but not indexed. Only Raw and Adjusted are indexed per position,
    /// plus four overall columns, giving 2N+4.
    /// </summary>
    private static List<string> BuildIndexedPerPlayer()
    {
        var columns = new List<string>();
        foreach (var p in ScoredPositions.All)
        {
            columns.Add(Raw(p.Key));
            columns.Add(Adjusted(p.Key));
        }

        columns.Add(Ability);
        columns.Add(AbilityRaw);
        columns.Add(BestPositionKey);
        columns.Add(BestFamiliarPositionKey);
        return columns;
    }

    /// <summary>Every <c>Peak…</c> property - two per scored position (peak current-ability and peak
    /// effective CA), plus the overall effective CA and best familiar position peaks.</summary>
    public static IReadOnlySet<string> PeakProperties { get; } = new HashSet<string>(
    [
        ..ScoredPositions.All.SelectMany(p => new[] { PeakEffectiveCaNow(p.Key), PeakEffectiveCa(p.Key) }),
        PeakOverallEffectiveCa, PeakBestFamiliarPositionKey,
    ], StringComparer.OrdinalIgnoreCase);
}
