namespace FMDatabase;

/// <summary>
/// How firmly a trait is known.
/// </summary>
public enum TraitConfidence
{
    /// <summary>
    /// Zero is Confirmed, so a default value reads as confirmed.
    /// </summary>
    Confirmed = 0,
    Inferred = 1,

    /// <summary>This is assigned to any unused bit and bits that don't have confirmation.</summary>
    Unknown = 2,
}
