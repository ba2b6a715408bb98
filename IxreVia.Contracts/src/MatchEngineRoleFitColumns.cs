namespace IxreVia.Contracts;

/// <summary>
/// Names and schema for <c>PlayerScores</c>' per-role population-derived role-fit measures.
/// </summary>
/// <remarks>
/// Phase letters (<c>Ip</c>/<c>Op</c>) match <c>PlayerScoreColumns</c>' in/out-of-possession runs, so the
/// population-derived and raw-score halves of the table read with one grammar rather than two. Column names
/// take the form <c>MeRoleFit{PositionKey}{Ip|Op}{RoleId}</c>.
/// </remarks>
public static class MatchEngineRoleFitColumns
{
    /// <summary>
    /// The one position code that carries no role-fit columns: the goalkeeper.
    /// </summary>
    public const string UnscoredPositionKey = "GK";

    /// <summary>Every per-role column's declared type</summary>
    public const string ColumnType = "REAL";

    /// <summary>
    /// Returns whether a position key is scored at all - everything except <see cref="UnscoredPositionKey"/>.
    /// </summary>
    public static bool IsScoredPosition(string positionKey) =>
        !string.Equals(positionKey, UnscoredPositionKey, StringComparison.Ordinal);

    /// <summary>
    /// The role columns left unscored under the given role-fit model: FM27's set for an FM27 model,
    /// otherwise FM26's.
    /// </summary>
    public static IReadOnlySet<string> UnscoredColumnsFor(string roleFitModel)
    {
        // A null model, or any name not starting with "FM27", gets FM26's set. The check is an
        // ordinal prefix match, so "FM27" followed by anything counts as FM27, while "fm27" falls
        // back to FM26.
        if (roleFitModel == null || !roleFitModel.StartsWith("FM27", StringComparison.Ordinal))
        {
            return UnscoredColumns;
        }

        return UnscoredColumnsFm27;
    }

    /// <summary>
    /// Returns whether a role is scored: its position is scored and its column is not in the unscored set
    /// (FM26's <see cref="UnscoredColumns"/> unless another set is given).
    /// </summary>
    public static bool IsScoredRole(string positionKey, ScoringPhase phase, string roleId, IReadOnlySet<string>? unscored = null)
    {
        // Goalkeeper columns are never scored, whichever unscored set is passed.
        if (IsScoredPosition(positionKey))
        {
            // The lookup rebuilds the column name, so a role id must match the stored spelling
            // exactly, because the sets compare ordinally. For example, ("FB", InPossession,
            // "WingBack") checks "MeRoleFitFBIpWingBack". A null set means FM26's list.
            return !(unscored ?? UnscoredColumns).Contains(Column(positionKey, phase, roleId));
        }

        return false;
    }

    /// <summary>
    /// FM26's role columns left unscored.
    /// </summary>
    public static IReadOnlySet<string> UnscoredColumns { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Column("FB", ScoringPhase.InPossession, "WingBack"),
        Column("FB", ScoringPhase.InPossession, "FullBack"),
        Column("FB", ScoringPhase.InPossession, "PlaymakingWingBack"),
        Column("FB", ScoringPhase.OutOfPossession, "PressingFullBack"),
        Column("WB", ScoringPhase.InPossession, "WingBack"),
        Column("WB", ScoringPhase.InPossession, "InsideWingBack"),
        Column("WB", ScoringPhase.InPossession, "AdvancedWingBack"),
        Column("WB", ScoringPhase.InPossession, "PlaymakingWingBack"),
        Column("WB", ScoringPhase.OutOfPossession, "PressingFullBack"),
        Column("DM", ScoringPhase.OutOfPossession, "DefensiveMidfielder"),
    };

    /// <summary>
    /// FM27's role columns left unscored.
    /// </summary>
    public static IReadOnlySet<string> UnscoredColumnsFm27 { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Column("FB", ScoringPhase.OutOfPossession, "FullBack"),
        Column("WB", ScoringPhase.OutOfPossession, "FullBack"),
    };

    /// <summary>One per-role column: which role and phase it belongs to, and its humanized display name</summary>
    /// <remarks>
    /// Carries the column name as an explicit fourth value rather than reconstructing it from position key,
    /// phase, and role id each time the read path needs it.
    /// </remarks>
    public sealed record RoleFitColumn(string PositionKey, ScoringPhase Phase, string RoleId, string Column)
    {
        /// <summary>
        /// The role's display name, humanized from its role id.
        /// </summary>
        public string DisplayName => PlayerScoreColumns.Humanize(RoleId);
    }

    /// <summary>
    /// Every (position, phase, role) the schema declares a per-role column for: the dictionary's own role
    /// lists, scored positions only.
    /// </summary>
    public static IReadOnlyList<RoleFitColumn> Roles => LazyRoles.Value;

    /// <summary>
    /// Every per-role column with its SQLite type.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> PopulationDerived => LazyPopulationDerived.Value;

    /// <summary>
    /// Alias for <see cref="PopulationDerived"/>.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> All => PopulationDerived;

    /// <summary>
    /// Which declaration slot (0-based, matching <see cref="Roles"/>) a column occupies, <c>-1</c> if not
    /// one of this table's columns.
    /// </summary>
    public static int IndexOf(string column)
    {
        // This is a linear, ordinal scan, and the first match wins. The index also addresses
        // PopulationDerived, because both lists come from Roles in the same order.
        var roles = Roles;
        for (var index = 0; index < roles.Count; index++)
        {
            if (string.Equals(roles[index].Column, column, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Lazy defers reading PlayerScoreColumns.Roles until first access, and the default Lazy mode
    /// builds the list only once across threads.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<RoleFitColumn>> LazyRoles =
        new(BuildRoles);

    /// <summary>
    /// Projected from Roles, so its count and order always match Roles and IndexOf.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Name, string SqliteType)>> LazyPopulationDerived =
        new(() => Roles.Select(role => (role.Column, ColumnType)).ToArray());

    private static IReadOnlyList<RoleFitColumn> BuildRoles()
    {
        // This keeps PlayerScoreColumns' role order with goalkeeper entries dropped. Columns in
        // either unscored set are still declared here; they only go unscored.
        return PlayerScoreColumns.Roles
            .Where(role => IsScoredPosition(role.PositionKey))
            .Select(role => new RoleFitColumn(role.PositionKey, role.Phase, role.RoleId,
                Column(role.PositionKey, role.Phase, role.RoleId)))
            .ToArray();
    }

    /// <summary>
    /// The per-role columns that are indexed: none.
    /// </summary>
    public static IReadOnlyList<string> IndexedPopulationDerived { get; } = Array.Empty<string>();

    /// <summary>
    /// The column name for one position, phase and role.
    /// </summary>
    public static string Column(string positionKey, ScoringPhase phase, string roleId) =>
        $"MeRoleFit{positionKey}{(phase == ScoringPhase.InPossession ? "Ip" : "Op")}{roleId}";
}
