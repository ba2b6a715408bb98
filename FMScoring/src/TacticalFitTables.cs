using System.Globalization;

namespace FMScoring;

/// <summary>
/// FM27's per-role attribute classes, ability floors and instruction costs,
/// read from the csv tables embedded in this assembly.
/// </summary>
public static class TacticalFitTables
{
    // The tables ship as embedded csv.
    private static readonly Dictionary<string, TeRole> InPossession;
    private static readonly Dictionary<string, TeRole> OutOfPossession;
    private static readonly Dictionary<string, int> TeamCosts;
    private static readonly Dictionary<string, int> PlayerCosts;

    private static readonly Dictionary<string, int> AbilityFloors =
        new(StringComparer.Ordinal)
        {
            ["CompleteForward"] = 120,
            ["FreeRole"] = 100, ["WideForward"] = 100, ["BoxToBoxPlaymaker"] = 100,
            ["AdvancedCentreBack"] = 80, ["Enganche"] = 80, ["Regista"] = 80,
            ["FalseNine"] = 80, ["PlaymakingWinger"] = 80,
            ["AdvancedWingBack"] = 60, ["HalfBack"] = 60,
        };

    // FM27's names for app roles it renamed; an unrecognised id passes through.
    private static readonly Dictionary<string, string> Fm27RoleNames =
        new(StringComparer.Ordinal)
        {
            ["SweeperGoalkeeper"] = "SweeperKeeper",
            ["LineHoldingGoalkeeper"] = "LineKeeper",
            ["WideCoveringDefensiveMidfielder"] = "WideCoverDefensiveMidfielder",
            ["WideCoveringCentralMidfielder"] = "WideCoverCentralMidfielder",
        };

    static TacticalFitTables()
    {
        var costs = ReadCsv("fm27_complexity_costs.csv")
            .Select(r => (kind: r[0], name: r[1], cost: int.Parse(r[2], CultureInfo.InvariantCulture))).ToList();

        // Team rows whose names start with "unknown" are left out, so TeamInstructionCost throws
        // for them.
        TeamCosts = costs
            .Where(c => c.kind == "team" && !c.name.StartsWith("unknown", StringComparison.Ordinal))
            .ToDictionary(c => c.name, c => c.cost, StringComparer.Ordinal);

        PlayerCosts = costs
            .Where(c => c.kind == "player")
            .ToDictionary(c => c.name, c => c.cost, StringComparer.Ordinal);

        // "role_IP" rows are in-possession costs; any other "role_" kind counts as out of
        // possession. A duplicate key makes ToDictionary throw and the type fail to initialise.
        var roleCosts = costs
            .Where(c => c.kind.StartsWith("role_", StringComparison.Ordinal))
            .ToDictionary(c => (c.kind == "role_IP" ? TePhase.InPossession : TePhase.OutOfPossession,
                                c.name), c => c.cost);

        var raw = new Dictionary<(TePhase phase, string name), Dictionary<string, int[]>>();
        foreach (var r in ReadCsv("fm27_role_attributes.csv"))
        {
            // Any phase other than "IP" is read as out of possession.
            var phase = r[0] == "IP" ? TePhase.InPossession : TePhase.OutOfPossession;
            if (!raw.TryGetValue((phase, r[1]), out var classes)) raw[(phase, r[1])] = classes = new(StringComparer.Ordinal);
            // Attribute names are space-separated. A repeated class row replaces the earlier one,
            // and an unknown name throws here.
            classes[r[2]] = r[3].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Index).ToArray();
        }

        // A missing class becomes empty, and a missing role cost becomes 0.
        TeRole Make(KeyValuePair<(TePhase phase, string name), Dictionary<string, int[]>> s) => new(
            s.Key.phase, s.Key.name,
            s.Value.GetValueOrDefault("key") ?? [],
            s.Value.GetValueOrDefault("preferable") ?? [],
            s.Value.GetValueOrDefault("inverse") ?? [],
            roleCosts.GetValueOrDefault(s.Key),
            s.Key.phase == TePhase.InPossession ? AbilityFloors.GetValueOrDefault(s.Key.name) : 0);

        InPossession = raw.Where(s => s.Key.phase == TePhase.InPossession)
                          .ToDictionary(s => s.Key.name, Make, StringComparer.Ordinal);
        OutOfPossession = raw.Where(s => s.Key.phase == TePhase.OutOfPossession)
                             .ToDictionary(s => s.Key.name, Make, StringComparer.Ordinal);
    }

    public static IReadOnlyDictionary<string, TeRole> InPossessionRoles => InPossession;
    public static IReadOnlyDictionary<string, TeRole> OutOfPossessionRoles => OutOfPossession;

    /// <summary>
    /// FM27's own name for an app role; ids the game did not rename pass through.
    /// </summary>
    public static string Fm27RoleName(string appRoleId) =>
        Fm27RoleNames.GetValueOrDefault(appRoleId, appRoleId);

    /// <summary>
    /// The FM27 role an app role id means; null if FM27 has no such role.
    /// </summary>
    public static TeRole? ForAppRole(TePhase phase, string appRoleId) =>
        (phase == TePhase.InPossession ? InPossession : OutOfPossession)
            .TryGetValue(Fm27RoleName(appRoleId), out var role) ? role : null;

    public static TeRole Role(TePhase phase, string name) =>
        (phase == TePhase.InPossession ? InPossession : OutOfPossession).TryGetValue(name, out var role)
            ? role
            : throw new ArgumentException($"FM27 has no {phase} role '{name}'.", nameof(name));

    public static int TeamInstructionCost(string name) =>
        TeamCosts.TryGetValue(name, out var cost)
            ? cost
            : throw new ArgumentException($"FM27 has no team instruction '{name}'.", nameof(name));

    public static int PlayerInstructionCost(string name) =>
        PlayerCosts.TryGetValue(name, out var cost)
            ? cost
            : throw new ArgumentException($"FM27 has no player instruction '{name}'.", nameof(name));

    public static bool IsTeamInstruction(string name) => TeamCosts.ContainsKey(name);

    /// <summary>
    /// A player's rating in a role: the weighted mean of the key, preferable
    /// and inverse attribute classes, on ten times FM's 1–20 attribute scale,
    /// reduced for an unfamiliar role.
    /// </summary>
    public static int RoleRating(TeRole role, int[] attributes, int familiarity)
    {
        // A role with no key attributes rates 0, and EffectiveAbility then returns the player's
        // current ability unchanged.
        if (role.Key.Length == 0) return 0;

        double Avg(int[] ids) => ids.Average(i => attributes[i] * 5.0);

        // Attributes are scaled to 5–100, and key, preferable and inverse classes are weighted
        // 16:4:3. For key 15, preferable 10 and inverse 4, the sum is 16×75 + 4×50 + 3×80 = 1640
        // over 23, and the doubled mean is 142.
        double the = 16.0 * Avg(role.Key);
        int denominator = 16;
        if (role.Preferable.Length > 0)
        {
            the += 4.0 * Avg(role.Preferable);
            denominator += 4;
        }
        if (role.Inverse.Length > 0)
        {
            // Inverse attributes score higher the lower they are, and never below 1.
            the += 3.0 * role.Inverse.Average(i => Math.Max(1.0, 100.0 - attributes[i] * 5.0));
            denominator += 3;
        }

        int rating = (int)(2.0 * the / denominator);
        // The percentage lost is the shortfall from full familiarity (20),
        // times four up to 11 and times two and a half up to 14.
        int penalty = 20 - familiarity;
        // Familiarity 10 loses (20−10)×4 = 40%, so 142 becomes 142 − 56 = 86. Familiarity 13 loses
        // 7×2.5 = 17%, and 15 loses 5%.
        if (familiarity <= 11) penalty *= 4;
        else if (familiarity <= 14) penalty = (int)(penalty * 2.5);
        // The floor of 1 keeps a fully penalised player from rating 0.
        return Math.Max(1, rating - (rating * penalty / 100));
    }

    /// <summary>
    /// The ability a player brings to a role: current ability scaled by the
    /// rating against the best rating, halved below the role's ability floor.
    /// </summary>
    public static int EffectiveAbility(TeRole role, int rating, int bestRating, int familiarity, int currentAbility)
    {
        if (rating <= 0) return currentAbility;
        if (bestRating <= 0) return rating;

        // An unfamiliar player closes part of the gap to the best rating.
        if (familiarity <= 14 && rating < bestRating)
        {
            // The divisor runs from 2, for a rating near the best, to 10, for a rating near zero.
            // For rating 60 and best 120 it is (int)(8×0.5) + 2 = 6, so the rating becomes 60 +
            // 60/6 = 70.
            int days = (int)(8f * Math.Max(0f, 1f - (float)rating / bestRating)) + 2;
            rating += (bestRating - rating) / days;
        }

        // With current ability 150, rating 70 of 120 gives (int)87.5 = 87.
        int ability = rating == bestRating
            ? currentAbility
            : (int)(currentAbility * Math.Min(1f, (float)rating / bestRating));

        // Against floor 100, 87 is halved to 43. Out-of-possession and unlisted roles have floor
        // 0.
        return ability >= role.AbilityFloor ? ability : ability >> 1;
    }

    private static int Index(string attribute)
    {
        int i = ScoringAttributes.IndexOf(attribute);
        if (i < 0) throw new InvalidOperationException(
            $"FM27 role table names '{attribute}', which ScoringAttributes lacks.");
        return i;
    }

    // ── the shipped tables ──────────────────────────────────────────────────

    /// <summary>Rows, header skipped; one row per line, comma-separated.</summary>
    private static IEnumerable<string[]> ReadCsv(string file)
    {
        // Single throws unless exactly one resource name ends with the file name.
        string resource = typeof(TacticalFitTables).Assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(file, StringComparison.Ordinal));
        using var stream = typeof(TacticalFitTables).Assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        reader.ReadLine(); // header
        var rows = new List<string[]>();
        // Fields are split on every comma, so no field can contain one.
        while (reader.ReadLine() is { } line)
            if (line.Length > 0) rows.Add(line.Split(','));
        // The rows are read into a list, so the stream is fully read before it is disposed.
        return rows;
    }
}
