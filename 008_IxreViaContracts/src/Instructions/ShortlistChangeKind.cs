namespace IxreVia.Contracts.Instructions;

/// <summary>The one change a shortlist edit makes.</summary>
public enum ShortlistChangeKind
{
    /// <summary>
    /// Numbering starts at 1, so 0 names no change; keep each number fixed.
    /// </summary>
    Create = 1,
    Rename = 2,
    Delete = 3,
    Add = 4,
    Remove = 5,
    Replace = 6,
}
