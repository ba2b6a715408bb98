using System;
using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>The save's person-to-person relationship entries projected onto
/// rows. The kept entries are read edges (Kind 3) and membership (Kind 8 with
/// Type 9 or 14). A read edge carries the resolved target row; a membership
/// carries the target's nation when it has one.</summary>
public static class SavePersonRelationshipReader
{
    // Kind 8 is kept only for the management classes: 9 LOCAL teams and
    // 14 INTERNATIONAL.
    private static bool IsKept(PersonRelationship entry)
        => entry.Kind == 3
           || (entry.Kind == 8 && entry.Type is 9 or 14);

    /// <summary>
    /// As an iterator, the argument checks below run only when enumeration starts, not at the call.
    /// </summary>
    public static IEnumerable<PersonRelationshipRow> Rows(
        MappedFile save,
        IReadOnlyList<LiveRecord> records,
        IReadOnlyList<LiveBio?> bios,
        Func<uint, uint?> resolveRow,
        NationIndex nations,
        PersonRecordLayout layout,
        Func<uint, bool> keep)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(bios);
        ArgumentNullException.ThrowIfNull(resolveRow);
        ArgumentNullException.ThrowIfNull(nations);
        ArgumentNullException.ThrowIfNull(keep);
        var seen = new HashSet<uint>();
        for (var i = 0; i < records.Count; i++)
        {
            // bios runs parallel to records. The UID is claimed last, so a record without a bio
            // leaves a later record with the same UID free to emit it.
            if (records[i].Uid is not { } uid || bios[i] is not { } bio || !keep(uid) || !seen.Add(uid))
                continue;
            // Decoded once per person.
            var graph = PersonRelationships.Read(save, bio.BioStart, layout);
            for (var position = 0; position < graph.Count; position++)
            {
                var entry = graph[position];
                if (!IsKept(entry))
                    continue;
                var isIndex = entry.Kind == 3;
                var nation = isIndex ? 0 : nations.NationId(entry.TargetOrdinal);
                // Position counts every decoded entry, skipped ones included, so one person's
                // positions can have gaps. A nation id of 0 is stored as null.
                yield return new PersonRelationshipRow(
                    uid, position, entry.Kind, entry.Type,
                    isIndex ? resolveRow(entry.TargetOrdinal) : null,
                    isIndex || nation == 0 ? null : nation,
                    entry.Level, entry.NationalityInfo, entry.Payload);
            }
        }
    }
}
