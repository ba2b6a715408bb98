using IxreVia.Contracts.Import;
using FMDatabase.Save;

namespace FMPlayerDb.Legends;

/// <summary>
/// Writes a built FM Legends staff into the save — and nothing else.
///
/// Every edit is verified by reading the written file back, and the save is only replaced, with
/// a backup, once all of them were found again.
/// </summary>
public static class LegendSaveWriter
{
    /// <summary>
    /// Writes <paramref name="placements"/> into the save at <paramref name="save"/>.
    /// Throws when nothing could be written at all, or when not every edit verified on the
    /// rewritten file.
    /// </summary>
    public static LegendWriteResult Apply(
        YouthIntakeSave save,
        IReadOnlyList<LegendPlacement> placements,
        IProgress<YouthIntakeProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(placements);

        var edits = new List<SaveByteEdit>();
        var outcomes = new List<LegendPlacementResult>();

        foreach (var placement in placements)
        {
            var host = save.PlayerByUid(placement.HostUid);
            if (host == null)
            {
                // Skipped and said about, rather than guessed: a write aimed at the wrong uid is a
                // silent corruption.
                outcomes.Add(new LegendPlacementResult(
                    placement.Name, placement.HostUid, Placed: false, HostName: "",
                    ["host not found, or his uid is claimed by more than one record — skipped " +
                     "rather than guessed, because a write aimed at the wrong record is silent corruption"]));
                continue;
            }

            var spec = new YouthPlayerEditSpec(
                placement.Attributes,
                placement.CurrentAbility,
                placement.PotentialAbility,
                placement.Positions,
                placement.Personality,
                placement.HeightCm,
                placement.TraitMask,
                placement.NameIds); // the host's availability is left exactly as it is

            // The host's byte edits go into the shared list, and the returned lines become this
            // placement's notes.
            var hostEdits = save.BuildPlayerEdits(host, spec, edits);
            var notes = new List<string>(hostEdits);

            if (placement.ReputationCap is { } cap)
            {
                // Capped, never floored.
                var edit = LiveReputation.ClampTo(host.Record, cap, $"{placement.HostUid} reputation");
                if (edit == null)
                {
                    notes.Add($"reputation already at or below {cap} — left alone");
                }
                else
                {
                    edits.Add(edit);
                    notes.Add($"reputation capped at {cap} (was {LiveReputation.Read(host.Record)})");
                }
            }

            outcomes.Add(new LegendPlacementResult(
                placement.Name, placement.HostUid, Placed: true, host.Name, notes));
        }

        // Skipped is derived as outcomes minus placed, so every placement counts once.
        var placed = outcomes.Count(r => r.Placed);
        // With no edits there is nothing to verify. An empty placement list also lands in the "no
        // host" message, because placed is then 0.
        if (edits.Count == 0)
        {
            throw new InvalidOperationException(placed == 0
                ? "No host could be resolved, so there is nothing to write."
                : "Every value already matched the hosts' records, so there is nothing to write.");
        }

        // The finally block deletes any partial file still on disk, so a throw from the engine or
        // a failed verification leaves only the untouched save and no stray sibling.
        var partialPath = save.SavePath + ".legends-partial";
        try
        {
            // The save's own engine, writing a sibling file first.
            var engine = save.ApplyGameDbEdits(edits, partialPath, progress);
            // All or nothing: a single edit not found again keeps the original save, rather than
            // swapping in a partly written one.
            if (engine.EditsVerified != engine.EditsWritten)
            {
                throw new InvalidOperationException(
                    $"Only {engine.EditsVerified} of {engine.EditsWritten} edits verified on the " +
                    "rewritten file, so the save was left untouched. Try again.");
            }

            // Reached only once every edit verified, so the backup is taken only for a save that
            // is actually replaced.
            var backup = SaveBackup.Replace(save.SavePath, partialPath);
            return new LegendWriteResult(
                save.SavePath, backup,
                placed, outcomes.Count - placed,
                engine.EditsWritten, engine.EditsVerified, outcomes, engine.Log);
        }
        finally
        {
            if (File.Exists(partialPath)) File.Delete(partialPath);
        }
    }

    /// <summary>Maps a position-knowledge lookup onto the 15 live slots.</summary>
    public static IReadOnlyList<int> PositionsFrom(IReadOnlyDictionary<string, int> byKey)
    {
        ArgumentNullException.ThrowIfNull(byKey);
        var positions = new int[15];
        for (var i = 0; i < YouthIntakeTransplant.PositionSlots.Length; i++)
        {
            var live = YouthIntakeTransplant.LiveSlot(i);
            // Live slots at 15 or above are dropped, and keys absent from the lookup leave their
            // slot at 0.
            if (live < positions.Length && byKey.TryGetValue(YouthIntakeTransplant.PositionSlots[i], out var value))
                positions[live] = value;
        }
        return positions;
    }
}
