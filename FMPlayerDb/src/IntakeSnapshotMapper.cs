using System.Buffers.Binary;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Intake;
using FMDatabase.Save;

namespace FMPlayerDb;

/// <summary>
/// One wire snapshot from a <see cref="SaveIntakeSnapshot"/>. A pool snapshot carries the
/// capture's candidates, which have no per-candidate game id. An announced snapshot carries one
/// identity per announced career uid.
/// </summary>
public static class IntakeSnapshotMapper
{
    /// <param name="reference">Required for pool and announced snapshots; nations and nation codes.</param>
    /// <param name="snapshot">The opened snapshot.</param>
    /// <param name="openSave">
    /// The already-open save, when the caller opened one, so announced players can be joined
    /// with their live records for height, birth date, name ids and trait mask.
    /// </param>
    /// <param name="slotByUid">
    /// Slot for each announced uid. A uid missing from it takes its position in the list.
    /// </param>
    public static IntakeSnapshotDto ToDto(
        SaveIntakeSnapshot snapshot,
        IntakeReferenceData? reference,
        YouthIntakeSave? openSave,
        IReadOnlyDictionary<uint, int>? slotByUid = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The reference check sits inside the projection, so an empty pool or announced list never
        // throws, even without reference tables. Any other stage yields no candidates.
        List<IntakeCandidateDto> candidates = snapshot.Stage switch
        {
            SaveIntakeStage.Pool => snapshot.PoolCandidates
                .Select(c => FromPool(c, reference ?? throw new ArgumentNullException(nameof(reference), $"A {snapshot.Stage} intake needs the reference tables."))).ToList(),
            SaveIntakeStage.Announced or SaveIntakeStage.Unsigned
                => snapshot.Players.Select((p, i) => FromAnnounced(slotByUid is not null && slotByUid.TryGetValue(p.Uid, out var slot) ? slot : i, p, reference
                    ?? throw new ArgumentNullException(nameof(reference), $"A {snapshot.Stage} intake needs the reference tables."), openSave)).ToList(),
            _ => [],
        };
        return new IntakeSnapshotDto((IntakeStage)snapshot.Stage, snapshot.SaveName, snapshot.GameDate,
            snapshot.CareerId, snapshot.SaveStampUtc, snapshot.Explanation, candidates);
    }

    /// <summary>
    /// Pool candidates have no game id, so Uid is null, and personality, height and trait mask are
    /// never read for them.
    /// </summary>
    private static IntakeCandidateDto FromPool(IntakeCandidate candidate, IntakeReferenceData reference)
    {
        var attributes = Displayed(candidate.Attributes);
        // A code of zero takes the managed club's nation.
        var decoded = candidate.NationCode > 0 ? reference.NationCodes.NationId((uint)candidate.NationCode) : reference.ClubNationId;
        var nationId = decoded;
        // A nationality nothing maps back resolves to the club's.
        if (nationId == 0) nationId = reference.ClubNationId;
        // Counts as goalkeeper only when the first listed position is 20; an empty position list
        // never does.
        var positions = candidate.Positions;
        return new IntakeCandidateDto(
            Slot: candidate.Index,
            Uid: null,
            Name: candidate.Name,
            FirstNameId: candidate.FirstNameId,
            SurnameId: candidate.SurnameId,
            NationId: nationId,
            Nation: nationId == 0 ? null : reference.Nations.Name(nationId),
            BirthYear: candidate.BirthYear,
            BirthDayOfYear: candidate.BirthDayOfYear,
            CurrentAbility: candidate.CurrentAbility,
            PotentialAbility: candidate.PotentialAbility,
            Attributes: attributes,
            Positions: positions.ToArray(),
            Personality: null,
            HeightCm: null,
            TraitMask: null,
            PositionSummary: IntakeAges.PositionSummary(candidate.Positions),
            IsGoalkeeper: positions.Count > 0 && positions[0] == 20,
            Standouts: Standouts(attributes));
    }

    private static IntakeCandidateDto FromAnnounced(
        int slot,
        PostIntakePlayer player,
        IntakeReferenceData reference,
        YouthIntakeSave? openSave)
    {
        var seed = player.Identity;
        // Joined on the uid, so players with identical names don't match one another's record.
        var attributes = Displayed(seed.Attributes);
        // Without an open save both lookups are null, leaving name ids and birth fields at zero
        // and height and trait mask null.
        var candidate = openSave?.Candidates.FirstOrDefault(c => c.Uid == player.Uid);
        var bio = openSave?.BioOf(player.Uid);
        var nationId = seed.NationIdInGame;
        // A non-empty nation name from the seed wins over the lookup. Unlike pool candidates, a
        // nation id of zero does not fall back to the club's nation; the name stays null.
        var nation = seed.Nation.Length > 0 ? seed.Nation
            : nationId == 0 ? null : reference.Nations.Name(nationId);
        // The trait mask is the first eight bytes, when the record carries that many.
        var mask = bio?.TraitMaskBytes;
        // Read little-endian; any bytes past the first eight are ignored.
        var traitMask = mask is { Length: >= 8 }
            ? BinaryPrimitives.ReadUInt64LittleEndian(mask) : (ulong?)null;
        // The live record's height wins when positive, then the bio's; a zero or missing height on
        // both gives null.
        int? height = candidate?.Record.HeightCm > 0 ? candidate.Record.HeightCm : bio?.HeightCm is > 0 ? bio.Value.HeightCm : null;
        // Personality is kept only with at least eight values and trimmed to the first eight;
        // fewer gives null.
        return new IntakeCandidateDto(
            Slot: slot,
            Uid: player.Uid,
            Name: player.Name,
            FirstNameId: bio?.Name.FirstNameId ?? 0,
            SurnameId: bio?.Name.SurnameId ?? 0,
            NationId: nationId,
            Nation: nation,
            BirthYear: bio?.DateOfBirth?.Year ?? 0,
            BirthDayOfYear: bio?.DateOfBirth?.DayOfYear ?? 0,
            CurrentAbility: player.CurrentAbility,
            PotentialAbility: player.PotentialAbility,
            Attributes: attributes,
            Positions: seed.Positions.ToArray(),
            Personality: seed.Personality is { Count: >= 8 } p
                ? new List<int>(p.Take(8)) : null,
            HeightCm: height,
            TraitMask: traitMask,
            PositionSummary: seed.PositionSummary,
            IsGoalkeeper: seed.IsGoalkeeper,
            Standouts: Standouts(attributes));
    }

    /// <summary>Raw attribute values converted to their displayed scale.</summary>
    private static List<int> Displayed(IReadOnlyList<int> raw)
        => raw.Select(LiveRecordReader.ToDisplay).ToList();

    private static List<string> Standouts(IReadOnlyList<int> displayed)
        => IntakeStandouts.Standouts(displayed)
            .Select(chip => $"{chip.Key}: {chip.Value}")
            .ToList();
}
