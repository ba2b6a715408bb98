/*
 * Tests position suitability scoring. It covers how stored position ratings map to familiarity
 * bands and a score multiplier, and how familiarity is inferred from the position text when no
 * ratings are stored. It also covers how goalkeeper attributes are resolved, how position text
 * parses, and how these combine into per-position summaries for a player with flat attributes.
 */
using FMReader.Models;
using FMTools.Models.AllPositions;
using FMTools.Models.Attributes;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMToolsTests;

public class SuitabilityTests
{
    [Fact]
    public void ScoresAKnownPlayerAcrossPositionsWithHisStoredFamiliarity()
    {
        // Every attribute 15 makes every role's natural score 15/20; the ratings make him a natural
        // striker and a competent (rating 12, the band centre) centre-back.
        var player = FMToolsSample.Player(15, "ST (C)", new PositionRatings { Striker = 20, DefenderCentre = 12 });

        var summaries = PlayerSuitabilityService.ScoreAllPositions(player);

        // Nine positions are scored, with the striker and the centre-back among them.
        Assert.Equal(9, summaries.Count);
        var striker = summaries.Single(s => s.PositionId == nameof(Striker));
        Assert.Equal("Striker", striker.PositionDisplayName);
        Assert.Contains(striker.InPossessionResults, r => r.RoleDisplayName == "Deep Lying Forward");
        Assert.Equal(FamiliarityBand.Natural, striker.Familiarity.Band);
        Assert.All(striker.InPossessionResults.Concat(striker.OutOfPossessionResults), r =>
        {
            Assert.Equal(15.0, r.AttributeScore20);
            // Natural familiarity leaves the score unchanged, so 15 of 20 becomes 75 of 100.
            Assert.Equal(75.0, r.AdjustedScore100);
            Assert.Equal(3.5, r.EstimatedStars);
        });
        Assert.Equal(75.0, striker.AssignmentScore100);

        var centreBack = summaries.Single(s => s.PositionId == nameof(CentralDefender));
        Assert.Equal(FamiliarityBand.Competent, centreBack.Familiarity.Band);
        // Rating 12 is the Competent centre, so its multiplier is 0.91. That gives 75 × 0.91 =
        // 68.25, shown as 68.3, while the projected natural score stays at 75.
        Assert.Equal(0.91, centreBack.BestInPossession!.FamiliarityMultiplier, 10);
        Assert.Equal(68.3, centreBack.BestInPossession.AdjustedScore100);
        Assert.Equal(75.0, centreBack.BestInPossession.ProjectedNaturalScore100);

        // The best position goes to the striker, whose 75 beats the centre-back's 68.3.
        Assert.Equal(nameof(Striker), PlayerSuitabilityService.GetBestPosition(player)!.PositionId);
    }

    [Fact]
    public void GoalkeepersReadFirstTouchAndPassingFromTheGoalkeepingPack()
    {
        var attributes = FMToolsSample.Attributes(10);
        attributes.Goalkeeping!.Passing = 18;

        // In the goalkeeper domain Passing is read from the goalkeeping group (18); outside it the
        // technical Passing (10) is read. A name that no group holds gives null.
        Assert.Equal(18, PlayerAttributeResolver.Resolve(attributes, "Passing", goalkeeperDomain: true));
        Assert.Equal(10, PlayerAttributeResolver.Resolve(attributes, "Passing", goalkeeperDomain: false));
        Assert.Null(PlayerAttributeResolver.Resolve(attributes, "Speed", goalkeeperDomain: false));
    }

    [Fact]
    public void StoredRatingsMapOntoBandsAndInterpolateTheMultiplier()
    {
        // The band edges fall between 4 and 5 and between 14 and 15, and rating 20 is Natural.
        Assert.Equal(FamiliarityBand.Ineffectual, PositionRatingFamiliarity.Band(4));
        Assert.Equal(FamiliarityBand.Unconvincing, PositionRatingFamiliarity.Band(5));
        Assert.Equal(FamiliarityBand.Competent, PositionRatingFamiliarity.Band(14));
        Assert.Equal(FamiliarityBand.Accomplished, PositionRatingFamiliarity.Band(15));
        Assert.Equal(FamiliarityBand.Natural, PositionRatingFamiliarity.Band(20));

        var profile = SuitabilityScoringProfile.Baseline;
        // Halfway between the Competent (12) and Accomplished (17) centres.
        Assert.Equal(0.94, profile.FamiliarityMultiplier(14.5), 10);
        // A rating of 1 gives a multiplier of 0.5. A rating of 25, past the top of the scale,
        // resolves to a value whose multiplier is 1.0.
        Assert.Equal(0.5, profile.FamiliarityMultiplier(1.0), 10);
        Assert.Equal(1.0, profile.FamiliarityMultiplier(PositionRatingFamiliarity.Resolve(25)), 10);
    }

    [Fact]
    public void WithoutStoredRatingsFamiliarityIsInferredFromThePositionText()
    {
        var striker = new Striker();

        // Empty ratings count the same as no ratings, so the band comes from the position text and
        // is marked as inferred.
        var listedFirst = PlayerSuitabilityService.ResolveFamiliarity("ST (C), AM (L)", new PositionRatings(), striker);
        Assert.Equal(FamiliarityBand.Natural, listedFirst.Band);
        Assert.True(listedFirst.IsInferred);

        // The striker is Accomplished when ST is listed after another position, Unconvincing for
        // AM (C), Ineffectual for a goalkeeper, and Competent when there is no text at all.
        Assert.Equal(FamiliarityBand.Accomplished,
            PlayerSuitabilityService.ResolveFamiliarity("AM (L), ST (C)", null, striker).Band);
        Assert.Equal(FamiliarityBand.Unconvincing,
            PlayerSuitabilityService.ResolveFamiliarity("AM (C)", null, striker).Band);
        Assert.Equal(FamiliarityBand.Ineffectual,
            PlayerSuitabilityService.ResolveFamiliarity("GK", null, striker).Band);
        Assert.Equal(FamiliarityBand.Competent,
            PlayerSuitabilityService.ResolveFamiliarity(null, null, striker).Band);
    }

    [Fact]
    public void PositionTextParsesToTheClosestPosition()
    {
        // Both flanks of defence read as a full back, but adding the centre makes a central
        // defender, and the exact match returns no note.
        Assert.IsType<FullBack>(PlayerPositionParser.Parse("D (RL)", out var note));
        Assert.Null(note);
        Assert.IsType<CentralDefender>(PlayerPositionParser.Parse("D (RLC)", out _));
        Assert.IsType<Winger>(PlayerPositionParser.Parse("AM (L), ST (C)", out _));
        Assert.IsType<WingBack>(PlayerPositionParser.Parse("Wing-Back (R)", out _));

        // Sweeper has no exact match, so it falls back to central midfielder and returns a note.
        Assert.IsType<CentralMidfielder>(PlayerPositionParser.Parse("Sweeper", out note));
        Assert.NotNull(note);

        // Three entries give two positions: M (L) and AM (R) both read as a winger, and the
        // trailing comma adds no entry.
        var all = PlayerPositionParser.ParseAll("M (L), AM (R), ST (C),");
        Assert.Equal([typeof(Winger), typeof(Striker)], all.Select(p => p.GetType()));
    }
}
