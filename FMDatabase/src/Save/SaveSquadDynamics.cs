/*
 * Finds a managed first team's social-group block in a save and turns it into one row per player.
 * ReadManaged picks each club's TeamOrder 0 team and maps its player UIDs to row indices. Read
 * scans the save for that team's block and keeps the best-scoring candidate. Parse reads the four
 * groups after the chosen marker, then merges an influence-and-factor snapshot that ends exactly
 * where the block's date begins.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace FMDatabase.Save;

/// <summary>
/// One managed squad player's live squad-dynamics standing.
/// </summary>
public readonly record struct SquadDynamicsRow(
    uint UniqueId, uint TeamCode, int? SocialGroup, int? GroupPosition, int? Influence,
    IReadOnlyList<int>? Factors, DateOnly? ComputedOn);

/// <summary>
/// Reads a save's squad-dynamics block: row-indexed social-group assignments of a squad
/// team, plus the influence and source-factor snapshot that precedes it.
/// </summary>
public static class SaveSquadDynamicsReader
{
    /// <summary>
    /// Entries are 43 bytes: a 0x01 flag, a u32 influence at +1, a u32 player value at +5, a u32
    /// factor count at +9, and 15 signed 16-bit factors from +13. The snapshot header is 7 bytes.
    /// MaxGroup and MaxSnapshot bound counts so that random bytes are rejected.
    /// </summary>
    private const int Overlap = 64 * 1024;
    private const int Groups = 4, MaxGroup = 80, FactorCount = 15, EntrySize = 43, SnapshotHeader = 7;
    private const int MaxSnapshot = 80;

    /// <summary>Semicolon-free source-factor transport text.</summary>
    public static string? FactorText(IReadOnlyList<int>? factors) =>
        factors is null ? null : string.Join(",", factors.Select(f => f.ToString(CultureInfo.InvariantCulture)));

    /// <summary>ISO-8601 date text for a row or latest snapshot date.</summary>
    public static string? DateText(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Managed-squad facts for all first-team players. The team table order is the
    /// game's four-group order; live squad-data player UIDs resolve to table rows.
    /// </summary>
    public static IReadOnlyList<SquadDynamicsRow> ReadManaged(
        MappedFile save, IEnumerable<SaveClubSquads> managedClubs, PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(managedClubs);
        ArgumentNullException.ThrowIfNull(index);
        var rows = new List<SquadDynamicsRow>();
        // A club with no team of TeamOrder 0 yields null here, and OfType drops it, so that club
        // adds no rows.
        foreach (var first in managedClubs.Select(club => club.Teams.FirstOrDefault(t => t.TeamOrder == 0)).OfType<SaveSquadTeam>())
        {
            // UIDs that RowOf cannot map are dropped, so the set holds row indices only.
            var squad = first.PlayerUids.Select(index.RowOf).OfType<uint>().ToHashSet();
            rows.AddRange(Read(save, first.TeamCode, squad, index.ResolveRow));
        }

        return rows;
    }

    /// <summary>Reads one squad team entry and its live snapshot from a save.</summary>
    public static IReadOnlyList<SquadDynamicsRow> Read(
        MappedFile save, uint teamCode, IReadOnlySet<uint> squadRows, Func<uint, uint?> resolveRow)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(squadRows);
        ArgumentNullException.ThrowIfNull(resolveRow);
        // With no squad rows, no candidate could score, so the scan is skipped.
        if (squadRows.Count == 0)
        {
            return Array.Empty<SquadDynamicsRow>();
        }

        // The marker is a 0x01 byte followed by the little-endian team code, for example 01 2A 00
        // 00 00 for team 42.
        Span<byte> marker = stackalloc byte[5];
        marker[0] = 0x01;
        BinaryPrimitives.WriteUInt32LittleEndian(marker[1..], teamCode);
        (long Marker, int Members, uint Date)? champion = null;
        // A save may contain several same-team blocks. Choose the fullest player-date block;
        // equal count belongs to the later save date.
        foreach (var window in save.Windows(Overlap))
        {
            var bytes = window.Bytes.Span;
            for (var rel = 0; rel < window.ScanLength; rel++)
            {
                // A hit at or beyond ScanLength ends this window's search.
                var hit = bytes[rel..].IndexOf(marker);
                if (hit < 0 || rel + hit >= window.ScanLength)
                {
                    break;
                }

                // The loop's own increment then moves one byte past this hit, so the next search
                // starts after it.
                rel += hit;
                var position = window.Start + rel;
                // The position < 4 test comes after GroupScore, and it guards the date read at
                // position - 4.
                if (GroupScore(save, position, squadRows) is not { } members || position < 4)
                {
                    continue;
                }

                var encodedDate = save.U32(position - 4);
                if (FmDate.DecodeSlotted(encodedDate, 1900, 2100) is null)
                {
                    continue;
                }

                // The highest member count wins. On a tie the larger encoded date wins, so a count
                // of 18 dated later replaces an earlier 18.
                if (champion is null || members > champion.Value.Members || members == champion.Value.Members && encodedDate > champion.Value.Date)
                {
                    champion = (position, members, encodedDate);
                }
            }
        }

        return champion is { } block ? Parse(save, block.Marker, teamCode, resolveRow) : new List<SquadDynamicsRow>();
    }

    /// <summary>
    /// Returns the number of listed values found in squadRows, or null if the layout overruns the
    /// file, a group exceeds 80, or fewer than three quarters match. For example, 15 of 20 passes
    /// (60 &gt;= 60), but 14 of 20 fails.
    /// </summary>
    private static int? GroupScore(MappedFile save, long marker, IReadOnlySet<uint> squadRows)
    {
        var position = marker + 5; // marker plus the five-byte key.
        var total = 0;
        var squad = 0;
        for (var group = 0; group < Groups; group++)
        {
            if (position + 2 > save.Length)
            {
                return null;
            }

            var count = save.U16(position);
            position += 2;
            if (count > MaxGroup || position + count * 4L > save.Length)
            {
                return null;
            }

            for (var member = 0; member < count; member++)
            {
                if (squadRows.Contains(save.U32(position + member * 4L)))
                {
                    squad++;
                }
            }

            total += count;
            position += count * 4L;
        }

        // Values are compared against squadRows directly, without going through resolveRow.
        return total > 0 && squad * 4 >= total * 3 ? squad : null;
    }

    private static List<SquadDynamicsRow> Parse(
        MappedFile save, long marker, uint teamCode, Func<uint, uint?> resolveRow)
    {
        // The date u32 sits just before the marker, and the snapshot is found by searching
        // backwards from this same position.
        var position = marker - 4;
        var date = FmDate.DecodeSlotted(save.U32(position), 1900, 2100);
        var rows = new Dictionary<uint, SquadDynamicsRow>();
        var cursor = marker + 5;
        for (var group = 0; group < Groups; group++)
        {
            var count = save.U16(cursor);
            cursor += 2;
            for (var rank = 0; rank < count; rank++, cursor += 4) 
            {
                var raw = save.U32(cursor);
                var row = resolveRow(raw);
                if (row is null)
                {
                    continue; // absent from this scanned build; never invent an identity.
                }

                // Only the first occurrence of a row keeps its group and rank.
                if (!rows.ContainsKey(row.Value))
                {
                    rows[row.Value] = new SquadDynamicsRow(row.Value, teamCode, group, rank, null, null, date);
                }
            }
        }

        // Snapshot players absent from the groups still get a row, with a null group and position.
        foreach (var (raw, influence, factors) in Snapshot(save, position, resolveRow))
        {
            if (!rows.TryGetValue(raw, out var existing))
            {
                rows[raw] = new SquadDynamicsRow(raw, teamCode, null, null, influence, factors, date);
                continue;
            }

            rows[raw] = existing with { Influence = influence, Factors = factors };
        }

        // A null group sorts as 4, after groups 0 to 3, and a null position sorts last within its
        // group.
        return rows.Values
            .OrderBy(r => r.SocialGroup ?? 4)
            .ThenBy(r => r.GroupPosition ?? int.MaxValue)
            .ToList();
    }

    private static List<(uint UniqueId, int Influence, int[] Factors)> Snapshot(MappedFile save, long datePosition, Func<uint, uint?> resolveRow)
    {
        // Tries lengths 1 to 80 and takes the first whose header fits. For len 3, the header
        // starts at datePosition - 3*43 - 7 = datePosition - 136.
        for (var len = 1; len <= MaxSnapshot; len++)
        {
            var marker = datePosition - EntrySize * len - SnapshotHeader;
            if (marker < 0)
            {
                break;
            }

            // The header is the bytes 01 00 01 followed by a u32 equal to len.
            if (save[marker] != 0x01 || save[marker + 1] != 0x00 || save[marker + 2] != 0x01 ||
                save.U32(marker + 3) != (uint)len)
            {
                continue;
            }

            var parsed = new List<(uint, int, int[])>(len);
            var entry = marker + SnapshotHeader;
            for (var rank = 0; rank < len; rank++, entry += EntrySize)
            {
                // A bad entry abandons the whole snapshot without trying longer lengths.
                if (save[entry] != 0x01 || save.U32(entry + 9) != FactorCount)
                {
                    return [];
                }

                var factors = new int[FactorCount];
                for (var factor = 0; factor < FactorCount; factor++)
                {
                    factors[factor] = (short)save.U16(entry + 13 + factor * 2);
                }

                // Entries whose value does not resolve are skipped, but their 43 bytes are still
                // stepped over.
                if (resolveRow(save.U32(entry + 5)) is { } raw)
                {
                    parsed.Add((raw, (int)save.U32(entry + 1), factors));
                }
            }

            return parsed;
        }

        return [];
    }
}
