namespace IxreVia.Contracts.Shortlists;

/**<summary>Summary of a shortlist.</summary>*/
public sealed record ShortlistDto(
    Guid Id,
    string Name,
    IReadOnlyList<long> PlayerIds,
    long Version, DateTime UpdatedUtc,
    DateTime? SnapshotUtc,
    int PendingChanges,
    IReadOnlyList<long>? AbsentPlayerIds = null
);

/**<summary>Create shortlist.</summary>*/
public sealed record CreateShortlistRequest(string Name);

/**<summary>Rename shortlist.</summary>*/
public sealed record RenameShortlistRequest(string Name);

/**<summary>Set shortlist.</summary>*/
public sealed record ShortlistPlayersRequest(IReadOnlyList<long> PlayerIds);

/**<summary>Shortlists as read from a save.</summary>*/
public sealed record SaveShortlistSnapshotDto(
    uint CareerId,
    string SaveName,
    DateTime SaveStampUtc,
    DateOnly? SaveGameDate,
    IReadOnlyList<SaveShortlistDto> Lists);
