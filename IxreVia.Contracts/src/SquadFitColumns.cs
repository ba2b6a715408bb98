namespace IxreVia.Contracts;

/// <summary>
/// Snapshot column names for squad fit. The scored wording backs the report
/// tab's variable and column values.
/// </summary>
public static class SquadFitColumns
{
    /// <summary>Per-player wording of the fit.</summary>
    public const string Label = "SquadFit";
    /// <summary>Group the fit is ranked within.</summary>
    public const string Group = "SquadFitGroup";
    /// <summary>Distance score, 0 = best fit (yes, the number means less the better).</summary>
    public const string Score = "SquadFitScore";
    /// <summary>0-based rank within the group's distinct scores — 0 best.</summary>
    public const string Rank = "SquadFitRank";
    /// <summary>Thin-band back-off marker - the wider Peer role that resolved the band; null on the player's own Role.</summary>
    public const string Role = "SquadFitRole";

    /// <summary>
    /// Thin-band back-off marker - which basis the distribution ran on.
    /// </summary>
    public const string Basis = "SquadFitBasis";

    /// <summary>
    /// The score's club anchor - the row pane's neighbour cross-reference keys on it.
    /// </summary>
    public const string ClubName = "SquadFitClub";

    /// <summary>Every rank <see cref="Wording"/> names, best first.</summary>
    public static IReadOnlyList<int> Ranks { get; } = [0, 1, 2, 3, 4, 5];

    /// <summary>Rank to wording.</summary>
    public static string Wording(int rank) => rank switch
    {
        0 => "Excellent Fit",
        1 => "Good Fit",
        2 => "Decent Fit",
        3 => "Unlikely Core Social Group Fit",
        4 => "Awkward Core Social Group Fit",
        _ => "Peripheral",
    };

    /// <summary>
    /// Schema declarations in column order. TEXT COLLATE NOCASE makes comparisons and ORDER BY on
    /// the text columns ignore case. Score and Rank are INTEGER, and these are the two listed in
    /// Indexed, so every name there must also appear in this list.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> All { get; } =
    [
        (Label, "TEXT COLLATE NOCASE"),
        (Group, "TEXT COLLATE NOCASE"),
        (Score, "INTEGER"),
        (Rank, "INTEGER"),
        (Role, "TEXT COLLATE NOCASE"),
        (Basis, "TEXT COLLATE NOCASE"),
        (ClubName, "TEXT COLLATE NOCASE"),
    ];

    /// <summary>The columns worth an index — the computation's fit ORDER BYs.</summary>
    public static IReadOnlyList<string> Indexed { get; } = [Rank, Score];
}
