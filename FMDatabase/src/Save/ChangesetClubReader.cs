/*
 * Builds a map from person unique id to club id out of club-property change records. The two save
 * overloads fetch those records through ChangeJournal and pass them to the enumerable overload,
 * which does all the filtering. A person seen with two different usable club ids is dropped.
 */
using FMDatabase.Changeset;

namespace FMDatabase.Save;

/// <summary>
/// Reads person to club assignments from the club records in a changeset.
/// People whose records name different clubs are left out of the result.
/// </summary>
public static class ChangesetClubReader
{
    public const string ClubProperty = "Pcti";

    public static Dictionary<uint, uint> Read(ReadOnlyMemory<byte> save)
    {
        var records = ChangeJournal.ReadPeople(save, record => record.Property == ClubProperty);
        return Read(records);
    }

    public static Dictionary<uint, uint> Read(MappedFile save)
    {
        var records = ChangeJournal.ReadPeople(save, record => record.Property == ClubProperty);
        return Read(records);
    }

    public static Dictionary<uint, uint> Read(IEnumerable<ChangeRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var assignments = new Dictionary<uint, uint>();
        var invalid = new HashSet<uint>();
        foreach (var record in records)
        {
            // Records whose unique id is not settled are skipped.
            if (record.Property != ClubProperty || !record.UniqueIdSettled)
            {
                continue;
            }

            if (record.NewValue.Fields is not { } fields || !fields.TryGetValue("Ttea", out var teaIds))
            {
                continue;
            }

            var clubId = teaIds.Low;
            // Zero and uint.MaxValue are skipped, so they never set a club or cause a conflict.
            if (clubId == uint.MaxValue || clubId == 0)
            {
                continue;
            }

            // A repeat of the same club changes nothing. Clubs 7 then 9 mark the person invalid,
            // while 7 stays stored until the end.
            if (assignments.TryGetValue(record.UniqueId, out var existing))
            {
                if (existing != clubId)
                {
                    invalid.Add(record.UniqueId);
                }

                continue;
            }

            assignments[record.UniqueId] = clubId;
        }

        // Removal waits until every record is read, so a later record with club 7 cannot add the
        // person back.
        foreach (var uniqueId in invalid)
        {
            assignments.Remove(uniqueId);
        }

        return assignments;
    }
}
