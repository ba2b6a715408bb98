/*
 * Holds one line of player statistics tagged with a long offset, with fractional values kept as
 * integers scaled by 10 or 100. It derives totals, an average rating and a goalkeeper flag from
 * those fields.
 */
namespace FMDatabase.Save;

public sealed record DetailedStatLine(
    long Offset,
    int Minutes,
    int Starts,
    int SubAppearances,
    int CountedAppearances,
    int Goals,
    int Assists,
    int GoalsConceded,
    int PenaltiesTaken,
    int PenaltiesScored,
    int PlayerOfTheMatch,
    int RedCards,
    int YellowCards,
    int CleanSheets,
    int TeamGoals,
    int TeamConceded,
    int GamesWon,
    int GamesLost,
    int PassAttempts,
    int PassesCompleted,
    int TackleAttempts,
    int TacklesCompleted,
    int HeaderAttempts,
    int HeadersWon,
    int DribblesMade,
    int FoulsMade,
    int FoulsAgainst,
    int ShotAttempts,
    int ShotsOnTarget,
    int MistakesLeadingToGoals,
    int MinutesSinceLastGoal,
    int MinutesSinceLastConceded,
    int DistanceKilometresX10,
    int Offsides,
    int OpenPlayCrossAttempts,
    int OpenPlayCrossesCompleted,
    int KeyPasses,
    int KeyTackles,
    int KeyHeaders,
    int Interceptions,
    int ClearCutChancesCreated,
    int Blocks,
    int PossessionLost,
    int PossessionWon,
    int ExpectedGoalsX100,
    int ExpectedAssistsX100,
    int Clearances,
    int FreeKickShots,
    int GoalsFromOutsideTheBox,
    int GoalsFromDirectFreeKicks,
    int ShotsFromOutsideTheBox,
    int ExpectedGoalsPreventedX100,
    int ExpectedGoalsFacedX100,
    int ExpectedGoalsOverperformanceX100,
    int Sprints,
    int ProgressivePasses,
    int PressuresAttempted,
    int PressuresCompleted,
    int OpenPlayKeyPasses,
    int NonPenaltyExpectedGoalsX100,
    int CrossAttempts,
    int CrossesCompleted,
    int ShotsBlocked,
    int HeadersLost,
    int SavesHeld,
    int SavesParried,
    int SavesTipped,
    int ShotsOnTargetFaced,
    int PenaltiesFaced,
    int PenaltiesSaved,
    int PreviousSeasonAverageRatingX100)
{
    // Accumulated match ratings give the average, rounded to the nearest hundredth.
    public int RatingSumX10 { get; init; }

    // Computes RatingSumX10 * 10 / CountedAppearances, rounded half up by doubling both sides and
    // adding the divisor before integer division. For example, a sum of 205 over 3 gives (4100 +
    // 3) / 6 = 683. It returns null for zero or negative counts, so there is no division by zero.
    public int? AverageRatingX100 => CountedAppearances <= 0
        ? null
        : (int)(RatingSumX10 * 20L + CountedAppearances) / (2 * CountedAppearances);

    // Counts starts plus substitute appearances, so it can differ from CountedAppearances, which
    // drives the average.
    public int Appearances => Starts + SubAppearances;

    public bool HasPlayingTime => Minutes > 0;

    public int TotalSaves => SavesHeld + SavesParried + SavesTipped;

    // Any save, shot on target faced or penalty faced marks a goalkeeper; GoalsConceded and
    // CleanSheets alone do not.
    public bool IsGoalkeeperRecord => TotalSaves > 0 || ShotsOnTargetFaced > 0 || PenaltiesFaced > 0;
}
