using FMDatabase;

namespace FMPlayerDb;

/// <summary>
/// How many people records make it through the import gates, in order, with a sample of
/// the records that fail each gate for a human to eyeball: every <see cref="BioRecord"/>
/// counts as a name block, then those with a resolvable unique-id slot, then those that
/// look like a plausible person.
/// </summary>
public sealed record ImportFunnel(
    long NameBlocks,
    long WithUidSlot,
    long Plausible,
    IReadOnlyList<string> ImplausibleSamples,
    IReadOnlyList<string> NoUidSlotSamples);

public static class ImportDiagnostics
{
    /// <summary>
    /// sampleLimit caps each sample list separately; the three counts are never capped. The counts
    /// always satisfy NameBlocks &gt;= WithUidSlot &gt;= Plausible.
    /// </summary>
    public static ImportFunnel Analyse(PeopleDatabase db, NameTables names, int sampleLimit = 10)
    {
        long nameBlocks = 0, withSlot = 0, plausible = 0;
        var impossible = new List<string>();
        var noSlot = new List<string>();

        foreach (BioRecord bio in db.EnumerateBioRecords())
        {
            // A foreach iteration variable cannot be passed by ref, so the record is copied first.
            // Later lines read this copy, after any change made by the resolver.
            BioRecord record = bio;
            nameBlocks++;
            (uint uniqueId, int startByte)? resolved = db.ResolveTechnicalStart(ref record, 1500);
            NameBlock name;
            if (resolved is null)
            {
                if (noSlot.Count < sampleLimit)
                {
                    // The name is copied to a local so it can be passed by ref to DisplayName.
                    name = record.Name;
                    noSlot.Add($"{names.DisplayName(ref name)}  @bio {record.BioStart}  " +
                               $"dob {record.DateOfBirth:yyyy-MM-dd}  nation {record.NationId}");
                }
                // A record without a unique-id slot counts only as a name block.
                continue;
            }

            withSlot++;
            PersonRecord person = db.At(resolved.Value.uniqueId, resolved.Value.startByte, record.BioStart);
            if (person.LooksLikeAPerson())
            {
                plausible++;
            }
            else if (impossible.Count < sampleLimit)
            {
                name = record.Name;
                impossible.Add($"{names.DisplayName(ref name)}  uid {resolved.Value.uniqueId}  " +
                               $"CA {person.CurrentAbility}  height {person.HeightCm}");
            }
        }

        return new ImportFunnel(nameBlocks, withSlot, plausible, impossible, noSlot);
    }
}
