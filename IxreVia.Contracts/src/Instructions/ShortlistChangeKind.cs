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

    /// <summary>Make the folder if it is not there; the phone sends it for a folder it holds.</summary>
    EnsureFolder = 7,

    /// <summary>A folder the phone made from a saved snapshot.</summary>
    SaveSnapshot = 8,
}
