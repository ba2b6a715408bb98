/*
 * Tests the youth reroll. A striker-rated record of flat attributes is rolled from ability 80 to
 * 95 with a fixed seed, and the result is checked for its position, its ability, its price against
 * the attribute cost table and whether it repeats. A record rated for no position must be refused
 * by both CanRoll and Roll.
 */
using FMTools.Builder;
using FMTools.Models;
using FMTools.Models.AllPositions;
using FMTools.Projection;

namespace FMToolsTests;

public class NewgenRollerTests
{
    // Fifteen ratings: GK, sweeper, DL, DC, DR, DM, ML, MC, MR, AML, AMC, AMR, ST, WBL, WBR.
    private static readonly int[] StrikerRatings = [1, 0, 1, 5, 1, 5, 8, 10, 8, 12, 15, 12, 20, 1, 1];

    private static int[] Block()
    {
        // Every slot starts at 10, giving a flat shape. The feet and injury proneness are then set
        // off that line so the test can see how the roll treats each of them.
        var block = Enumerable.Repeat(10, AttributeShapeModel.Slots.Length).ToArray();
        block[24] = 16; // strong (left) foot
        block[25] = 6;
        block[Array.IndexOf(AttributeShapeModel.Slots, "InjuryProneness")] = 12;
        return block;
    }

    /// <summary>
    /// Prices an attribute map as the sum of cost times value for each key that parses as an
    /// AttributeType at the given position. Keys that do not parse add nothing.
    /// </summary>
    private static double Price(Position position, IReadOnlyDictionary<string, int> attributes) =>
        attributes.Sum(pair => Enum.TryParse<AttributeType>(pair.Key, out var type)
            ? CaAttributeCostTable.Cost(position, type) * pair.Value
            : 0);

    [Fact]
    public void RerollsAYouthAtTheRolledAbilityAndPricesHimToIt()
    {
        var block = Block();
        var request = new NewgenRollRequest
        {
            PositionRatings = StrikerRatings,
            Attributes = block,
            CurrentAbility = 80,
            RolledCurrentAbility = 95,
            Seed = 7,
        };

        var roll = NewgenRoller.Roll(request);

        Assert.IsType<Striker>(roll.Position);
        Assert.Equal(95, roll.CurrentAbility);
        Assert.InRange(Math.Abs(roll.PriceDrift), 0, NewgenRoller.PriceTolerance);
        var before = AttributeShapeModel.Slots.Select((name, slot) => (name, block[slot]))
            .ToDictionary(p => p.name, p => p.Item2);
        // The rolled ability is 15 above the record's (95 less 80), so the rolled attributes must
        // price 15 higher than the originals, within half a point.
        Assert.Equal(Price(roll.Position, before) + 15, Price(roll.Position, roll.Attributes), 0.5);

        // The free attributes are spent; the feet, which ability does not price, are drawn around the
        // shape's line at ability 95 (10), not kept at the record's 16 and 6.
        Assert.Equal(NewgenRoller.FreeAttributeFloor, roll.Attributes["Determination"]);
        Assert.Equal(NewgenRoller.InjuryProneCap, roll.Attributes["InjuryProneness"]);
        Assert.All([roll.Attributes["LeftFoot"], roll.Attributes["RightFoot"]], foot => Assert.InRange(foot, 8, 12));

        // Rolling the same request again, with the same seed of 7, must give exactly the same
        // attributes.
        Assert.Equal(roll.Attributes, NewgenRoller.Roll(request).Attributes);
    }

    [Fact]
    public void ARecordRatedForNoPositionCannotBeRolled()
    {
        var unrated = new int[15];

        Assert.False(NewgenRoller.CanRoll(unrated));
        Assert.Throws<InvalidOperationException>(() => NewgenRoller.Roll(new NewgenRollRequest
        {
            PositionRatings = unrated,
            Attributes = Block(),
            CurrentAbility = 80,
            Seed = 1,
        }));
    }
}
