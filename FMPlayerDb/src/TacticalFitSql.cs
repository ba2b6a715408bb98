/*
 * Builds a DuckDB SQL subquery that rates every row of the players table for one position and an
 * in/out-of-possession role pair, yielding low and high Tactical Fit scores plus their ability,
 * understanding, buy-in and next-match parts. The static constructor loads embedded CSVs once into
 * lookup tables of role attribute lists, role costs, shape codes, position bits and team
 * instructions, which later calls only read. Build checks the position and both roles through
 * Groups and FmRole, and turns the tactic's instruction bits into style settings and a complexity
 * figure. It then nests SQL fragments from Rating, Effective, Absorption and ShapeKeys inside four
 * layers of derived tables, each computing columns the next reads. Role ratings, match exposure
 * and training come from optional tables; when one is absent, an empty subquery with the same
 * columns replaces it so the LEFT JOINs still bind.
 */
using System.Globalization;
using System.IO;
using System.Text;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>Generates the Tactical Fit DuckDB query against the companion's source tables.</summary>
public static class TacticalFitSql
{
    /// <summary>
    /// Style setting an area takes when none of its choosing instructions is present.
    /// </summary>
    public const int NeutralSetting = 10;

    /// <summary>
    /// Team instruction bit number to its name and complexity cost, from the costs CSV rows marked
    /// team.
    /// </summary>
    private static readonly Dictionary<int, (string Name, int Cost)> TeamInstructions;
    /// <summary>
    /// Role name to its attribute lists, cost and shape code, one table per phase; FmRole and Build
    /// read these.
    /// </summary>
    private static readonly Dictionary<string, Role> InPossession;
    private static readonly Dictionary<string, Role> OutOfPossession;
    /// <summary>
    /// Position name to the bit pattern ShapeKeys ORs into each shape key.
    /// </summary>
    private static readonly Dictionary<string, int> PositionBits;
    /// <summary>
    /// App role ids whose FM27 names differ; ids not listed pass through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> AppRoleNames;
    /// <summary>
    /// Minimum effective rating for some in-possession roles, below which Effective halves the
    /// rating; unlisted roles get 0, which leaves the check out.
    /// </summary>
    private static readonly Dictionary<string, int> AbilityFloors;
    /// <summary>
    /// Position key to the players familiarity columns and the position names used for shape keys.
    /// </summary>
    private static readonly Dictionary<string, (string[] Familiarity, string[] Positions)> Groups;

    public static IReadOnlyList<string> Columns => TacticalFitColumns.Names;

    static TacticalFitSql()
    {
        AppRoleNames = new(StringComparer.Ordinal)
        {
            ["SweeperGoalkeeper"] = "SweeperKeeper",
            ["LineHoldingGoalkeeper"] = "LineKeeper",
            ["WideCoveringDefensiveMidfielder"] = "WideCoverDefensiveMidfielder",
            ["WideCoveringCentralMidfielder"] = "WideCoverCentralMidfielder",
        };
        AbilityFloors = new(StringComparer.Ordinal)
        {
            ["CompleteForward"] = 120,
            ["FreeRole"] = 100,
            ["WideForward"] = 100,
            ["BoxToBoxPlaymaker"] = 100,
            ["AdvancedCentreBack"] = 80,
            ["Enganche"] = 80,
            ["Regista"] = 80,
            ["FalseNine"] = 80,
            ["PlaymakingWinger"] = 80,
            ["AdvancedWingBack"] = 60,
            ["HalfBack"] = 60,
        };
        Groups = new(StringComparer.Ordinal)
        {
            ["GK"] = (["PosGoalkeeper"], ["Goalkeeper"]),
            ["CB"] = (["PosDefenderCentre"], ["DefenderCentre", "DefenderCentre.LeftSided", "DefenderCentre.RightSided"]),
            ["FB"] = (["PosDefenderLeft", "PosDefenderRight"], ["DefenderLeft", "DefenderRight"]),
            ["WB"] = (["PosWingBackLeft", "PosWingBackRight"], ["WingBackLeft", "WingBackRight"]),
            ["DM"] = (["PosDefensiveMidfielder"], ["DefensiveMidfielderCentre", "DefensiveMidfielderCentre.LeftSided", "DefensiveMidfielderCentre.RightSided"]),
            ["CM"] = (["PosMidfielderCentre"], ["MidfielderCentre", "MidfielderCentre.LeftSided", "MidfielderCentre.RightSided"]),
            ["AM"] = (["PosAttackingMidfielderCentre"], ["AttackingMidfielderCentre", "AttackingMidfielderCentre.LeftSided", "AttackingMidfielderCentre.RightSided"]),
            ["W"] = (["PosMidfielderLeft", "PosMidfielderRight", "PosAttackingMidfielderLeft", "PosAttackingMidfielderRight"],
                ["MidfielderLeft", "MidfielderRight", "AttackingMidfielderLeft", "AttackingMidfielderRight"]),
            ["ST"] = (["PosStriker"], ["AttackerCentre", "AttackerCentre.LeftSided", "AttackerCentre.RightSided", "AttackerLeft", "AttackerRight"]),
        };

        // Role costs keyed by phase and role name, where role_IP marks in possession and any other
        // role_ value counts as out of possession; ToDictionary throws on a repeated key, so each
        // phase and role may appear once.
        var costs = ReadCsv("fm27_complexity_costs.csv")
            .Where(r => r[0].StartsWith("role_", StringComparison.Ordinal))
            .ToDictionary(r => (r[0] == "role_IP", r[1]), r => int.Parse(r[2], CultureInfo.InvariantCulture));
        var shapeCodes = ReadCsv("fm27_shape_codes.csv").ToList();
        // Shape bits parsed from hex and keyed by phase, where IP means in possession; every
        // non-position row becomes a key.
        var shapeBits = shapeCodes
            .Where(r => r[0] != "position")
            .ToDictionary(r => (r[0] == "IP", r[1]), r => Convert.ToInt32(r[2], 16));
        // The fourth column holds the instruction's bit number and the third its cost; this reads
        // the costs file a second time.
        TeamInstructions = ReadCsv("fm27_complexity_costs.csv")
            .Where(r => r[0] == "team")
            .ToDictionary(
                r => int.Parse(r[3], CultureInfo.InvariantCulture),
                r => (r[1], int.Parse(r[2], CultureInfo.InvariantCulture)));
        PositionBits = shapeCodes
            .Where(r => r[0] == "position")
            .ToDictionary(r => r[1], r => Convert.ToInt32(r[2], 16), StringComparer.Ordinal);

        // Groups attribute rows by phase and role, then by list name (key, preferable, inverse) to
        // space-separated column names; a later row for the same list replaces the earlier one.
        var attributes = new Dictionary<(bool, string), Dictionary<string, string[]>>();
        foreach (var row in ReadCsv("fm27_role_attributes.csv"))
        {
            var id = (row[0] == "IP", row[1]);
            if (!attributes.TryGetValue(id, out var lists))
                attributes[id] = lists = new Dictionary<string, string[]>(StringComparer.Ordinal);
            lists[row[2]] = row[3].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        // A missing list becomes an empty array, a missing cost 0 and a missing shape code -1,
        // which ShapeKeys treats as no shape.
        Role ToRole((bool, string) id, Dictionary<string, string[]> lists) => new(
            lists.GetValueOrDefault("key") ?? [],
            lists.GetValueOrDefault("preferable") ?? [],
            lists.GetValueOrDefault("inverse") ?? [],
            costs.GetValueOrDefault(id),
            shapeBits.GetValueOrDefault(id, -1));

        // Only roles with at least one attribute row exist in either phase, so FmRole rejects a
        // role that has a cost or shape code but no attributes.
        InPossession = attributes.Where(s => s.Key.Item1)
            .ToDictionary(s => s.Key.Item2, s => ToRole(s.Key, s.Value), StringComparer.Ordinal);
        OutOfPossession = attributes.Where(s => !s.Key.Item1)
            .ToDictionary(s => s.Key.Item2, s => ToRole(s.Key, s.Value), StringComparer.Ordinal);
    }

    /// <summary>
    /// Only the nine group keys are supported; Build throws for any other.
    /// </summary>
    public static bool Supports(string positionKey) => Groups.ContainsKey(positionKey);

    /// <summary>Maps an app role id to its FM27 role name, or null when the phase has no such role.</summary>
    public static string? FmRole(string appRoleId, bool inPossession)
    {
        // The rename table is consulted first, so LineHoldingGoalkeeper becomes LineKeeper before
        // the phase check.
        var role = AppRoleNames.GetValueOrDefault(appRoleId, appRoleId);
        // A null here becomes an ArgumentException in Build.
        return (inPossession ? InPossession : OutOfPossession).ContainsKey(role) ? role : null;
    }

    /// <param name="spec">The position and the in- and out-of-possession roles to rate against.</param>
    /// <param name="hasRoleRatings">True when the companion revision carries role ratings.</param>
    /// <param name="hasMatchExposure">True when the companion revision carries match exposure history.</param>
    /// <param name="tactic">The team's tactic, whose instructions count into complexity and style.</param>
    /// <param name="hasTrainingRecords">True when the revision records weekly training per player.</param>
    public static string Build(
        TacticalFitSpec spec,
        bool hasRoleRatings = true,
        bool hasMatchExposure = true,
        Tactic? tactic = null,
        bool hasTrainingRecords = false)
    {
        // Each check throws before any SQL is built, so the dictionary indexers below cannot miss.
        if (!Groups.TryGetValue(spec.PositionKey, out var group))
            throw new ArgumentException($"No Tactical Fit for position '{spec.PositionKey}'.", nameof(spec));
        var ipName = FmRole(spec.InPossessionRoleId, true)
            ?? throw new ArgumentException($"FM27 has no in-possession role '{spec.InPossessionRoleId}'.", nameof(spec));
        var oopName = FmRole(spec.OutOfPossessionRoleId, false)
            ?? throw new ArgumentException($"FM27 has no out-of-possession role '{spec.OutOfPossessionRoleId}'.", nameof(spec));
        var ip = InPossession[ipName];
        var oop = OutOfPossession[oopName];
        // Without a tactic there are no instruction names, so every style area sits at 10 and
        // TeamComplexityPoints gives 0.
        IReadOnlyList<string> team = tactic is { } t ? TeamInstructionNames(t) : [];
        var style = StyleSettings(team);

        // Instruction points plus one, clamped to 0..49 and scaled to 0..100; with no
        // instructions, 100/49 rounds to 2.
        var teamComplexity = Round(100.0 * Math.Clamp(1 + TeamComplexityPoints(tactic), 0, 49) / 49.0);
        // The complexity prior from the two role definitions' costs, over the nine-point spread.
        var roleComplexity = Round(100.0 * Math.Clamp(2 + ip.Cost + oop.Cost, 0, 9) / 9.0);
        // Fit complexity: both sides' roles and the team instructions.
        var complexity = Round(0.3 * roleComplexity + 0.6 * teamComplexity);
        // Example: roles costing 1 and 2 give 5/9 → 56, so complexity rounds 0.3·56 + 0.6·2 = 18
        // and ease is 82.
        var ease = 100 - complexity;

        // A group with several position columns takes the player's best, e.g.
        // GREATEST(p.PosDefenderLeft, p.PosDefenderRight) for FB.
        var familiarity = group.Familiarity.Length == 1
            ? "p." + group.Familiarity[0]
            : "GREATEST(" + string.Join(", ", group.Familiarity.Select(c => "p." + c)) + ")";

        // Per-area exposure, less a penalty per step away from the tactic's setting, clamped to 1000..10000.
        var fit = new StringBuilder();
        // Each row is docked 1000 per setting step from the tactic's; e.g. Value 8000 at Setting
        // 14 against a style of 17 scores 5000, and a player with no rows in an area falls to the
        // 1000 floor.
        for (var a = 0; a < 6; a++)
            fit.Append(CultureInfo.InvariantCulture,
                $"LEAST(10000, GREATEST(1000, COALESCE(MAX(CASE WHEN Area = {a} THEN Value - 1000 * ABS(Setting - {style[a]}) END), 0))) AS e{a}, ");

        // Area 6 holds shape exposure; a row counts only when its Setting equals one of the role's
        // shape keys for this group, the highest Value wins, and no match gives 0 without the 1000
        // floor.
        var shapeIp = ShapeKeys(ip, group.Positions, false);
        var shapeOop = ShapeKeys(oop, group.Positions, true);
        fit.Append(CultureInfo.InvariantCulture,
            $"COALESCE(MAX(CASE WHEN Area = 6 AND Setting IN ({shapeIp}) THEN Value END), 0) AS eip, ");
        fit.Append(CultureInfo.InvariantCulture,
            $"COALESCE(MAX(CASE WHEN Area = 6 AND Setting IN ({shapeOop}) THEN Value END), 0) AS eoop");
        // Pairs each exposure column with the training column for the same area or phase shape.
        var fitWeights = new[]
        {
            ("e3", "t3"), ("e4", "t4"), ("e5", "t5"), ("eip", "tip"),
            ("e0", "t0"), ("e1", "t1"), ("e2", "t2"), ("eoop", "toop"),
        };

        // Each pair scores 0..100: exposure over 100, rounded and weighted 0.3, plus a quarter
        // each of ta and ease, plus 0.6 of training. Example: e=5000, ta 50, ease 82 and no
        // training give round(15 + 12.5 + 20.5) = 48. The outer query averages the eight terms by
        // multiplying by 0.125 and rounding half up.
        var understanding = string.Join(" + ", fitWeights.Select(a =>
            $"LEAST(100, GREATEST(0, ROUND(0.3 * ROUND(COALESCE({a.Item1}, 0) / 100.0) + 0.25 * ta + 0.25 * {ease}) " +
            $"+ ROUND(0.6 * COALESCE({a.Item2}, 0))))"));

        // Only the in-possession rating gets a floor; the out-of-possession one passes 0.
        var floor = AbilityFloors.GetValueOrDefault(ipName);
        // Without ratings, an empty typed subquery stands in, so max_ip and max_oop fall back to 0
        // and Effective keeps the raw rating.
        var roleRatings = hasRoleRatings
            ? "save_role_ratings"
            : "(SELECT NULL::BIGINT AS UniqueId, NULL::INTEGER AS BestInPossession, NULL::INTEGER AS BestOutOfPossession WHERE false)";
        // Collapses exposure rows to one row per player with the eight columns built above.
        var exposure = hasMatchExposure
            ? $"(SELECT UniqueId, {fit} FROM save_match_exposure GROUP BY UniqueId)"
            : "(SELECT NULL::BIGINT AS UniqueId, 0 AS e0, 0 AS e1, 0 AS e2, 0 AS e3, 0 AS e4, 0 AS e5, 0 AS eip, 0 AS eoop WHERE false)";
        // TacticalTraining.Sql gets the style settings and shape key lists; its subquery must
        // carry UniqueId and t0 through toop because the outer query selects them.
        var training = hasTrainingRecords
            ? TacticalTraining.Sql(style, shapeIp, shapeOop)
            : "(SELECT NULL::BIGINT AS UniqueId, 0 AS t0, 0 AS t1, 0 AS t2, 0 AS t3, 0 AS t4, 0 AS t5, 0 AS tip, 0 AS toop WHERE false)";

        // From the innermost table out: d gathers per-player inputs, c caps each effective rating
        // at ca, b forms capability and suitability, a forms the component scores, and the top
        // weights them 0.2/0.15/0.5/0.15 into two fits differing only in buy-in; all outputs are
        // NULL unless ok. ta is the median of five attributes mapped 1..20 onto 0..100;
        // support_low reduces to (Loyalty + Professionalism + 55)/2, support_high to (… + 155)/2.
        // Example: capability 60, suitability 80 give ability 240 × 1.6 × 100/800 = 48;
        // support_high 92 gives buy-in round(10 + 64.4 + 5) = 79.
        return $"""
            (SELECT UniqueId,
                CASE WHEN ok THEN ROUND(0.2 * buyin_low + 0.15 * ability + 0.5 * understanding + 0.15 * nmi)::INTEGER END AS TacticalFitLow,
                CASE WHEN ok THEN ROUND(0.2 * buyin_high + 0.15 * ability + 0.5 * understanding + 0.15 * nmi)::INTEGER END AS TacticalFitHigh,
                CASE WHEN ok THEN ability END AS TacticalFitAbility,
                CASE WHEN ok THEN understanding END AS TacticalFitUnderstanding,
                CASE WHEN ok THEN buyin_high END AS TacticalFitBuyIn,
                CASE WHEN ok THEN nmi END AS TacticalFitNextMatch
            FROM (SELECT *,
                LEAST(100, GREATEST(0, ROUND(LEAST(400, GREATEST(0, ROUND(capability * 4.0))) * LEAST(2.0, GREATEST(0.0, suitability * 2 / 100.0)) * 100 / 800.0)))::INTEGER AS ability,
                TRUNC(({understanding}) * 0.125 + 0.5)::INTEGER AS understanding,
                ROUND(0.2 * 50 + 0.7 * support_low + 0.1 * 50)::INTEGER AS buyin_low,
                ROUND(0.2 * 50 + 0.7 * support_high + 0.1 * 50)::INTEGER AS buyin_high,
                ROUND(absorption / 100.0 * (0.25 * 50 + 0.75 * 50))::INTEGER AS nmi
            FROM (SELECT *,
                LEAST(100, GREATEST(0, ROUND((r_ip + r_oop) * 100 / 400.0))) AS capability,
                CASE WHEN ca > 0 THEN LEAST(100, GREATEST(0, ROUND((r_oop * 1.0 / ca + r_ip * 1.0 / ca) * 50))) ELSE 0 END AS suitability
            FROM (SELECT *,
                LEAST(ca, {Effective("rho_ip", "max_ip", floor)}) AS r_ip,
                LEAST(ca, {Effective("rho_oop", "max_oop", 0)}) AS r_oop
            FROM (SELECT p.UniqueId,
                p.CurrentAbility > 0 AND p.Decisions > 0 AND p.Anticipation > 0 AS ok,
                p.CurrentAbility AS ca,
                {familiarity} AS fam,
                {Rating(ip, familiarity)} AS rho_ip,
                {Rating(oop, familiarity)} AS rho_oop,
                COALESCE(r.BestInPossession, 0) AS max_ip,
                COALESCE(r.BestOutOfPossession, 0) AS max_oop,
                LEAST(100, GREATEST(0, ROUND((list_sort([p.Anticipation, p.Composure, p.Concentration, p.Decisions, p.Versatility])[3] - 1) * 100 / 19.0))) AS ta,
                LEAST(100, GREATEST(0, ROUND((p.Loyalty - 10 + 25 + p.Professionalism - 60 + 100) * 100 / 200.0))) AS support_low,
                LEAST(100, GREATEST(0, ROUND((p.Loyalty - 10 + 25 + p.Professionalism + 40 + 100) * 100 / 200.0))) AS support_high,
                {Absorption()} AS absorption,
                x.e0, x.e1, x.e2, x.e3, x.e4, x.e5, x.eip, x.eoop,
                tr.t0, tr.t1, tr.t2, tr.t3, tr.t4, tr.t5, tr.tip, tr.toop
            FROM players p
            LEFT JOIN {roleRatings} r ON r.UniqueId = p.UniqueId
            LEFT JOIN {exposure} x ON x.UniqueId = p.UniqueId
            LEFT JOIN {training} tr ON tr.UniqueId = p.UniqueId
            ) a) b) c) d)
            """;
    }

    /// <summary>Team instruction names set in a tactic's 128 instruction bits, from low bit zero up.</summary>
    public static IReadOnlyList<string> TeamInstructionNames(Tactic tactic)
    {
        var names = new List<string>();
        // Bits 0..63 come from TeamInstructionsLow and 64..127 from TeamInstructionsHigh; set bits
        // missing from the instruction table are skipped, and names come out in ascending bit
        // order.
        for (var bit = 0; bit < 128; bit++)
        {
            var set = bit < 64
                ? (tactic.TeamInstructionsLow >> bit & 1) != 0
                : (tactic.TeamInstructionsHigh >> (bit - 64) & 1) != 0;
            if (set && TeamInstructions.TryGetValue(bit, out var instruction))
                names.Add(instruction.Name);
        }
        return names;
    }

    /// <summary>The tactic's active team instructions as complexity points.</summary>
    private static int TeamComplexityPoints(Tactic? tactic)
    {
        // Walks the same 128 bits as TeamInstructionNames but sums costs; a null tactic scores 0.
        if (tactic is not { } t) return 0;
        var points = 0;
        for (var bit = 0; bit < 128; bit++)
        {
            var set = bit < 64
                ? (t.TeamInstructionsLow >> bit & 1) != 0
                : (t.TeamInstructionsHigh >> (bit - 64) & 1) != 0;
            if (set && TeamInstructions.TryGetValue(bit, out var instruction))
                points += instruction.Cost;
        }
        return points;
    }

    /// <summary>The six style areas' settings from the team instructions, each clamped to 1..20.</summary>
    public static int[] StyleSettings(IReadOnlyCollection<string> teamInstructions)
    {
        bool Has(string name) => teamInstructions.Contains(name);
        // Setting takes the first listed option that is present, so when contradictory
        // instructions are both set the earlier wins, and with none it yields NeutralSetting;
        // Offset adds every present option.
        int Setting(params (string Name, int Setting)[] options)
            => options.Where(o => Has(o.Name)).Select(o => o.Setting).DefaultIfEmpty(NeutralSetting).First();
        int Offset(params (string Name, int Offset)[] options)
            => options.Where(o => Has(o.Name)).Sum(o => o.Offset);

        // Example: LineOfEngagementHigh with DefensiveLineMuchHigher gives the first area 17 + 3 =
        // 20; DefenceTransitionRegroup alone gives the second area 10 - 3 = 7.
        var settings = new[]
        {
            Setting(("LineOfEngagementHigh", 17), ("LineOfEngagementLow", 3)) +
                Offset(("DefensiveLineMuchHigher", 3), ("DefensiveLineHigherDefensiveLine", 2),
                    ("DefensiveLineDeeper", -2), ("DefensiveLineMuchDeeper", -3)),
            Setting(("PressingIntensityMuchHigher", 17), ("PressingIntensityHigher", 14),
                    ("PressingIntensityLower", 6), ("PressingIntensityMuchLower", 3)) +
                Offset(("DefenceTransitionCounterpress", 3), ("DefenceTransitionRegroup", -3)),
            Setting(("PressingTrapIn", 20), ("PressingTrapOut", 1)),
            Setting(("PassingStyleMuchMoreDirect", 17), ("PassingStyleMoreDirect", 14),
                    ("PassingStyleShorter", 6), ("PassingStyleMuchShorter", 3)) +
                Offset(("MuchHigherTempo", 3), ("HigherTempo", 2), ("LowerTempo", -2), ("MuchLowerTempo", -3)),
            Setting(("PlayThroughPress", 17), ("BypassPress", 3)) +
                Offset(("GoalKicksShort", 3), ("GoalKicksLong", -3)),
            Setting(("HitEarlyCrosses", 13), ("WorkBallIntoBox", 7)) +
                Offset(("ShotsFromDistanceShootOnSight", 2), ("ShotsFromDistanceStayPatient", -2),
                    ("PassingReceptionIntoSpace", 2), ("PassingReceptionIntoFeet", -2),
                    ("AttackTransitionCounter", 3), ("AttackTransitionHoldShape", -3)),
        };
        // Clamps after offsets are added, so WorkBallIntoBox with IntoFeet, StayPatient and
        // HoldShape gives 7 - 2 - 2 - 3 = 0, which becomes 1.
        return [.. settings.Select(v => Math.Clamp(v, 1, 20))];
    }

    /// <summary>A role's weighted attribute rating, discounted by the player's familiarity.</summary>
    private static string Rating(Role role, string familiarity)
    {
        // A role without key attributes rates 0, which Effective then replaces with current
        // ability.
        if (role.Key.Length == 0) return "0";
        // Attributes are scaled by 5 and weighted key 16, preferable 4, inverse 3, with the
        // divisor counting only the lists present; an inverse attribute scores 100 minus five
        // times its value, at least 1.
        var value = new StringBuilder("16 * " + Mean(role.Key, a => "p." + a + " * 5")); // key, 16
        var divisor = 16;
        if (role.Preferable.Length > 0)
        {
            value.Append(CultureInfo.InvariantCulture, $" + 4 * {Mean(role.Preferable, a => "p." + a + " * 5")}"); // preferable, 4
            divisor += 4;
        }
        if (role.Inverse.Length > 0)
        {
            value.Append(CultureInfo.InvariantCulture, $" + 3 * {Mean(role.Inverse, a => "GREATEST(1, 100 - p." + a + " * 5)")}"); // inverse, 3
            divisor += 3;
        }
        // Doubling puts the mean on a 0..200 scale; e.g. key mean 15 and preferable mean 10 give
        // 16·75 + 4·50 = 1400, times 2 over 20 = 140.
        var mean = $"TRUNC(2 * ({value}) / {divisor})::INTEGER";
        // Percent discount: 4 per point below 20 for familiarity up to 11, 2.5 per point truncated
        // for 12..14, 1 per point above; familiarity 12 takes 20%, so 140 becomes 140 - 28 = 112.
        var discount = $"(CASE WHEN {familiarity} <= 11 THEN (20 - {familiarity}) * 4 " +
            $"WHEN {familiarity} <= 14 THEN TRUNC((20 - {familiarity}) * 2.5)::INTEGER ELSE 20 - {familiarity} END)";
        return $"GREATEST(1, {mean} - ({mean} * {discount}) // 100)";
    }

    /// <summary>The rating corrected against the player's best known rating, scaled to current ability.</summary>
    private static string Effective(string rho, string best, int floor)
    {
        // At familiarity 14 or lower, a rating below the best known one is pulled toward it, more
        // strongly the closer it already is; e.g. rho 100, best 150: 8 × 0.333 truncates to 2, so
        // the gap of 50 is divided by 4 and rho becomes 112.
        var pulled = $"(CASE WHEN fam <= 14 AND {rho} < {best} " +
            $"THEN {rho} + ({best} - {rho}) // (TRUNC(8 * GREATEST(0.0, 1.0 - {rho} * 1.0 / {best}))::INTEGER + 2) " +
            $"ELSE {rho} END)";
        // Scales current ability by the ratio to the best rating, capped at 1; ca 140 with 112/150
        // gives 104, and matching the best exactly gives ca.
        var corrected = $"(CASE WHEN {pulled} = {best} THEN ca ELSE TRUNC(ca * LEAST(1.0, {pulled} * 1.0 / {best}))::INTEGER END)";
        // A rating below the floor is halved; with a floor of 0 the check is left out of the SQL.
        var floored = floor == 0 ? corrected
            : $"(CASE WHEN {corrected} < {floor} THEN {corrected} // 2 ELSE {corrected} END)";
        // No own rating falls back to current ability; no best rating keeps the raw 0..200 rating,
        // which Build then caps at ca.
        return $"(CASE WHEN {rho} <= 0 THEN ca WHEN {best} <= 0 THEN {rho} ELSE {floored} END)";
    }

    /// <summary>How much of the tactic the player takes in, from adaptability and professionalism.</summary>
    private static string Absorption()
    {
        // Averages adaptability and professionalism and maps bands to 65..100; e.g. 12 and 14
        // average 13, landing in the under-15 band at 85, while a mean above 20 yields 0.
        const string mean = "ROUND((p.Adaptability + p.Professionalism) * 0.5)";
        return $"(CASE WHEN {mean} < 8 THEN 65 WHEN {mean} < 10 THEN 70 WHEN {mean} = 10 THEN 75 " +
            $"WHEN {mean} < 13 THEN 80 WHEN {mean} < 15 THEN 85 WHEN {mean} = 15 THEN 90 " +
            $"WHEN {mean} < 17 THEN 95 WHEN {mean} <= 20 THEN 100 ELSE 0 END)";
    }

    /// <summary>
    /// Multiplying by 1.0 forces decimal division; callers pass only non-empty lists, since an
    /// empty one would divide by zero.
    /// </summary>
    private static string Mean(string[] attributes, Func<string, string> term) =>
        $"(({string.Join(" + ", attributes.Select(term))}) * 1.0 / {attributes.Length})";

    /// <summary>The shape codes a role takes in each of the group's positions.</summary>
    private static string ShapeKeys(Role role, string[] positions, bool outOfPossession)
    {
        // A role without a shape code yields -1 so the IN list stays valid SQL.
        if (role.ShapeBits < 0) return "-1";
        // Packs the role's shape bits shifted left by 6, ORs in the position bits, and adds 8192
        // out of possession; e.g. shape 3 with position bits 5 gives 197, or 8389 out of
        // possession. A position missing from PositionBits throws KeyNotFoundException.
        var keys = positions.Select(position =>
            role.ShapeBits << 6 | PositionBits[position] | (outOfPossession ? 8192 : 0));
        return string.Join(", ", keys.Select(k => k.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Rounds halves away from zero, so 2.5 becomes 3 rather than the even 2 that Math.Round gives
    /// by default.
    /// </summary>
    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>Reads one embedded CSV, skipping its header and blank lines.</summary>
    private static IEnumerable<string[]> ReadCsv(string file)
    {
        var assembly = typeof(TacticalFitSql).Assembly;
        // Matches the resource by file-name suffix; Single throws when none or several match.
        var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(file, StringComparison.Ordinal));
        // The whole file is read into a list before the stream closes; each row is split on every
        // comma with no quoting, so fields cannot contain commas.
        using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
        reader.ReadLine(); // header
        var rows = new List<string[]>();
        while (reader.ReadLine() is { } line)
            if (line.Length > 0)
                rows.Add(line.Split(','));
        return rows;
    }

    /// <summary>
    /// Low holds instruction bits 0..63 and High bits 64..127.
    /// </summary>
    public readonly record struct Tactic(ulong TeamInstructionsLow, ulong TeamInstructionsHigh);

    /// <summary>
    /// Key, Preferable and Inverse hold players column names; ShapeBits is -1 when the role has no
    /// shape code.
    /// </summary>
    private sealed record Role(string[] Key, string[] Preferable, string[] Inverse, int Cost, int ShapeBits);
}
