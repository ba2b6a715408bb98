/*
 * Queries the season list and chart through PlayerQuery over a career file holding one player and
 * three runs in player_season_stats. Each run has 900 minutes, so 2023/24 totals 900 minutes and 5
 * goals, and 2024/25 totals 1800 minutes and 10 goals over two stints. The tests cover per-season
 * lines, per-90 rates, summed and averaged aggregates, the season minimum, withholding of thinly
 * recorded figures, and chart points.
 */
using System.Data.Common;
using FMPlayerDb;
using IxreVia.Contracts;

namespace FMPlayerDbTests;

/// <summary>The season list and its chart, over a career file's season rows.</summary>
public sealed class QuerySeasonTests
{
    private static readonly string[] BothSeasons = ["2023/24", "2024/25"];

    /// <summary>One player over two seasons, the second in two runs; 10 km per 90 in every run.</summary>
    private static string Career(int kilometresX10PerRun = 1000) => QueryCareer.Create(c =>
    {
        QueryCareer.Player(c, 1, "Gil Forward", 25, 140, ("Club", "Rovers"));
        Run(c, "2023/24", 0, goals: 5, tackles: 9, kilometresX10PerRun);
        // The second season is two runs, stints 0 and 1, which the query adds into one line.
        Run(c, "2024/25", 0, goals: 4, tackles: 3, kilometresX10PerRun);
        Run(c, "2024/25", 1, goals: 6, tackles: 3, kilometresX10PerRun);
    });

    /// <summary>
    /// Every run is the overall scope with 900 minutes, 10 starts and 1 assist. Only goals, tackles
    /// and distance change between runs.
    /// </summary>
    private static void Run(DbConnection c, string season, int stint, int goals, int tackles, int kilometresX10) =>
        QueryCareer.Insert(c, "player_season_stats", ("PlayerUniqueId", 1), ("Season", season), ("Stint", stint),
            ("ScopeKey", "overall"), ("GameDate", "2025-05-01"), ("Minutes", 900), ("Starts", 10), ("Goals", goals),
            ("Assists", 1), ("TacklesCompleted", tackles), ("DistanceKilometresX10", kilometresX10));

    [Fact]
    public void EachSeasonIsALineOfItsRunsSummedAndPerNinetyOverItsMinutes()
    {
        using var query = new PlayerQuery(Career());

        // The sort is goals descending, so 2024/25 with 10 goals comes before 2023/24 with 5.
        var lines = query.QuerySeasonStats(new SeasonStatsFilter { Seasons = BothSeasons }, new SortSpec("Goals", true), 10);
        Assert.Equal(2, lines.TotalCount);
        // The 2024/25 line is both stints summed: 4 + 6 = 10 goals and 900 + 900 = 1800 minutes.
        Assert.Equal([("2024/25", 10.0, 1800.0), ("2023/24", 5.0, 900.0)], lines.Rows.Select(r => (r.Season, r.Goals!.Value, r.Minutes!.Value)));
        // A line that covers one season has SeasonCount 1 and carries the player's name and club.
        Assert.Equal(("Gil Forward", "Rovers", 1), (lines.Rows[0].Name, lines.Rows[0].Club, lines.Rows[0].SeasonCount));

        var perNinety = query.QuerySeasonStats(new SeasonStatsFilter { Seasons = ["2024/25"], PerNinety = true }, null, 10).Rows.Single();
        // Per 90, 10 goals over 1800 minutes is 10 / (1800 / 90) = 10 / 20 = 0.5.
        Assert.Equal(0.5, perNinety.Goals);
    }

    [Fact]
    public void AnAggregateCombinesTheSeasonsIntoOneLine()
    {
        using var query = new PlayerQuery(Career());

        // The sum is 5 + 10 = 15 goals over two seasons. The label joins the first and last season
        // with an en dash, and the line is not marked as averaged.
        var total = query.QuerySeasonStats(new SeasonStatsFilter { Seasons = BothSeasons, Aggregate = SeasonStatAggregator.Sum }, null, 10).Rows.Single();
        Assert.Equal((15.0, 2, "2023/24–2024/25", false), (total.Goals!.Value, total.SeasonCount, total.Season, total.IsAveraged));

        // The average is 15 goals over 2 seasons, which is 7.5, and the line is marked as
        // averaged.
        var average = query.QuerySeasonStats(new SeasonStatsFilter { Seasons = BothSeasons, AverageSeasons = true }, null, 10).Rows.Single();
        Assert.Equal((7.5, true), (average.Goals!.Value, average.IsAveraged));

        // Single-season lines never meet a two-season minimum; the combined line does.
        Assert.Empty(query.QuerySeasonStats(new SeasonStatsFilter { Seasons = BothSeasons, MinSeasons = 2 }, null, 10).Rows);
        // With Sum, the single combined line has SeasonCount 2, so it meets the minimum of 2.
        Assert.Single(query.QuerySeasonStats(new SeasonStatsFilter { Seasons = BothSeasons, MinSeasons = 2, Aggregate = SeasonStatAggregator.Sum }, null, 10).Rows);
    }

    [Fact]
    public void AFigureTheGameDropsOutsideFullRecordingShowsOnlyWhereEnoughWasRecorded()
    {
        // 10 km per 90 is a full recording; 1 km per 90 is a tenth of one.
        using var full = new PlayerQuery(Career(kilometresX10PerRun: 1000));
        // At 100 tenths per run the player covers 10 km over 900 minutes, which is 1 km per 90.
        using var thin = new PlayerQuery(Career(kilometresX10PerRun: 100));
        var filter = new SeasonStatsFilter { Seasons = ["2023/24"] };

        var recorded = full.QuerySeasonStats(filter, null, 10).Rows.Single();
        // When fully recorded, the 9 tackles show and the recorded share is 1.0.
        Assert.Equal((9.0, 1.0, 5.0), (recorded.TacklesCompleted!.Value, recorded.RecordedShare, recorded.Goals!.Value));
        var partial = thin.QuerySeasonStats(filter, null, 10).Rows.Single();
        // When thinly recorded, tackles are withheld as null but goals still read 5. The line is
        // flagged as partial detail and is not dropped.
        Assert.Equal((null, 5.0, true), (partial.TacklesCompleted, partial.Goals!.Value, partial.IsPartialDetail));
    }

    [Fact]
    public void TheChartPlotsEachSeasonLineOnTheTwoFields()
    {
        using var query = new PlayerQuery(Career());

        // X is goals and Y is assists. No filter on the seasons, so both lines match.
        var chart = query.ReadChartPoints(new SeasonStatChartRequest(new SeasonStatsFilter { Seasons = BothSeasons }, "Goals", "Assists"));
        Assert.Equal((2L, 0L, false), (chart.Matching, chart.MissingValues, chart.Truncated));
        // The points are (10, 2) for 2024/25, whose two runs have one assist each, and (5, 1) for
        // 2023/24.
        Assert.Equal([(10.0, 2.0), (5.0, 1.0)], chart.Points.OrderByDescending(p => p.X).Select(p => (p.X, p.Y)));
        // A stat name the query does not know is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => query.ReadChartPoints(new SeasonStatChartRequest(new SeasonStatsFilter(), "Goals", "NoSuchStat")));
    }
}
