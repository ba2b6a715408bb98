/*
 * Turns an intake instruction into save edits by matching each edit's uid against the players in a
 * save snapshot. Resolve builds a uid lookup, converts matched edits through ToSaveEdit and
 * collects unmatched ones as readable labels. ToSaveEdit builds an IntakeChange stamped with the
 * current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Import;

public static class IntakeInstructionEdits
{
    public sealed record Resolved(
        IReadOnlyList<SaveIntakeEdit> Edits,
        IReadOnlyList<string> Missing);

    public static Resolved Resolve(IntakeInstruction instruction, SaveIntakeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentNullException.ThrowIfNull(snapshot);

        // ToDictionary throws if the snapshot holds two players with the same uid.
        var players = snapshot.Players.ToDictionary(p => p.Uid);
        var edits = new List<SaveIntakeEdit>(instruction.Edits.Count);
        var missing = new List<string>();
        foreach (var dto in instruction.Edits)
        {
            if (!players.TryGetValue(dto.Uid, out var player))
            {
                // An edit with no matching player is reported in Missing, not thrown, so the
                // remaining edits still resolve.
                missing.Add($"{dto.Name} (uid {dto.Uid})");
                continue;
            }
            // The save name comes from the instruction and the career id from the snapshot.
            edits.Add(ToSaveEdit(dto, player, instruction.SaveName, snapshot.CareerId));
        }
        return new Resolved(edits, missing);
    }

    public static SaveIntakeEdit ToSaveEdit(
        IntakeEditDto edit, PostIntakePlayer player, string saveName, uint careerId)
    {
        ArgumentNullException.ThrowIfNull(edit);
        ArgumentNullException.ThrowIfNull(player);

        // In the change below, an empty edit name falls back to the snapshot player's name.
        var slot = edit.Slot;
        var change = new IntakeChange(
            slot,
            [.. edit.Choices.Select(c => new IntakeChoice(c.Kind, c.Summary, c.Details, c.Legend))],
            DateTime.UtcNow,
            edit.Name.Length > 0 ? edit.Name : player.Name,
            edit.BirthYear,
            edit.BirthDayOfYear,
            edit.CurrentAbility,
            edit.PotentialAbility,
            edit.Attributes,
            edit.Personality,
            edit.Determination,
            edit.ImportantMatches,
            edit.HeightCm,
            edit.TraitMask,
            edit.NationId,
            saveName,
            null,
            null,
            edit.Positions,
            null,
            edit.Uid,
            0,
            null,
            edit.Legend,
            careerId);

        // The rename ids are carried beside the change, not inside it.
        return new SaveIntakeEdit(edit.Uid, change, edit.RenameFirstNameId, edit.RenameSurnameId);
    }
}
