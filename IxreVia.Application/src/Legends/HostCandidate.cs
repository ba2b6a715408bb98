namespace IxreVia.Application.Legends;

/// <summary>A squad player the client could make a legend out of. PositionSummary and BestPositionKey are
/// preformatted position texts.</summary>
public sealed record HostCandidate(
    long UniqueId,
    string Name,
    int Age,
    int CurrentAbility,
    int PotentialAbility,
    int HomeReputation,
    int CurrentReputation,
    int WorldReputation,
    long ClubId,
    string ClubName,
    string? SquadStatusName,
    string? PositionSummary,
    string? BestPositionKey)
{
    /// <summary>
    /// A null, empty or whitespace-only status counts as not a squad member.
    /// </summary>
    public bool IsSquadMember => !string.IsNullOrWhiteSpace(SquadStatusName);
    /// <summary>
    /// This matches "GK" in any letter case. A null BestPositionKey is never a goalkeeper.
    /// </summary>
    public bool IsGoalkeeper => string.Equals(BestPositionKey, "GK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The host-picker's search settings. A record, so two searches compare by value.
/// </summary>
public sealed record HostSearch(
    long ClubId,
    bool FreeAgent = false,
    bool GoalkeeperWanted = false,
    string? PreferPositionKey = null,
    int MaxAge = 21,
    int MaxCurrentAbility = 95,
    int Take = 25,
    int MinAge = 15);
