namespace FMDatabase.Save;

/// <summary>One kept relationship edge of a person: that person's id, the
/// entry's position in the bag and the raw stored in-save vocabulary, nothing
/// translated.</summary>
public readonly record struct PersonRelationshipRow(
    uint UniqueId,
    int Position,
    int Kind,
    int Type,
    uint? TargetUid,
    int? TargetNationId,
    int Level,
    int Level2,
    int Payload);
