using FMPlayerDb;
using FMPlayerDbTests;
using IxreVia.Application.Players.Similarity;
using IxreVia.Contracts.Errors;
using IxreVia.Contracts.Players;

namespace Program.Tests.Application;

public class SimilarPlayersTests
{
    /// <summary>A target striker (1), a near twin at another club (2) and a goalkeeper (3).</summary>
    private static string Career() => QueryCareer.Create(c =>
    {
        ApplicationRows.Insert(c, ApplicationRows.Striker(1), ("MeAbility", 120));
        var near = ApplicationRows.Striker(2);
        near.ClubId = 20;
        near.Finishing = 13;
        ApplicationRows.Insert(c, near, ("MeAbility", 122));
        var keeper = ApplicationRows.Striker(3);
        keeper.PosStriker = 1;
        keeper.PosGoalkeeper = 20;
        ApplicationRows.Insert(c, keeper, ("MeAbility", 118));
    });

    [Fact]
    public void APlayerIsRankedAgainstThoseOfHisPositionsAndThePopulationIsBuiltOncePerFile()
    {
        using var query = new PlayerQuery(Career());
        var cache = new ShapePopulationCache();
        var finder = new SimilarPlayerFinder(cache);

        // The goalkeeper shares too little of the striker's positions to pass the positional gate.
        var page = finder.Find(query, 1, new SimilarPlayersRequest());
        Assert.Equal([2L], page.Players.Select(p => p.Row.UniqueId));
        Assert.Equal(1, page.CandidatesConsidered);

        // The population was built once for the file and is served until it is evicted.
        finder.Find(query, 2, new SimilarPlayersRequest());
        Assert.Equal(1, cache.Count);
        cache.Evict(query.DatabasePath);
        Assert.Equal(0, cache.Count);
    }

    [Fact]
    public void ASearchIsRefusedForBadSettingsAnUnknownPlayerOrAMissingProjection()
    {
        using var query = new PlayerQuery(Career());
        var finder = new SimilarPlayerFinder(new ShapePopulationCache());

        Assert.Throws<ValidationException>(() => finder.Find(query, 1, new SimilarPlayersRequest(Take: 0)));
        Assert.Throws<ValidationException>(() => finder.Find(query, 1, new SimilarPlayersRequest(PositionalThreshold: double.NaN)));
        Assert.Throws<ValidationException>(() => finder.Find(query, 1, new SimilarPlayersRequest(MinSharedTraits: 0)));
        Assert.Throws<ValidationException>(() => finder.Find(query, 1, new SimilarPlayersRequest(UseProjectedAttributes: true)));
        Assert.Throws<NotFoundException>(() => finder.Find(query, 99, new SimilarPlayersRequest()));
    }

    [Fact]
    public void ShapesAreComparedBySlotAndPositionsByTheirCosine()
    {
        float[] a = [2, 0, 1.5f, -1.2f];
        float[] b = [0, 0, 1.1f, -2f];
        bool[] slots = [true, true, true, false];

        // Deltas of 2 and 0 weighted 3 and 1: sqrt(12 / 4); a slot left out or weighted 0 does not count.
        Assert.Equal(Math.Sqrt(3), PlayerShape.Distance(a, b, slots[..2], [3, 1]), 6);
        Assert.Equal(2, PlayerShape.Distance(a, b, slots[..2], [1, 0]), 6);
        Assert.Equal(0, PlayerShape.Distance(a, b, new bool[4]));

        Assert.Equal(200 / (20 * Math.Sqrt(200)), PlayerShape.PositionalCosine([20, 0], [10, 10]), 6);
        Assert.Equal(0, PlayerShape.PositionalCosine([0, 0], [10, 10]));

        var signature = PlayerShape.Signature(a, slots);
        Assert.Equal([PlayerShape.Slots[0], PlayerShape.Slots[2]], signature.Strengths.Select(s => s.Attribute));
        Assert.Empty(signature.Weaknesses);

        // A strength both share is reported at the lower of the two; the largest gap leads the differences.
        var comparison = PlayerShape.Compare(a, b, slots);
        Assert.Equal((PlayerShape.Slots[2], 1.1), Assert.Single(comparison.SharedStrengths) is var s ? (s.Attribute, s.Sigmas) : default);
        Assert.Equal(PlayerShape.Slots[0], comparison.Differences[0].Attribute);
        Assert.Equal(-2, comparison.Differences[0].Delta, 6);
    }
}
