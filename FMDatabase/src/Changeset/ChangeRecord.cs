namespace FMDatabase.Changeset;

/// <summary>One entry in the save's live-changed journal: a single property named and set.</summary>
public sealed record ChangeRecord(
    uint DataType,
    uint UniqueId,
    bool UniqueIdSettled,
    string Property,
    TypedValue NewValue,
    uint Version,
    bool Applied)
{
    /// <summary>Data type value for person records.</summary>
    public const uint PersonDataType = 1;

    /// <summary>True exactly for person record changes.</summary>
    public bool IsPerson => DataType == PersonDataType;
}
