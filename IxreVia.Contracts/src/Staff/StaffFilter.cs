namespace IxreVia.Contracts.Staff;

/// <summary>
/// A ranged search over the staff table.
/// </summary>
public sealed record StaffFilter
{
    /// <summary>Case-insensitive substring match against the name.</summary>
    public string? Search { get; init; }
    /// <summary>Case-insensitive substring match against the club's name.</summary>
    public string? Club { get; init; }
    /// <summary>The club chosen by ID. Wins over <see cref="Club"/>.</summary>
    public long? ClubId { get; init; }
    /// <summary>The exact staff IDs to narrow the list to.</summary>
    public IReadOnlyList<long> Ids { get; init; } = [];
    /// <summary>Exact match against the job title, any of these; null or empty disables.</summary>
    public IReadOnlyList<string>? Jobs { get; init; }
    /// <summary>Exact NationId match. Null disables.</summary>
    public int? NationId { get; init; }
    /// <summary>True = employed, false = on the market, null = both.</summary>
    public bool? Employed { get; init; }
    /// <summary>Value ranges over rating columns, by column name.</summary>
    public IReadOnlyList<StaffRange> Ranges { get; init; } = [];
    /// <summary>The job codes of the selected role. Empty disables.</summary>
    public IReadOnlyList<int> RoleJobCodes { get; init; } = [];
    /// <summary>Preferred job titles of the selected role. Empty disables.</summary>
    public IReadOnlyList<string> RolePreferredJobs { get; init; } = [];
    /// <summary>Contract end on or before this date. Null/empty disables.</summary>
    public string? ContractEndsBy { get; init; }
    /// <summary>Home-reputation ceiling.</summary>
    public int? MaxReputation { get; init; }
    /// <summary>
    /// Unlike the nullable filters above, this has no unset state. False is both the default and
    /// the value left in place when the property is missing from the JSON, so "not sent" and "sent
    /// as false" cannot be told apart.
    /// </summary>
    public bool InterestedOnly { get; init; }
    /// <summary>The key of the role the filter is scored for.</summary>
    public string? RoleKey { get; init; }
}
