/*
 * Checks the bubble chart's geometry: which points form the best trade-off frontier on two axes
 * read in opposite directions, and how bubble diameters scale with a size value. The frontier test
 * reads age lower-is-better and ability higher-is-better, and expects a tied point to stay on the
 * frontier. The size test expects diameters spread by area between the minimum and the maximum,
 * with a point without a size drawn below them all.
 */
using IxreVia.Contracts;
using IxreVia.ViewModels.Charts;
using IxreVia.ViewModels.Players;

namespace Program.Tests.ViewModels;

public class BubbleChartTests
{
    private static PlayerColumn Column(string property) => PlayerColumns.All.First(c => c.Property == property);

    private static PlayerChartPoint Point(long id, string name, int age, double ca, double? size = null) =>
        new(id, name, "Club", age, "ST", age, ca, size);

    [Fact]
    public void The_best_trade_offs_are_the_players_nobody_beats_on_both_axes_each_read_its_better_way()
    {
        // Age reads lower-is-better, ability higher-is-better.
        var spec = new PlayerChartSpec
        {
            X = Column(nameof(PlayerRow.Age)),
            Y = Column(nameof(PlayerRow.CurrentAbility)),
            Data = new PlayerChartResponse(
            [
                Point(1, "A", 20, 150),
                Point(2, "B", 25, 170),
                Point(3, "C", 23, 140), // A is younger and better
                Point(4, "D", 30, 170), // B is as good and younger
                Point(5, "E", 18, 120),
                Point(6, "F", 20, 150), // level with A: neither beats the other
            ], 6, 0, false),
            ShowFrontier = true,
        };

        // Indices into the points, in age order: E at 18, then A and F tied at 20, then B at 25.
        Assert.Equal([4, 0, 5, 1], spec.Plot().FrontierIndices());
        // The caption names the frontier in the same order, with the axis headers showing which
        // way each is read.
        Assert.EndsWith($"best trade-offs (lower {spec.X.Header} and higher {spec.Y.Header}, nobody beats them on both): E, A, F, B.", spec.Caption());
    }

    [Fact]
    public void Bubbles_are_sized_by_area_within_the_bounds_and_one_without_a_size_is_drawn_smallest()
    {
        var plot = new BubblePlot
        {
            X = new ChartAxis("Age", "Age", 0, true),
            Y = new ChartAxis("CA", "CA", 0),
            Size = new ChartAxis("PA", "PA", 0),
            Points =
            [
                new BubblePoint(1, "Low", "ST", "", 20, 100, 100),
                new BubblePoint(2, "High", "ST", "", 21, 110, 200),
                new BubblePoint(3, "Middle", "ST", "", 22, 120, 150),
                new BubblePoint(4, "None", "ST", "", 23, 130, null),
            ],
        };

        // Sizes run from 100 to 200, so the middle point's 150 sits halfway.
        var diameters = plot.Diameters();

        // The smallest size gets the minimum diameter and the largest the maximum.
        Assert.Equal(BubblePlot.MinDiameter, diameters[0], 6);
        Assert.Equal(BubblePlot.MaxDiameter, diameters[1], 6);
        // Halfway by figure is halfway by area, not by diameter.
        Assert.Equal(Math.Sqrt((BubblePlot.MinDiameter * BubblePlot.MinDiameter + BubblePlot.MaxDiameter * BubblePlot.MaxDiameter) / 2), diameters[2], 6);
        // A point with no size is drawn smaller than even the minimum of the sized ones.
        Assert.True(diameters[3] < diameters.Take(3).Min());
    }
}
