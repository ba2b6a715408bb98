/*
 * Collects interest reports, one per team and person, by scanning the whole save in windows for a
 * four-byte mark. Each hit is taken as the ConstantSlot word of a row, so the row starts 60 bytes
 * earlier. Both layouts (fm26, fm27) are tried at every hit; each has its own Reports, which keeps
 * the latest report per key. The layout that yields the most unambiguous keys wins, and its
 * entries come back ordered by file offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMDatabase.Save;

public sealed record SaveInterestEntry(
    long Offset,
    uint TeamKey,
    uint PersonRow,
    int? Interest,
    DateOnly? ReportDate,
    uint SourceId,
    byte SourceKind);

public static class SaveInterestReader
{
    /// <summary>
    /// Stored value meaning no verdict; it is read as a null Interest.
    /// </summary>
    public const int NoVerdict = -111_111;
    /// <summary>
    /// Any other interest outside ±Scale rejects the row.
    /// </summary>
    public const int Scale = 100_000;
    private const int ValueSlot = 56;
    private const int ConstantSlot = 60;
    private const uint MaxPersonRow = 4_000_000;
    private const int MinYear = 1990;
    private const int MaxYear = 2060;
    private const int EntryReach = 1 << 20;

    /// <summary>
    /// Slot offsets are relative to the row start and are negative, so they read bytes before the
    /// person row.
    /// </summary>
    private sealed record EntryFormat(
        string Name,
        int SourceSlot,
        int DateSlot,
        int TeamSlot,
        int MarkSlot,
        int? KindSlot);

    /// <summary>
    /// Counts a key as ambiguous when two reports share its latest date but give different
    /// interests. Such keys stay in _latest, which keeps Count correct, but are left out of
    /// Entries.
    /// </summary>
    private sealed class Reports
    {
        private readonly Dictionary<(uint TeamKey, uint PersonRow), SaveInterestEntry> _latest = new();
        private readonly HashSet<(uint TeamKey, uint PersonRow)> _ambiguous = [];

        public int Count => _latest.Count - _ambiguous.Count;

        public void Add(SaveInterestEntry entry)
        {
            var key = (entry.TeamKey, entry.PersonRow);
            if (!_latest.TryGetValue(key, out var previous))
            {
                _latest[key] = entry;
                return;
            }

            // A null date sorts below any date; an earlier report is ignored, and an equal one
            // with the same interest keeps the first entry.
            var comparison = Nullable.Compare(entry.ReportDate, previous.ReportDate);
            if (comparison > 0)
            {
                _latest[key] = entry;
                // A strictly newer report clears any earlier ambiguity.
                _ambiguous.Remove(key);
            }
            else if (comparison == 0 && entry.Interest != previous.Interest)
            {
                _ambiguous.Add(key);
            }
        }

        public IReadOnlyList<SaveInterestEntry> Entries() => _latest
            .Where(pair => !_ambiguous.Contains(pair.Key))
            .Select(pair => pair.Value)
            .OrderBy(entry => entry.Offset)
            .ToList();
    }

    private static readonly EntryFormat Fm27Format = new("fm27", -13, -9, -5, -1, null);
    private static readonly EntryFormat Fm26Format = new("fm26", -14, -10, -6, -2, -1);
    private static readonly EntryFormat[] Formats = [Fm26Format, Fm27Format];

    public static IReadOnlyList<SaveInterestEntry> Read(MappedFile save, Func<uint, bool> isKnownTeam)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(isKnownTeam);
        ReadOnlySpan<byte> mark = [0xF9, 0x4D, 0xFE, 0xFF];
        var reports = Formats.Select(_ => new Reports()).ToArray();
        foreach (var window in save.Windows(EntryReach))
        {
            var span = window.Bytes.Span;
            for (var position = 0; position < window.ScanLength;)
            {
                var found = span[position..].IndexOf(mark);
                if (found < 0)
                    break;

                var row = position + found;
                // Moves one byte past the hit, so overlapping marks are still found.
                position = row + 1;
                // Matches starting at or past ScanLength are not used from this window.
                if (row >= window.ScanLength)
                    break;

                var offset = window.Start + row;
                for (var index = 0; index < Formats.Length; index++)
                {
                    var entry = TryEntry(save, offset - 60, Formats[index], isKnownTeam);
                    if (entry is not null)
                        reports[index].Add(entry);
                }
            }
        }

        // If counts tie, MaxBy keeps the first, so fm26 wins.
        return reports.MaxBy(reports => reports.Count)!.Entries();
    }

    private static SaveInterestEntry? TryEntry(
        MappedFile save,
        long row,
        EntryFormat format,
        Func<uint, bool> isKnownTeam)
    {
        // Bounds cover the most negative slot (SourceSlot) and the four bytes read at
        // ConstantSlot.
        if (row + format.SourceSlot < 0 || row + ConstantSlot + 4 > save.Length)
            return null;
        var personRow = save.U32(row);
        // The person row must be in 1..4,000,000, and the format's mark byte must equal 1.
        if (personRow is > MaxPersonRow or 0 || save[row + format.MarkSlot] != 1)
            return null;
        var team = save.U32(row + format.TeamSlot);
        if (!isKnownTeam(team))
            return null;
        if (DecodeDate(save.U32(row + format.DateSlot)) is not DateOnly date)
            return null;
        var verdict = (int)save.U32(row + ValueSlot);
        int? interest = verdict == NoVerdict ? null : verdict;
        if (interest is { } value && Math.Abs(value) > Scale)
            return null;
        // Only fm26 stores a kind byte; fm27 entries get 0.
        var kind = format.KindSlot is { } slot ? save[row + slot] : (byte)0;
        return new SaveInterestEntry(row, team, personRow, interest, date, save.U32(row + format.SourceSlot), kind);
    }

    private static DateOnly? DecodeDate(uint raw)
    {
        // The upper 16 bits hold the year and the low 9 bits the day of the year; bits 9–15 are
        // ignored. E.g. (2024 << 16) | 60 gives day 60 of a leap year, 29 Feb 2024.
        var year = (int)(raw >> 16);
        var day = (int)(raw & 0x1FF);
        if (year is < MinYear or > MaxYear || day < 1 || day > (DateTime.IsLeapYear(year) ? 366 : 365))
            return null;
        return new DateOnly(year, 1, 1).AddDays(day - 1);
    }
}
