/*
 * Pairs a save folder's file details with its header fields and converts them into a career save
 * record.
 */
using System;

namespace IxreVia.Contracts.Import;

/// <summary>One save folder mapped to its career id.</summary>
public sealed record SaveHeaderEntry(
    string Path,
    string Name,
    DateTime Modified,
    uint? CareerId,
    DateOnly? GameDate,
    string Manager = "",
    string Club = "")
{
    /// <summary>
    /// A missing career id is passed on as 0, and the other fields carry over unchanged.
    /// </summary>
    public CareerSave ToCareerSave() =>
        new CareerSave(new SaveGameFile(Path, Name, Modified), CareerId ?? 0, GameDate, Manager, Club);
}
