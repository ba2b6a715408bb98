/*
 * Exercises the player detail and squad scoring code on rows built by ApplicationRows.
 * PlayerDetailService.Build combines today's row, a likely price and an optional projected row
 * into current and projected position, role and match-engine scores. It takes the projected
 * ability separately and drops it when no projected row is given. LikelyPriceService prefers the
 * save's own transfer value over a model estimate based on the club's division reputation.
 * SquadProjection and SquadScoring score a mapped player against positions, and Footedness turns
 * two foot values into a label.
 */
using FMPlayerDbTests;
using IxreVia.Application.Players;
using IxreVia.Application.Squad;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using FMTools.Models.AllPositions;
using FMTools.Suitability;

namespace Program.Tests.Application;

public class PlayerDetailTests
{
    [Fact]
    public void DetailScoresHimTodayAndAtHisProjection()
    {
        // Today's row carries 131 in the striker effective-ability column, and the match-engine
        // assertions below read it back as Now.EffectiveCaNow.
        var row = ApplicationRows.Striker();
        row.MeEffCaNowST = 131;
        // The projection is a striker at level 13 with a height of 181; the assertions show that
        // only its attributes, not its height, reach the projected player.
        var projected = ApplicationRows.Striker(level: 13);
        projected.HeightCm = 181;
        var price = new LikelyPriceDto(row.UniqueId, 1_000_000, true, "Model", []);

        var detail = new PlayerDetailService().Build(row, price, projected, projectedAbility: 150);

        Assert.Same(row, detail.Player);
        Assert.Same(price, detail.LikelyPrice);
        Assert.False(detail.ProjectionWithheld);
        Assert.Equal(150, detail.ProjectedAbility);
        // The projection is today's row with the projected attributes and ability swapped in.
        Assert.Equal(150, detail.Projected.CurrentAbility);
        Assert.Equal(13, detail.Projected.Passing);
        // Height stays at today's 178 even though the projected row says 181; ProjectedHeight
        // holds 178 first and 181 in its other three fields.
        Assert.Equal(178, detail.Projected.HeightCm);
        Assert.Equal(new ProjectedHeightDto(178, 181, 181, 181), detail.ProjectedHeight);

        // Positions come out sorted by descending assignment score.
        Assert.Equal(detail.Positions.OrderByDescending(p => p.AssignmentScore).Select(p => p.PositionKey),
            detail.Positions.Select(p => p.PositionKey));
        var striker = detail.Positions.Single(p => p.PositionKey == "ST");
        var strikerLater = detail.ProjectedPositions.Single(p => p.PositionKey == "ST");
        // The level-13 attributes lift the projected striker score above today's.
        Assert.True(strikerLater.AssignmentScore > striker.AssignmentScore);
        Assert.NotEmpty(striker.InPossession);
        Assert.All(striker.InPossession, role => Assert.Equal(ScoringPhase.InPossession, role.Phase));

        // Now takes its ability of 120 from today's row and its effective 131 from MeEffCaNowST;
        // Future takes the 150 passed as projectedAbility.
        var engine = detail.MatchEngine.Single(m => m.PositionKey == "ST");
        Assert.True(engine.Future.Raw > engine.Now.Raw);
        Assert.Equal(131, engine.Now.EffectiveCaNow);
        Assert.Equal(120, engine.Now.CurrentAbility);
        Assert.Equal(150, engine.Future.CurrentAbility);
    }

    [Fact]
    public void TheLikelyPriceIsTheSavesOwnOrAnEstimateAtHisDivisionsReputation()
    {
        // A one-division career: club 7 plays in division 3, whose reputation of 6500 feeds the
        // model estimate.
        var path = QueryCareer.Create(c =>
        {
            QueryCareer.Insert(c, "competitions", ("Id", 3), ("Ordinal", 3), ("Name", "Test League"), ("Reputation", 6500));
            QueryCareer.Insert(c, "club_state", ("ClubId", 7), ("DivisionId", 3));
        });
        var row = new PlayerRow { UniqueId = 5, Age = 25, WorldReputation = 5000, CurrentAbility = 140, ClubId = 7, IsInLoadedLeague = true };
        var meta = new Dictionary<string, string> { ["SaveGameDate"] = "2026-03-14" };

        // With no save value on the row, the price is a model estimate, and its reasons quote the
        // division reputation with a thousands separator.
        var estimate = LikelyPriceService.Estimate(path, row, meta);
        Assert.Equal((5L, true, "Model"), (estimate.UniqueId, estimate.IsEstimate, estimate.Basis));
        Assert.True(estimate.AskingPriceGbp > 0);
        Assert.Contains("Division reputation 6,500", estimate.Reasons);

        // Once the row carries the save's own transfer value, that value is returned as it is and
        // marked as not an estimate.
        row.SaveTransferValueGbp = 2_000_000;
        var fromSave = LikelyPriceService.Estimate(path, row, meta);
        Assert.Equal((2_000_000L, false, "SaveValue"), (fromSave.AskingPriceGbp!.Value, fromSave.IsEstimate, fromSave.Basis));
    }

    [Fact]
    public void WithoutAProjectionNothingIsProjectedAndASnapshotKeepsOnlyItsOwnScores()
    {
        var row = ApplicationRows.Striker();
        row.MeEffCaNowST = 131;
        row.MeAbility = 140;

        // With no projected row, the 150 passed as projected ability becomes 0, and every
        // match-engine entry has a null Future.
        var detail = new PlayerDetailService().Build(row, null!, null, projectedAbility: 150);
        Assert.Null(detail.Projected);
        Assert.Equal(0, detail.ProjectedAbility);
        Assert.Empty(detail.ProjectedPositions);
        Assert.All(detail.MatchEngine, m => Assert.Null(m.Future));

        // WithoutDerivedColumns returns a new row that keeps stored columns such as MeEffCaNowST
        // and the attributes but clears MeAbility, leaving the source row's 140 in place.
        var stored = PlayerDetailService.WithoutDerivedColumns(row);
        Assert.NotSame(row, stored);
        Assert.Equal(131, stored.MeEffCaNowST);
        Assert.Null(stored.MeAbility);
        Assert.Equal(140, row.MeAbility);
        Assert.Equal(row.Finishing, stored.Finishing);
    }

    [Fact]
    public void SquadScoresReadTheLiveAndTheProjectedPlayerAlike()
    {
        var row = ApplicationRows.Striker();
        row.MeEffCaNowST = 131;
        row.MeEffCaST = 135;
        row.MeEffCaNowCB = 90;
        var player = PlayerRowMapper.ToFoundPlayer(row);
        // FromStored with a projected row and no ability marks the player as projected while
        // keeping his current ability of 120.
        var now = SquadProjection.Current(player);
        var later = SquadProjection.FromStored(player, ApplicationRows.Striker(level: 13), null);

        var striker = new Striker();
        var atStriker = SquadScoring.PositionScore(player, now.Attributes, striker, RolePhase.InPossession);
        Assert.True(atStriker > SquadScoring.PositionScore(player, now.Attributes, new Goalkeeper(), RolePhase.InPossession));
        Assert.True(later.IsProjected);
        Assert.Equal(120, later.CurrentAbility);
        Assert.True(SquadScoring.PositionScore(player, later.Attributes, striker, RolePhase.InPossession) > atStriker);
        Assert.Equal(atStriker, SquadScoring.RoleScore(player, now.Attributes, striker, null, RolePhase.InPossession));
        // A projected ability alone, with no projected row, does not make a projection.
        Assert.False(SquadProjection.FromStored(player, null, 150).IsProjected);

        // EffectiveCa reads the Now column (131), EffectiveCaIfFamiliar reads the plain column
        // (135), and BestEffectiveCa picks ST at 131 over CB at 90; a null row gives null.
        Assert.Equal(131, SquadScoring.EffectiveCa(row, striker));
        Assert.Equal(135, SquadScoring.EffectiveCaIfFamiliar(row, striker));
        Assert.Equal(("ST", 131), SquadScoring.BestEffectiveCa(row));
        Assert.Null(SquadScoring.EffectiveCa(null, striker));
        // The weekly wage is formatted in pounds with a thousands separator and a p/w suffix.
        Assert.Equal("£1,500 p/w", PlayerRowMapper.ToFoundPlayer(new PlayerRow { WageGbpPerWeek = 1500 }).Wage);
    }

    [Fact]
    public void FootednessNamesTheFootThatDoesTheWork()
    {
        // The five cases pin Footedness down: 15 and 18 give Both; a higher second value (14, 20)
        // gives Right; a higher first value (19, 9) gives Left; a tie at 10 gives Right; two zeros
        // give an empty label.
        Assert.Equal("Both", SquadScoring.Footedness(15, 18));
        Assert.Equal("Right", SquadScoring.Footedness(14, 20));
        Assert.Equal("Left", SquadScoring.Footedness(19, 9));
        Assert.Equal("Right", SquadScoring.Footedness(10, 10));
        Assert.Equal("", SquadScoring.Footedness(0, 0));
    }
}
