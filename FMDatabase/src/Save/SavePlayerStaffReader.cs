using System;
using System.Collections.Generic;
using System.Linq;

namespace FMDatabase.Save;

/// <summary>The save's persisted staff attribute block for players that carry
/// one, together with their job-preferences block, projected onto the shape a
/// player's staff face takes.</summary>
public static class SavePlayerStaffReader
{
    /// <summary>The marker stored three bytes ahead of the person record for a
    /// person carrying a persisted staff block.</summary>
    public const byte PlayerStaffMarker = 3;

    /// <summary>The staff block's allocation length.</summary>
    private const int BlockLength = 108;

    /// <summary>How far ahead of the bio start the job-preferences block is
    /// searched for.</summary>
    private const int PreferencesReach = 400;

    /// <summary>The four bytes closing a staff block and a job-preferences
    /// run: 1, 0, the block length, role 7.</summary>
    private static ReadOnlySpan<byte> Tail => new byte[] { 1, 0, BlockLength, 7 };

    public static bool IsPlayerStaff(MappedFile save, LiveRecord record)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(record);
        // The bound check keeps the marker read inside the file for records within three bytes of
        // its start.
        return record.Offset >= PlayerStaffMarker
               && save[record.Offset - PlayerStaffMarker] == PlayerStaffMarker;
    }

    /// <summary>Decodes the staff face for every flagged player among the
    /// given pairs. Pairs without a UID or a bio, unflagged records and
    /// records whose block is not found are skipped.</summary>
    public static IReadOnlyList<SaveStaffMember> Read(
        MappedFile save, IReadOnlyList<(LiveRecord Record, LiveBio? Bio)> players)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(players);
        var list = new List<SaveStaffMember>();
        // The first save row per UID only.
        var seen = new HashSet<uint>();
        foreach (var (record, bio) in players)
        {
            // A UID is claimed after the flag check but before the block search, so a flagged UID
            // whose block is not found is not retried on a later pair.
            if (record.Uid is not { } uid || bio is not { } b
                || !IsPlayerStaff(save, record) || !seen.Add(uid))
                continue;
            // The block must end by the bio start: a record at 1000 and a bio at 1500 scan 1143
            // through 1392. A range that ends before it starts finds nothing.
            if (FindBlock(save, record.Offset + 143, b.BioStart - BlockLength)
                is not { } at)
                continue;
            // The tail sits at block bytes 100..103, so the opinion bytes come from at+104, at+106
            // and at+107.
            var tail = at + 72;
            list.Add(new SaveStaffMember(
                StaffId: save.U32(record.Offset - 11),
                Offset: at,
                HomeReputation: save.U16(at),
                CurrentReputation: save.U16(at + 2),
                WorldReputation: save.U16(at + 4),
                CurrentAbility: save.U16(at + 6),
                PotentialAbilityRaw: save.I16(at + 8),
                Formations: save.Slice(at + 10, 10).ToArray(),
                Attributes: save.Slice(at + 20, 52).ToArray(),
                CoachingSpecialism: save[tail + 34],
                PreferredJob: save[tail + 32],
                Name: b.Name,
                DateOfBirth: b.DateOfBirth,
                NationCode: b.NationCode,
                Personality: b.Personality,
                null,
                null,
                0,
                0,
                null,
                null,
                null,
                null,
                record.RecIndex,
                null,
                b.BioStart,
                JobPreferences: FindJobPreferences(save, b.BioStart - PreferencesReach, b.BioStart),
                FootballGame: save[tail + 35],
                PlayerUid: uid));
        }
        return list;
    }

    /// <summary>A job-preferences block is a 1 byte, fifteen bytes between 1
    /// and 20, a count byte of at most 32 and a zero, then four bytes per
    /// counted entry and seven more, closed by the tail. The first qualifying
    /// header in the range wins; its fifteen bytes are returned.</summary>
    internal static byte[]? FindJobPreferences(MappedFile save, long from, long to)
    {
        // Clamping keeps the header reads up to at+17 inside the file; the tail read is bounded
        // separately below.
        to = Math.Min(to, save.Length - 32);
        // The start can be negative when the bio lies within 400 bytes of the file start.
        for (var at = Math.Max(0, from); at < to; at++)
        {
            if (save[at] != 1 || save[at + 17] != 0 || save[at + 16] > 32)
                continue;
            var seven = true;
            for (var e = 1; e <= 15 && seven; e++)
            {
                var b = save[at + e];
                seven = b is >= 1 and <= 20;
            }
            // A count of 2 gives end = at+33, with the tail then filling at+33..at+36.
            var end = at + 18 + (4 * save[at + 16]) + 7;
            if (seven && end + 4 <= save.Length
                && save.Slice(end, 4).SequenceEqual(Tail))
                return save.Slice(at + 1, 15).ToArray();
        }
        return null;
    }

    /// <summary>The first 108-form block in the bounded scan range whose
    /// structure holds - byte 19 is 12, the tail at byte 100, three leading
    /// levels at most 10000 and a fourth at most 200, condition in [-10, 200],
    /// and bytes 20..71 at most 100.</summary>
    internal static long? FindBlock(MappedFile save, long from, long to)
    {
        // The bound is inclusive: the last candidate still has all 108 bytes inside the file.
        to = Math.Min(to, save.Length - BlockLength);
        for (var at = from; at <= to; at++)
        {
            // The single-field checks run before the 52-byte scan.
            if (save[at + 19] != 12 || !save.Slice(at + 100, 4).SequenceEqual(Tail)
                || save.U16(at) > 10000 || save.U16(at + 2) > 10000
                || save.U16(at + 4) > 10000 || save.U16(at + 6) > 200)
                continue;
            var condition = save.I16(at + 8);
            if (condition is < -10 or > 200)
                continue;
            var plausible = true;
            for (var i = 20; i < 72 && plausible; i++)
                plausible = save[at + i] <= 100;
            if (plausible)
                return at;
        }
        return null;
    }
}
