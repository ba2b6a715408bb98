/*
 * Checks how AmbitionEvaluator states a balance floor of 10 million for the 2025 season, and a
 * league finish goal, from a set of facts: the game date, the current balance and the season
 * checkpoints. While the season is open, the live balance decides. Once it is over, the last
 * checkpoint of the judged season decides, not the current balance. A goal spanning seasons is
 * judged on its end season, and a season saved without a league position cannot tell the finish.
 */
using IxreVia.ViewModels.Ambitions;

namespace Program.Tests.ViewModels;

public class AmbitionStateTests
{
    private static readonly Ambition KeepBalanceAbove10M = new()
    {
        Kind = AmbitionKind.BalanceAbove,
        Period = AmbitionPeriod.ThisSeason,
        SetSeason = 2025,
        Value = 10_000_000,
    };

    /// <summary>
    /// Only the game date, the balance and the checkpoints vary; the season is 2025 and the other
    /// facts are empty or null.
    /// </summary>
    private static AmbitionFacts Facts(DateOnly today, long? balance, params AmbitionCheckpoint[] checkpoints) =>
        new(today, [], null!, null!, [], balance, checkpoints, 2025);

    [Theory]
    [InlineData(15_000_000L, AmbitionState.OnTrack)]
    [InlineData(11_000_000L, AmbitionState.AtRisk)]
    [InlineData(8_000_000L, AmbitionState.Over)]
    [InlineData(null, AmbitionState.CantTell)]
    public void A_balance_floor_reads_against_the_balance_while_the_season_is_open(long? balance, AmbitionState expected)
    {
        // Mid-season: 15 million is on track, 11 million, just above the floor, is at risk, 8
        // million below it is over, and no balance can't tell.
        var verdict = AmbitionEvaluator.Evaluate(KeepBalanceAbove10M, Facts(new DateOnly(2026, 1, 10), balance));

        Assert.Equal(expected, verdict.State);
    }

    [Theory]
    [InlineData(8_000_000L, AmbitionState.Missed)]
    [InlineData(12_000_000L, AmbitionState.Met)]
    public void Once_the_season_is_over_its_last_read_decides(long lastBalance, AmbitionState expected)
    {
        // The current balance of 50 million does not decide: the season's later checkpoint does,
        // the earlier 20 million reading being passed over.
        var facts = Facts(new DateOnly(2026, 8, 1), 50_000_000,
            new AmbitionCheckpoint { Season = 2025, GameDate = new DateOnly(2026, 3, 1), BalanceGbp = 20_000_000 },
            new AmbitionCheckpoint { Season = 2025, GameDate = new DateOnly(2026, 6, 1), BalanceGbp = lastBalance });

        Assert.Equal(expected, AmbitionEvaluator.Evaluate(KeepBalanceAbove10M, facts).State);
    }

    [Fact]
    public void A_period_over_several_seasons_is_judged_on_its_end_season()
    {
        var byNextSeason = new Ambition { Kind = AmbitionKind.BalanceAbove, Period = AmbitionPeriod.BySeason, SetSeason = 2024, BySeason = 2025, Value = 10_000_000 };
        // The 2024 checkpoint of 20 million would pass, but the end season's 8 million misses the
        // floor.
        var facts = Facts(new DateOnly(2026, 8, 1), 50_000_000,
            new AmbitionCheckpoint { Season = 2024, GameDate = new DateOnly(2025, 6, 1), BalanceGbp = 20_000_000 },
            new AmbitionCheckpoint { Season = 2025, GameDate = new DateOnly(2026, 6, 1), BalanceGbp = 8_000_000 });

        Assert.Equal(AmbitionState.Missed, AmbitionEvaluator.Evaluate(byNextSeason, facts).State);
    }

    [Fact]
    public void A_finished_season_saved_without_a_league_position_cannot_tell_the_finish()
    {
        var topFour = new Ambition { Kind = AmbitionKind.LeagueFinish, Period = AmbitionPeriod.ThisSeason, SetSeason = 2025, Value = 4 };
        // The checkpoint has a balance but no league position, so a top-four finish cannot be
        // judged.
        var facts = Facts(new DateOnly(2026, 8, 1), null,
            new AmbitionCheckpoint { Season = 2025, GameDate = new DateOnly(2026, 6, 1), BalanceGbp = 20_000_000 });

        Assert.Equal(AmbitionState.CantTell, AmbitionEvaluator.Evaluate(topFour, facts).State);
    }
}
