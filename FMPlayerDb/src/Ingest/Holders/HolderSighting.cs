namespace FMPlayerDb.Ingest.Holders;

/// <summary>
/// One appearance of a player in one save: the fields the holder matching uses (ADR 0002).
/// </summary>
public sealed record HolderSighting(
    uint UniqueId,
    DateOnly GameDate,
    DateOnly? DateOfBirth,
    long? FirstNameId,
    long? SurnameId,
    int PotentialAbility,
    bool IsGoalkeeper,
    bool? IsFemale,
    string? Name);

/// <summary>
/// What a sighting resolved to, and which rule decided it. <see cref="HolderRule.Shipped"/> means no holder existed
/// yet and the game's data shipped a person under the uid; <c>ShippedPersonReplaced</c> says the sighting is someone
/// else (ADR 0002).
/// </summary>
public sealed record HolderResolution(long HolderId, bool IsNew, HolderRule Rule, bool Conflict, bool ShippedPersonReplaced);
