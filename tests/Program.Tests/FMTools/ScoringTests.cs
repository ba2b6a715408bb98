using FMTools.Development;
using FMTools.MatchEngine;
using FMTools.Models.TacticScores;
using FMTools.Projection;

namespace FMToolsTests;

public class ScoringTests
{
    [Fact]
    public void MatchEngineScoresAPositionFromTheFlattenedAttributes()
    {
        var striker = MatchEngineProfileScorer.For("st")!;

        Assert.Equal(100, MatchEngineProfileScorer.Score100(striker, PlayerAttributesFlattener.Flatten(FMToolsSample.Attributes(20))));
        Assert.Equal(0, MatchEngineProfileScorer.Score100(striker, PlayerAttributesFlattener.Flatten(FMToolsSample.Attributes(1))));
        var middling = MatchEngineProfileScorer.Score100(striker, PlayerAttributesFlattener.Flatten(FMToolsSample.Attributes(12)));
        Assert.InRange(middling!.Value, 1, 99);

        // Hidden attributes (0) leave too little of the profile on record to score.
        Assert.Null(MatchEngineProfileScorer.Score100(striker, new Dictionary<AttributeType, int> { [AttributeType.Pace] = 15 }));
        Assert.Null(MatchEngineProfileScorer.For("XX"));
    }

    [Fact]
    public void SkillProfilesCarryTheirKeysAndFittedFamilies()
    {
        var goals = Fm26MatchEngineSkillProfiles.All[0];

        Assert.Equal("Goals", goals.Key);
        Assert.Equal("ME Goals", goals.DisplayName);
        Assert.Equal("CM", goals.For("DM")!.FittedFamily);
        Assert.Contains("Fitted to: Goals per 90.", goals.Tooltip("ST"));
    }

    [Fact]
    public void TacticScoreWeighsQuicknessAndTakesOffTheFloorPenalty()
    {
        var player = FMToolsSample.Player(15, "ST (C)");

        var score = Autumn4_5.CalculateScore(player);

        Assert.Equal(AutumnRoleFamily.Striker, score.RoleFamily);
        Assert.Equal(82, score.Overall);
        Assert.Equal(0, score.FloorPenalty);
        Assert.Empty(score.Warnings);

        // Stamina 3 misses its floor of 6 by three points: 12 off overall, which reads no stamina.
        player.Attributes.Physical.Stamina = 3;
        var penalised = Autumn4_5.CalculateScore(player);
        Assert.Equal(12, penalised.FloorPenalty);
        Assert.Equal(70, penalised.Overall);
        Assert.Single(penalised.Warnings);
    }

    [Fact]
    public void DevelopmentScoreBlendsTheDriversAndYouthAdaptability()
    {
        Assert.Equal(20, DevelopmentScoreCalculator.Score(new DevelopmentInputs(20, 20, 20, 20, 20, 1, 0, 0)));
        // Drivers all at 11 (Controversy 10 inverts to 11) sit at 10.53 on the 0-20 scale.
        Assert.Equal(11, DevelopmentScoreCalculator.Score(new DevelopmentInputs(11, 11, 11, 11, 11, 10, 0, 0)));
        // A fully adaptable 16-year-old closes a quarter of the gap to 20.
        Assert.Equal(10.526 + (20 - 10.526) * 0.25,
            DevelopmentScoreCalculator.Exact(new DevelopmentInputs(11, 11, 11, 11, 11, 10, 20, 16))!.Value, 2);
        // Professionalism alone is less than two thirds of the weight.
        Assert.Null(DevelopmentScoreCalculator.Score(new DevelopmentInputs(15, 0, 0, 0, 0, 0, 0, 0)));
    }
}
