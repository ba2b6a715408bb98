/*
 * Maps a save's youth intake snapshot to the intake page's DTO with IntakeSnapshotMapper.ToDto.
 * Unsigned and Boy build the smallest snapshot and players the mapper accepts. The tests check
 * candidate slots, nation, stage handling, and the need for reference tables when players are
 * present.
 */
using FMPlayerDb;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Intake;

namespace Program.Tests.FMPlayerDb;

/// <summary>What the youth intake page gets from a save's intake snapshot.</summary>
public sealed class IntakeSnapshotTests
{
    /// <summary>
    /// The snapshot is at the Unsigned stage with an empty pool, so the only candidates come from
    /// the players passed in.
    /// </summary>
    internal static SaveIntakeSnapshot Unsigned(params PostIntakePlayer[] players) =>
        new(SaveIntakeStage.Unsigned, "career.fm", "career", new DateOnly(2026, 3, 14), 7, DateTime.UnixEpoch,
            PoolCandidates: [], Players: players, "read");

    /// <summary>
    /// Every boy is 15, with 54 attributes all at 50, a current ability of 60 and a potential of
    /// 150. His NationId is 0 while RecordNationId is 44, so the tests can tell which of the two
    /// reaches the page.
    /// </summary>
    internal static PostIntakePlayer Boy(uint uid, string nation) => new(new IntakeIdentity(
        uid, "Boy " + uid, 15, nation, NationId: 0, "ST", false, new int[15], [.. Enumerable.Repeat(50, 54)],
        CurrentAbility: 60, PotentialAbility: 150, Source: "your save", RecordNationId: 44));

    [Fact]
    public void AnIntakeInTheSquadReachesThePageAsItsPlayersInTheirSlots()
    {
        // The dictionary places uid 6 in slot 9. Uid 5 has no entry and comes out in slot 0.
        var dto = IntakeSnapshotMapper.ToDto(Unsigned(Boy(5, "Somewhere"), Boy(6, "Elsewhere")),
            SaveIntakeService.RenderReference(0), openSave: null, new Dictionary<uint, int> { [6] = 9 });

        Assert.Equal(IntakeStage.Unsigned, dto.Stage);
        Assert.Equal([0, 9], dto.Candidates.Select(c => c.Slot));
        // The nation the save's record gives is the boy's nation in the game.
        Assert.Equal([44, 44], dto.Candidates.Select(c => c.NationId));
        Assert.Equal("Somewhere", dto.Candidates[0].Nation);
        Assert.Equal(4, dto.Candidates[0].Standouts.Count);
    }

    [Fact]
    public void OnlyPoolAndAnnouncedStagesCarryCandidates()
    {
        var nothing = SaveIntakeSnapshot.Nothing(SaveIntakeStage.InactiveSave, "promoted");
        // A player is put onto the Nothing snapshot with `with`. The empty candidate list
        // therefore comes from the InactiveSave stage, not from a lack of players.
        var dto = IntakeSnapshotMapper.ToDto(nothing with { Players = [Boy(5, "X")] }, null, null);

        Assert.Equal(IntakeStage.NoPool, dto.Stage);
        Assert.Empty(dto.Candidates);
        // Announced players without the reference tables cannot be named.
        Assert.Throws<ArgumentNullException>(() =>
            IntakeSnapshotMapper.ToDto(Unsigned(Boy(5, "X")), null, null));
    }
}
