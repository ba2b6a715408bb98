namespace IxreVia.Contracts;

/// <summary>
/// The work-permit columns the eligibility pass writes onto players, and the verdict words it writes.
/// </summary>
public static class WorkPermitColumns
{
    public const string Status = "WorkPermitStatus";
    public const string Reason = "WorkPermitReason";
    public const string Basis = "WorkPermitBasis";
    public const string Nation = "WorkPermitNation";

    public static IReadOnlyList<(string Name, string Type)> All { get; } =
    [
        (Status, "TEXT COLLATE NOCASE"),
        (Reason, "TEXT"),
        (Basis, "TEXT"),
        (Nation, "TEXT COLLATE NOCASE"),
    ];

    /// <summary>The verdicts a search can match, surest first.</summary>
    public static IReadOnlyList<string> SearchableValues { get; } =
    [
        "Will get a permit",
        "Likely",
        "Long shot",
        "Won't get a permit",
        "Needs permit",
        "Not needed",
        "No permit system",
        "Unknown",
    ];

    /// <summary>
    /// The current verdict words a stored or saved word stands for: the word as
    /// <see cref="SearchableValues"/> spells it, or the word itself when it is not one of them.
    /// </summary>
    public static IEnumerable<string> Upgrade(string status)
    {
        ArgumentNullException.ThrowIfNull(status);
        yield return SearchableValues.FirstOrDefault(v => string.Equals(v, status.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? status;
    }

    /// <summary>The table text for a stored verdict; empty for none.</summary>
    public static string Display(string? status) =>
        string.IsNullOrWhiteSpace(status) ? string.Empty : string.Join(" / ", Upgrade(status));
}

/// <summary>
/// The squad-registration columns the eligibility pass writes onto players.
/// </summary>
public static class RegistrationColumns
{
    public const string Status = "RegistrationStatus";
    public const string Reason = "RegistrationReason";
    public const string Competition = "RegistrationCompetition";

    public static IReadOnlyList<(string Name, string Type)> All { get; } =
    [
        (Status, "TEXT COLLATE NOCASE"),
        (Reason, "TEXT"),
        (Competition, "TEXT COLLATE NOCASE"),
    ];
}
