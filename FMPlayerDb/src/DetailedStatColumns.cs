using FMDatabase.Save;

namespace FMPlayerDb;

/// <summary>
/// The stored statistics of a <c>player_season_stats</c> row: one column per figure of a save's
/// <see cref="DetailedStatLine"/>, named as the line names it, in the line's order.
/// </summary>
/// <remarks>
/// The line's offset is where it was read, not a statistic, and its previous-season rating goes
/// onto the earlier season's row as <c>AverageRatingX100</c> (see <see cref="RatingBackfill"/>),
/// so neither is a column here.
/// </remarks>
public static class DetailedStatColumns
{
    private static readonly (string Name, Func<DetailedStatLine, int> Value)[] Figures =
    [
        ("Minutes", l => l.Minutes), ("Starts", l => l.Starts), ("SubAppearances", l => l.SubAppearances),
        ("CountedAppearances", l => l.CountedAppearances), ("Goals", l => l.Goals), ("Assists", l => l.Assists),
        ("GoalsConceded", l => l.GoalsConceded), ("PenaltiesTaken", l => l.PenaltiesTaken),
        ("PenaltiesScored", l => l.PenaltiesScored), ("PlayerOfTheMatch", l => l.PlayerOfTheMatch),
        ("RedCards", l => l.RedCards), ("YellowCards", l => l.YellowCards), ("CleanSheets", l => l.CleanSheets),
        ("TeamGoals", l => l.TeamGoals), ("TeamConceded", l => l.TeamConceded), ("GamesWon", l => l.GamesWon),
        ("GamesLost", l => l.GamesLost), ("PassAttempts", l => l.PassAttempts),
        ("PassesCompleted", l => l.PassesCompleted), ("TackleAttempts", l => l.TackleAttempts),
        ("TacklesCompleted", l => l.TacklesCompleted), ("HeaderAttempts", l => l.HeaderAttempts),
        ("HeadersWon", l => l.HeadersWon), ("DribblesMade", l => l.DribblesMade), ("FoulsMade", l => l.FoulsMade),
        ("FoulsAgainst", l => l.FoulsAgainst), ("ShotAttempts", l => l.ShotAttempts),
        ("ShotsOnTarget", l => l.ShotsOnTarget), ("MistakesLeadingToGoals", l => l.MistakesLeadingToGoals),
        ("MinutesSinceLastGoal", l => l.MinutesSinceLastGoal),
        ("MinutesSinceLastConceded", l => l.MinutesSinceLastConceded),
        ("DistanceKilometresX10", l => l.DistanceKilometresX10), ("Offsides", l => l.Offsides),
        ("OpenPlayCrossAttempts", l => l.OpenPlayCrossAttempts),
        ("OpenPlayCrossesCompleted", l => l.OpenPlayCrossesCompleted), ("KeyPasses", l => l.KeyPasses),
        ("KeyTackles", l => l.KeyTackles), ("KeyHeaders", l => l.KeyHeaders), ("Interceptions", l => l.Interceptions),
        ("ClearCutChancesCreated", l => l.ClearCutChancesCreated), ("Blocks", l => l.Blocks),
        ("PossessionLost", l => l.PossessionLost), ("PossessionWon", l => l.PossessionWon),
        ("ExpectedGoalsX100", l => l.ExpectedGoalsX100), ("ExpectedAssistsX100", l => l.ExpectedAssistsX100),
        ("Clearances", l => l.Clearances), ("FreeKickShots", l => l.FreeKickShots),
        ("GoalsFromOutsideTheBox", l => l.GoalsFromOutsideTheBox),
        ("GoalsFromDirectFreeKicks", l => l.GoalsFromDirectFreeKicks),
        ("ShotsFromOutsideTheBox", l => l.ShotsFromOutsideTheBox),
        ("ExpectedGoalsPreventedX100", l => l.ExpectedGoalsPreventedX100),
        ("ExpectedGoalsFacedX100", l => l.ExpectedGoalsFacedX100),
        ("ExpectedGoalsOverperformanceX100", l => l.ExpectedGoalsOverperformanceX100), ("Sprints", l => l.Sprints),
        ("ProgressivePasses", l => l.ProgressivePasses), ("PressuresAttempted", l => l.PressuresAttempted),
        ("PressuresCompleted", l => l.PressuresCompleted), ("OpenPlayKeyPasses", l => l.OpenPlayKeyPasses),
        ("NonPenaltyExpectedGoalsX100", l => l.NonPenaltyExpectedGoalsX100), ("CrossAttempts", l => l.CrossAttempts),
        ("CrossesCompleted", l => l.CrossesCompleted), ("ShotsBlocked", l => l.ShotsBlocked),
        ("HeadersLost", l => l.HeadersLost), ("SavesHeld", l => l.SavesHeld), ("SavesParried", l => l.SavesParried),
        ("SavesTipped", l => l.SavesTipped), ("ShotsOnTargetFaced", l => l.ShotsOnTargetFaced),
        ("PenaltiesFaced", l => l.PenaltiesFaced), ("PenaltiesSaved", l => l.PenaltiesSaved),
    ];

    /// <summary>Each statistic's column and its type; every one is a whole number.</summary>
    public static readonly (string Name, string Type)[] All = [.. Figures.Select(f => (f.Name, "INTEGER"))];

    /// <summary>The line's figure for the column at <paramref name="index"/> of <see cref="All"/>.</summary>
    public static int Value(DetailedStatLine line, int index) => Figures[index].Value(line);
}
