namespace FMDatabase.Save;

/// <summary>One section of a save: its group and name, and where it lies, compressed and not.</summary>
public sealed record SaveSectionEntry(string Group, string Name,
    long CompressedOffset, long CompressedLength, long DecompressedLength, int NumbersAt);

/// <summary>A save's sections and the raw bytes they were read from.</summary>
public sealed record SaveSectionDirectory(string SaveName, IReadOnlyList<SaveSectionEntry> Entries, byte[] Blob);

/// <summary>What a rewrite did, for a report.</summary>
public sealed record SaveSectionWriteReport(int DataFrames, int EditedFrames, long TrailerAt, long OutputBytes);

/// <summary>What checking a save's container records found.</summary>
public sealed record SaveContainerCheck(IReadOnlyList<string> Problems, int SectionsWithoutDeclaredSize)
{
    /// <summary>Whether no problem was found.</summary>
    public bool Sound => Problems.Count == 0;
}
