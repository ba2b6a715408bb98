/*
 * Builds the column names and storage types for the player score table from the positions in
 * ScoredPositions.All, the fixed role table in BuildRoles, the tactic list and column lists from
 * the match-engine column classes. Small string builders such as Score, Role and Tactic make the
 * names. BuildAll joins them into the full schema. BuildProjected then splits that schema into
 * directly projected columns and population-derived ones, and BuildIndexed picks the columns to
 * index. Static initializers run in textual order, so each one here reads only fields set above it
 * or calls the private builders directly.
 */
namespace IxreVia.Contracts;

/// Naming rules for the playerscore.db projection: score columns are
/// `Score` + position key, with `Ip`/`Op` phase suffixes, `Fit` for
/// role-fit, `Pct` for population percentile, and `FitPct` for
/// role-fit percentile; best-role columns are `BestRole{key}{Ip|Op}`;
/// role columns are `Role` + position key + `Ip` or `Op` + role id.
public static class PlayerScoreColumns
{
    /// <summary>
    /// One role a player can be scored in for a position and phase, compared by value on its three
    /// parameters. Column and DisplayName are worked out once, when the record is built.
    /// </summary>
    public sealed record class ScoredPositionRole(
        string PositionKey,
        ScoringPhase Phase,
        string RoleId)
    {
        /// <summary>
        /// For example ("GK", InPossession, "Goalkeeper") gives "RoleGKIpGoalkeeper".
        /// </summary>
        public string Column { get; } = PlayerScoreColumns.Role(PositionKey, Phase, RoleId);

        /// <summary>
        /// "BallPlayingGoalkeeper" becomes "Ball Playing Goalkeeper".
        /// </summary>
        public string DisplayName { get; } = PlayerScoreColumns.Humanize(RoleId);

        /// <summary>
        /// Computed on each read, not stored. ShortNames is built from Roles and is set only after
        /// every record exists, so a stored initializer would run before that dictionary does.
        /// </summary>
        public string ShortName => PlayerScoreColumns.ShortName(RoleId);

        /// <summary>
        /// Any phase other than InPossession counts as out of possession here, matching Suffix.
        /// </summary>
        public bool IsInPossession => Phase == ScoringPhase.InPossession;
    }

    public sealed record class ScoredTactic(
        string Id,
        string ColumnSuffix,
        string DisplayName);

    /// <summary>
    /// These fixed names go into All and the index lists exactly as written.
    /// </summary>
    public const string TacticalAbility = "TacticalAbility";
    public const string Reliability = "Reliability";
    public const string BestPosition = "BestPosition";
    public const string BestPositionKey = "BestPositionKey";
    public const string BestPositionScore = "BestPositionScore";
    public const string DevelopmentScore = "DevelopmentScore";

    /// <summary>
    /// Every per-position builder loops over this list, so its order sets the order of the
    /// per-position columns.
    /// </summary>
    public static IReadOnlyList<ScoredPosition> Positions => ScoredPositions.All;
    /// One role column per (position, phase, role).
    public static readonly IReadOnlyList<ScoredPositionRole> Roles = BuildRoles();

    private static List<ScoredPositionRole> BuildRoles()
    {
        // The capacity matches the total of the lists below: 6 GK, 12 CB, 8 FB, 7 WB, 10 DM, 10
        // CM, 9 AM, 13 W and 10 ST, which is 85.
        var roles = new List<ScoredPositionRole>(85);
        // Appends in the order given, so the order of the calls below is the order of role columns
        // in All, FmRoleRatings and the role-fit list. The same role id can appear in both phases,
        // as "Goalkeeper" does, because the phase suffix keeps the column names apart.
        void Add(string key, ScoringPhase phase, string[] roleIds)
        {
            foreach (var roleId in roleIds)
                roles.Add(new ScoredPositionRole(key, phase, roleId));
        }
        Add("GK", ScoringPhase.InPossession,
            ["BallPlayingGoalkeeper", "NoNonsenseGoalkeeper", "Goalkeeper"]);
        Add("GK", ScoringPhase.OutOfPossession,
            ["SweeperGoalkeeper", "Goalkeeper", "LineHoldingGoalkeeper"]);
        Add("CB", ScoringPhase.InPossession,
            ["BallPlayingCentreBack", "AdvancedCentreBack", "OverlappingCentreBack",
             "NoNonsenseCentreBack", "CentreBack", "WideCentreBack"]);
        Add("CB", ScoringPhase.OutOfPossession,
            ["StoppingWideCentreBack", "StoppingCentreBack", "WideCentreBack",
             "CoveringCentreBack", "CentreBack", "CoveringWideCentreBack"]);
        Add("FB", ScoringPhase.InPossession,
            ["WingBack", "FullBack", "InsideFullBack", "InsideWingBack",
             "PlaymakingWingBack"]);
        Add("FB", ScoringPhase.OutOfPossession,
            ["PressingFullBack", "FullBack", "HoldingFullBack"]);
        Add("WB", ScoringPhase.InPossession,
            ["WingBack", "InsideWingBack", "AdvancedWingBack", "PlaymakingWingBack"]);
        Add("WB", ScoringPhase.OutOfPossession,
            ["PressingFullBack", "FullBack", "HoldingFullBack"]);
        Add("DM", ScoringPhase.InPossession,
            ["HalfBack", "DefensiveMidfielder", "BoxToBoxMidfielder",
             "BoxToBoxPlaymaker", "DeepLyingPlaymaker"]);
        Add("DM", ScoringPhase.OutOfPossession,
            ["WideCoveringDefensiveMidfielder", "PressingDefensiveMidfielder",
             "DefensiveMidfielder", "DroppingDefensiveMidfielder",
             "ScreeningDefensiveMidfielder"]);
        Add("CM", ScoringPhase.InPossession,
            ["CentralMidfielder", "WideCentralMidfielder", "ChannelMidfielder",
             "MidfieldPlaymaker", "AdvancedPlaymaker", "AttackingMidfielder"]);
        Add("CM", ScoringPhase.OutOfPossession,
            ["WideCoveringCentralMidfielder", "CentralMidfielder",
             "PressingCentralMidfielder", "ScreeningCentralMidfielder"]);
        Add("AM", ScoringPhase.InPossession,
            ["AdvancedPlaymaker", "ChannelMidfielder", "SecondStriker", "FreeRole",
             "AttackingMidfielder"]);
        Add("AM", ScoringPhase.OutOfPossession,
            ["AttackingMidfielder", "TrackingAttackingMidfielder",
             "CentralOutletAttackingMidfielder", "SplittingOutletAttackingMidfielder"]);
        Add("W", ScoringPhase.InPossession,
            ["Winger", "WideMidfielder", "InsideWinger", "PlaymakingWinger",
             "WideForward", "InsideForward"]);
        Add("W", ScoringPhase.OutOfPossession,
            ["TrackingWideMidfielder", "WideMidfielder", "WideOutletWideMidfielder",
             "Winger", "TrackingWinger", "WideOutletWinger", "InsideOutletWinger"]);
        Add("ST", ScoringPhase.InPossession,
            ["FalseNine", "DeepLyingForward", "ChannelForward", "CentreForward",
             "Poacher", "TargetForward"]);
        Add("ST", ScoringPhase.OutOfPossession,
            ["TrackingCentreForward", "CentreForward", "SplittingOutletCentreForward",
             "CentralOutletCentreForward"]);
        return roles;
    }

    /// <summary>
    /// For key "GK" the builders below give "ScoreGK", "ScoreGKIp", "ScoreGKOp", "ScoreGKFit",
    /// "ScoreGKPct", "ScoreGKFitPct", "BestRoleGKIp" and "BestRoleGKOp".
    /// </summary>
    public static string Score(string key) => "Score" + key;
    public static string ScoreInPossession(string key) => "Score" + key + "Ip";
    public static string ScoreOutOfPossession(string key) => "Score" + key + "Op";
    public static string ScoreFit(string key) => "Score" + key + "Fit";
    public static string ScorePercentile(string key) => "Score" + key + "Pct";
    public static string ScoreFitPercentile(string key) => "Score" + key + "FitPct";
    public static string BestRoleInPossession(string key) => "BestRole" + key + "Ip";
    public static string BestRoleOutOfPossession(string key) => "BestRole" + key + "Op";
    public static string Role(string positionKey, ScoringPhase phase, string roleId)
        => "Role" + positionKey + Suffix(phase) + roleId;
    /// <summary>
    /// Only InPossession maps to "Ip". Every other phase value maps to "Op".
    /// </summary>
    private static string Suffix(ScoringPhase phase)
        => phase == ScoringPhase.InPossession ? "Ip" : "Op";

    /// Per-role raw FM role rating column.
    public static string FmRoleRating(string positionKey, ScoringPhase phase, string roleId)
        => "FmRoleRating" + positionKey + Suffix(phase) + roleId;

    /// One raw FM role-rating column per (position, role), in position
    /// order.
    public static IReadOnlyList<(string Name, string Type)> FmRoleRatings =>
        Roles.Select(role => (
            FmRoleRating(role.PositionKey, role.Phase, role.RoleId), "INTEGER"))
            .ToArray();

    /// <summary>
    /// For the one tactic below, these give "TacticAutumn45", "TacticAutumn45Ip" and
    /// "TacticAutumn45Op". Only ColumnSuffix feeds into column names.
    /// </summary>
    public static string Tactic(string columnSuffix) => "Tactic" + columnSuffix;
    public static string TacticInPossession(string columnSuffix) => "Tactic" + columnSuffix + "Ip";
    public static string TacticOutOfPossession(string columnSuffix) => "Tactic" + columnSuffix + "Op";

    public static readonly IReadOnlyList<ScoredTactic> Tactics =
    [
        new("autumn-4.5", "Autumn45", "Autumn 4.5"),
    ];

    /// <summary>
    /// Set after Roles and Tactics, which BuildAll reads.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> All { get; } = BuildAll();

    /// <summary>
    /// Three columns per position: Fit as INTEGER, then Pct and FitPct as REAL. Each call returns a
    /// new list.
    /// </summary>
    private static List<(string Name, string Type)> BuildPopulationDerived()
    {
        var result = new List<(string, string)>();
        foreach (var position in Positions)
        {
            result.Add((ScoreFit(position.Key), "INTEGER"));
            result.Add((ScorePercentile(position.Key), "REAL"));
            result.Add((ScoreFitPercentile(position.Key), "REAL"));
        }
        return result;
    }

    // UPDATE-projected columns: everything in All except DevelopmentScore
    // and the population-derived columns.
    public static IReadOnlyList<(string Name, string Type)> Projected { get; } =
        BuildProjected();

    /// <summary>
    /// Called while Projected is being set, before the PopulationDerived property has a value, so
    /// it calls BuildPopulationDerived directly and does not read that property.
    /// </summary>
    private static (string Name, string Type)[] BuildProjected()
    {
        // Names to leave out, compared ordinally and so case-sensitively. They come from the same
        // four sources, in the same order, as ProjectedPopulationDerived, so every name dropped
        // here shows up in that list instead.
        var populationDerived = new HashSet<string>((
            from column in MatchEngineScoreColumns.PopulationDerived
            select column.Name)
            .Concat(from column in BuildPopulationDerived() select column.Name)
            .Concat(from column in MatchEngineSkillScoreColumns.PopulationDerived
                    select column.Name)
            .Concat(from column in BuildRoleFitColumns() select column.Name),
            StringComparer.Ordinal);
        // Keeps All's order. DevelopmentScore is dropped by name on top of the set.
        return
        [
            .. from column in All
               where column.Name != DevelopmentScore
                     && !populationDerived.Contains(column.Name)
               select column,
        ];
    }

    public static IReadOnlyList<(string Name, string Type)> PopulationDerived { get; } =
        BuildPopulationDerived();

    /// <summary>
    /// Put together from the four population-derived sources after PopulationDerived, which is
    /// declared above, has been set.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> ProjectedPopulationDerived { get; } =
        [.. MatchEngineScoreColumns.PopulationDerived, .. PopulationDerived,
         .. MatchEngineSkillScoreColumns.PopulationDerived,
         .. BuildRoleFitColumns()];

    /// The projected columns followed by the projected population-derived
    /// columns.
    public static IReadOnlyList<(string Name, string Type)> AllProjected { get; } =
        [.. Projected, .. ProjectedPopulationDerived];

    /// <summary>
    /// Only the Fit column of each position, for example "ScoreGKFit". The Pct and FitPct columns
    /// are not in it.
    /// </summary>
    public static IReadOnlyList<string> IndexedPopulationDerived { get; } =
        [.. Positions.Select(position => ScoreFit(position.Key))];

    /// <summary>
    /// Exact ordinal match on the key, evaluated lazily. A key with no roles yields nothing.
    /// </summary>
    public static IEnumerable<ScoredPositionRole> RolesFor(string positionKey) =>
        Roles.Where(role => role.PositionKey == positionKey);

    /// <summary>
    /// Order: the per-position blocks, then best-position and development columns, tactics,
    /// population-derived columns, match-engine lists, role-fit columns, raw role ratings, and last
    /// the two ability columns.
    /// </summary>
    private static List<(string Name, string Type)> BuildAll()
    {
        var result = new List<(string, string)>();
        foreach (var position in Positions)
        {
            result.Add((Score(position.Key), "INTEGER"));
            result.Add((ScoreInPossession(position.Key), "INTEGER"));
            result.Add((ScoreOutOfPossession(position.Key), "INTEGER"));
            result.Add((BestRoleInPossession(position.Key), "TEXT"));
            result.Add((BestRoleOutOfPossession(position.Key), "TEXT"));
            // Both phases for the position, in-possession roles first, as BuildRoles added them. A
            // position whose key has no roles gets only its five base columns.
            foreach (var role in RolesFor(position.Key))
                result.Add((role.Column, "INTEGER"));
        }
        result.Add((BestPosition, "TEXT"));
        result.Add((BestPositionKey, "TEXT"));
        result.Add((BestPositionScore, "INTEGER"));
        result.Add((DevelopmentScore, "INTEGER"));
        foreach (var tactic in Tactics)
        {
            result.Add((Tactic(tactic.ColumnSuffix), "INTEGER"));
            result.Add((TacticInPossession(tactic.ColumnSuffix), "INTEGER"));
            result.Add((TacticOutOfPossession(tactic.ColumnSuffix), "INTEGER"));
        }
        result.AddRange(BuildPopulationDerived());
        result.AddRange(MatchEngineScoreColumns.All);
        result.AddRange(MatchEngineSkillScoreColumns.All);
        result.AddRange(BuildRoleFitColumns());
        // FmRoleRatings covers every role in Roles, not only roles whose key appears in Positions.
        result.AddRange(FmRoleRatings);
        result.Add((TacticalAbility, "INTEGER"));
        result.Add((Reliability, "INTEGER"));
        return result;
    }

    /// <summary>
    /// Role-fit columns as REAL, only for positions MatchEngineRoleFitColumns accepts, using the
    /// same role set and order as the role columns. A new list is built on each call, of which
    /// there are three.
    /// </summary>
    private static List<(string Name, string Type)> BuildRoleFitColumns()
    {
        var result = new List<(string, string)>();
        foreach (var position in Positions)
        {
            // Positions it does not score get no role-fit columns at all.
            if (!MatchEngineRoleFitColumns.IsScoredPosition(position.Key)) continue;
            foreach (var role in RolesFor(position.Key))
                result.Add((MatchEngineRoleFitColumns.Column(position.Key, role.Phase, role.RoleId), "REAL"));
        }
        return result;
    }

    public static IReadOnlyList<string> Indexed { get; } = BuildIndexed();

    /// <summary>
    /// Indexes the per-position scores, BestPositionKey, BestPositionScore, DevelopmentScore, the
    /// tactic scores and the match-engine per-player list. BestPosition, the best-role columns and
    /// the role columns are not indexed.
    /// </summary>
    private static List<string> BuildIndexed()
    {
        var result = new List<string>();
        foreach (var position in Positions)
        {
            result.Add(Score(position.Key));
            result.Add(ScoreInPossession(position.Key));
            result.Add(ScoreOutOfPossession(position.Key));
        }
        result.Add(BestPositionKey);
        result.Add(BestPositionScore);
        result.Add(DevelopmentScore);
        foreach (var tactic in Tactics)
        {
            result.Add(Tactic(tactic.ColumnSuffix));
            result.Add(TacticInPossession(tactic.ColumnSuffix));
            result.Add(TacticOutOfPossession(tactic.ColumnSuffix));
        }
        result.AddRange(MatchEngineScoreColumns.IndexedPerPlayer);
        return result;
    }

    /// <summary>
    /// Every role id in Roles has an entry, so the plain-initials fallback only applies to ids
    /// outside that table.
    /// </summary>
    public static string ShortName(string roleId) =>
        ShortNames.TryGetValue(roleId, out var name) ? name : Initials(roleId, false);

    // Role ids whose initials collide get the first two letters of their
    // first word. Precomputed per Id: ShortName does no work.
    private static readonly Dictionary<string, string> ShortNames = BuildShortNames();

    /// <summary>
    /// Groups the distinct role ids by their plain initials. Every member of a group with more than
    /// one id gets expanded initials. For example "CentreForward" and "ChannelForward" both give
    /// "CF", so they become "CeF" and "ChF". "CentreBack" has no clash and stays "CB".
    /// </summary>
    private static Dictionary<string, string> BuildShortNames()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var groups = Roles.Select(role => role.RoleId)
            .Distinct(StringComparer.Ordinal)
            .GroupBy(roleId => Initials(roleId, false), StringComparer.Ordinal);
        foreach (var colliding in groups)
        {
            var expand = colliding.Count() > 1;
            foreach (var roleId in colliding)
                result[roleId] = Initials(roleId, expand);
        }
        return result;
    }

    private static string Initials(string roleId, bool expandFirstWord)
    {
        var words = Words(roleId);
        // A single-word id such as "Winger" or "Poacher" comes back whole, whatever
        // expandFirstWord says.
        if (words.Count == 1) return words[0];
        // Math.Min keeps the slice inside a one-letter first word.
        var letters = expandFirstWord ? Math.Min(2, words[0].Length) : 1;
        var sb = new System.Text.StringBuilder(words[0][..letters]);
        for (var i = 1; i < words.Count; i++)
            sb.Append(words[i][0]);
        return sb.ToString();
    }

    /// PascalCase word splitting, acronym-aware so "AMC" stays one word:
    /// new word at each lower→upper boundary and at each
    /// upper-run→Upper+lower boundary.
    /// "AerialReach" → ["Aerial","Reach"]; "BallControl" → ["Ball","Control"];
    /// "WideCoveringCentralMidfielder" → four words.
    public static string Humanize(string pascalCase) =>
        string.Join(' ', Words(pascalCase));

    /// <summary>
    /// For example, "AMCRole": 'M' and 'C' follow an upper-case letter but come before an
    /// upper-case letter, so no split happens there. 'R' follows 'C' and comes before 'o', so the
    /// split happens there, giving ["AMC", "Role"].
    /// </summary>
    private static List<string> Words(string pascalCase)
    {
        var words = new List<string>(4);
        var current = new System.Text.StringBuilder(pascalCase.Length);
        for (var i = 0; i < pascalCase.Length; i++)
        {
            var c = pascalCase[i];
            // Only upper-case letters can start a new word. Index 0 is skipped so no empty first
            // word is created. Digits and lower-case letters always stay in the current word.
            if (i > 0 && char.IsUpper(c))
            {
                var prev = pascalCase[i - 1];
                var nextLower = i + 1 < pascalCase.Length && char.IsLower(pascalCase[i + 1]);
                if (char.IsLower(prev) || (char.IsUpper(prev) && nextLower))
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }
            current.Append(c);
        }
        // An empty input leaves current empty and adds nothing, so it returns an empty list.
        // Humanize then gives an empty string.
        if (current.Length > 0) words.Add(current.ToString());
        return words;
    }
}
