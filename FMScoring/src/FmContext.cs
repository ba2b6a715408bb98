using System;
using System.Collections.Generic;
using System.Linq;
using FMDatabase;

namespace FMScoring;

/// One club a player might move to, with its measured squad.
public sealed record FmInterestClub(
    uint ClubId,
    int? DivisionTier,
    int? NationId,
    IReadOnlyList<int> OutfieldAbility,
    IReadOnlyList<int> GoalkeeperAbility,
    int? BestStaffAbility)
{
    /// <summary>
    /// Mean ability of the club's best twelve players, goalkeepers included.
    /// </summary>
    public double BestTwelveAbility { get; } = OutfieldAbility
        .Concat(GoalkeeperAbility)
        .OrderByDescending(a => a)
        .Take(12)
        .DefaultIfEmpty(0)
        .Average();
}

/// Every term of the interest model, left uncombined, with the score and
/// the pass mark it is read against.
public readonly record struct FmInterestTerms(
    int SquadStrength,
    int Competition,
    int Stature,
    int PlayingTime,
    int SettlingIn,
    int LowerLeagueAbroad,
    int OfferedStatus,
    int Score,
    int PassMark,
    bool YouthDevelopment = false)
{
    /// Signed headroom over the pass mark.
    public int Margin => Score - PassMark;

    /// The term with the largest magnitude.
    public (string Path, int Magnitude) Largest =>
        new[]
        {
            ("squad strength", SquadStrength),
            ("league level", Competition),
            ("club stature", Stature),
            ("playing time", PlayingTime),
            ("settling in", SettlingIn),
            ("lower league abroad", LowerLeagueAbroad),
        }.MaxBy(t => Math.Abs(t.Item2));
}
