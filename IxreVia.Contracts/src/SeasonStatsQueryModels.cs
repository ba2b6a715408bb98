using System.Text.Json.Serialization;

namespace IxreVia.Contracts;

/// <summary>One player's row in a season / split-season stats scope.</summary>
public sealed class SeasonStatRow
{
    /// <summary>Decimal player unique id — the durable FM key, same as the desktop watching list.</summary>
    public long UniqueId { get; set; }
    /// <summary>Decimal key into the person overlay (nationality / contract / divisional columns).</summary>
    public long HolderId { get; set; }
    /// <summary>The person name — from the current overlay when the person holds, else the snapshot name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Primary position abbreviation — the person's <c>PositionGroup</c>, else the scope's modal position.</summary>
    public string? PositionSummary { get; set; }
    /// <summary>Age — derived from <c>DateOfBirth</c>, the way the desktop pane shows it.</summary>
    public int Age { get; set; }
    /// <summary>Wage in GBP per week, scope-converted from the base-currency <c>Wage</c> column.</summary>
    public int WageGbpPerWeek { get; set; }
    /// <summary>Nationality display name (overlay-first, snapshot fallback).</summary>
    public string? Nation { get; set; }
    /// <summary>Nationality ISO-2 code, for the flag icon.</summary>
    public string? NationCode { get; set; }
    /// <summary>Club display name (overlay-first, snapshot fallback).</summary>
    public string? Club { get; set; }
    /// <summary>Parent-club display name; null for a senior club (no <c>ParentClub</c> snapshot key).</summary>
    public string? ClubName { get; set; }
    /// <summary>Distinct selected seasons the player actually appeared in — 0 auto-drops the row.</summary>
    public int SeasonCount { get; set; }
    /// <summary>Distinct selected seasons carrying detailed match-stats rows for the player (FM19 back).</summary>
    public int DetailSeasonCount { get; set; }
    /// <summary>True when the player has any detailed-stats rows in the scope.</summary>
    public bool HasDetailedData => DetailSeasonCount > 0;
    /// <summary>Whole-set kilometres per 90 of detail minutes; null without the km columns (or detail minutes).</summary>
    public double? DetailKmPerNinety { get; set; }
    /// <summary>True when detail kilometres per 90 sits below the <see cref="DetailCoverage"/> threshold.</summary>
    public bool IsPartialDetail { get; set; }
    /// <summary>True when a multi-season combine rendered an average rather than a total — per-90 always does.</summary>
    public bool IsAveraged { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Minutes { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Starts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? SubAppearances { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? CountedAppearances { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? GamesWon { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? GamesLost { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PlayerOfTheMatch { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Goals { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Assists { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ShotAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ShotsOnTarget { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ShotsBlocked { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ShotsFromOutsideTheBox { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? GoalsFromOutsideTheBox { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? GoalsFromDirectFreeKicks { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? FreeKickShots { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PenaltiesTaken { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PenaltiesScored { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Offsides { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? MinutesSinceLastGoal { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PassAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PassesCompleted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? KeyPasses { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? OpenPlayKeyPasses { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ProgressivePasses { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ClearCutChancesCreated { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? CrossAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? CrossesCompleted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? OpenPlayCrossAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? OpenPlayCrossesCompleted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? DribblesMade { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? TackleAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? TacklesCompleted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? KeyTackles { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Interceptions { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Clearances { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Blocks { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? HeaderAttempts { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? HeadersWon { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? HeadersLost { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? KeyHeaders { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PossessionWon { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PossessionLost { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PressuresAttempted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PressuresCompleted { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? MistakesLeadingToGoals { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? YellowCards { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? RedCards { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? FoulsMade { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? FoulsAgainst { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? SavesHeld { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? SavesParried { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? SavesTipped { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ShotsOnTargetFaced { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PenaltiesFaced { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? PenaltiesSaved { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? GoalsConceded { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? CleanSheets { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? MinutesSinceLastConceded { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? TeamGoals { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? TeamConceded { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? DistanceKilometresX10 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? Sprints { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ExpectedGoalsX100 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? NonPenaltyExpectedGoalsX100 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ExpectedAssistsX100 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ExpectedGoalsPreventedX100 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ExpectedGoalsFacedX100 { get; set; }
    /// <summary>Count-stat columns — null where the scope recorded nothing (distinct from a recorded 0).</summary>
    public double? ExpectedGoalsOverperformanceX100 { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? NpxGxAPer90Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? GoalInvolvementsPer90Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? GoalsMinusXgPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? ConversionRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? OnTargetConversionRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? PassCompletionRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? KeyPassRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? ProgressivePassRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? CrossRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? XaPerKeyPassPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? BallLossSharePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? HeaderWinRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? DefensiveActionsPer90Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? FoulsPerTacklePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? CardsPerFoulPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? SprintsPerKmPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? OnPitchGoalDiffPer90Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? WinRatePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? TeamGoalSharePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? MinutesPerAppearancePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Non-advanced column entries: compare across a column entry, never between columns, and averages are plain means.</summary>
    public double? SaveSharePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? GoalsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? AssistsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ShotAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ShotsOnTargetPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ShotsBlockedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ShotsFromOutsideTheBoxPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? GoalsFromOutsideTheBoxPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? GoalsFromDirectFreeKicksPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? FreeKickShotsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PenaltiesTakenPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PenaltiesScoredPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? OffsidesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PassAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PassesCompletedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? KeyPassesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? OpenPlayKeyPassesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ProgressivePassesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ClearCutChancesCreatedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? CrossAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? CrossesCompletedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? OpenPlayCrossAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? OpenPlayCrossesCompletedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? DribblesMadePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? TackleAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? TacklesCompletedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? KeyTacklesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? InterceptionsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ClearancesPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? BlocksPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? HeaderAttemptsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? HeadersWonPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? HeadersLostPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? KeyHeadersPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PossessionWonPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PossessionLostPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PressuresAttemptedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? PressuresCompletedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? MistakesLeadingToGoalsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? YellowCardsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? RedCardsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? FoulsMadePctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? FoulsAgainstPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? SavesHeldPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? SavesParriedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? SavesTippedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ShotsOnTargetFacedPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? GoalsConcededPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? TeamGoalsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? TeamConcededPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? DistanceKilometresX10Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? SprintsPctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ExpectedGoalsX100Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? NonPenaltyExpectedGoalsX100Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ExpectedAssistsX100Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ExpectedGoalsPreventedX100Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ExpectedGoalsFacedX100Pctl { get; set; }
    /// <summary>Traffic-bar percentiles, null-safe, across the score peer pool. Advanced column entries: compare across the peer pool only, never between columns, and never render them as averages.</summary>
    public double? ExpectedGoalsOverperformanceX100Pctl { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? ShotStopperScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? AerialDominanceScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? StopperScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BallPlayingCbScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? AttackingFullBackScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? DefensiveFullBackScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? EngineScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BallWinnerScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? DeepPlaymakerScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BallCarrierScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BoxToBoxScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BallSecurityScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? ChanceCreatorScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? DribblingWingerScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? PressingForwardScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? BoxThreatScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? FinisherScore { get; set; }
    /// <summary>Match-engine radar axes, per-90 stats over the resolved peer pool, clamped to [0,1]; null where the axis needs a stat the player lacks (blue rings). Goalkeepers get only the three GK axes.</summary>
    public double? TargetManScore { get; set; }
    /// <summary>normalized position family of this row's rank anchor — set on rows rankContext touched (visible/focused/anchor), null elsewhere</summary>
    public string? PositionFamily { get; set; }
    /// <summary>which division's table a fixture row compares within — its divisionId</summary>
    public string? League { get; set; }
    /// <summary>Competition tier of the filter's divisions.</summary>
    public string? CompetitionTier { get; set; }
    /// <summary>Derived per-90 and rate columns — null where not computable.</summary>
    public double? NpxGxAPer90 { get; set; }
    /// <summary>
    /// Per-90 column, so a multi-season combine averages it even when Aggregate asks for a total.
    /// Its traffic-bar counterpart is GoalInvolvementsPer90Pctl. Null means not computable for this
    /// row, which is distinct from a computed 0.
    /// </summary>
    public double? GoalInvolvementsPer90 { get; set; }
    /// <summary>
    /// Derived column, null where not computable. Its counterpart is GoalsMinusXgPctl. Compare that
    /// percentile within this column across the peer pool, never against another column's
    /// percentile.
    /// </summary>
    public double? GoalsMinusXg { get; set; }
    /// <summary>
    /// Rate column, null where not computable rather than 0, so a row with nothing to divide by
    /// stays blank. Its counterpart is ConversionRatePctl.
    /// </summary>
    public double? ConversionRate { get; set; }
    /// <summary>
    /// Rate column kept separate from ConversionRate. The two can differ for the same player, so
    /// neither stands in for the other. Its counterpart is OnTargetConversionRatePctl.
    /// </summary>
    public double? OnTargetConversionRate { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is PassCompletionRatePctl, and
    /// averages of that percentile are plain means.
    /// </summary>
    public double? PassCompletionRate { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is KeyPassRatePctl.
    /// </summary>
    public double? KeyPassRate { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is ProgressivePassRatePctl.
    /// </summary>
    public double? ProgressivePassRate { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is CrossRatePctl.
    /// </summary>
    public double? CrossRate { get; set; }
    /// <summary>
    /// Derived ratio, null where not computable. Its counterpart is XaPerKeyPassPctl.
    /// </summary>
    public double? XaPerKeyPass { get; set; }
    /// <summary>
    /// Share column, null where not computable. Its counterpart is BallLossSharePctl. A higher
    /// share is not assumed better here; any reading of direction belongs to the consumer.
    /// </summary>
    public double? BallLossShare { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is HeaderWinRatePctl.
    /// </summary>
    public double? HeaderWinRate { get; set; }
    /// <summary>
    /// Per-90 column, so a multi-season combine averages it whatever Aggregate says. Its
    /// counterpart is DefensiveActionsPer90Pctl.
    /// </summary>
    public double? DefensiveActionsPer90 { get; set; }
    /// <summary>
    /// Derived ratio, null where not computable. Its counterpart is FoulsPerTacklePctl.
    /// </summary>
    public double? FoulsPerTackle { get; set; }
    /// <summary>
    /// Derived ratio, null where not computable. Its counterpart is CardsPerFoulPctl.
    /// </summary>
    public double? CardsPerFoul { get; set; }
    /// <summary>
    /// Derived ratio, null where not computable. Its counterpart is SprintsPerKmPctl.
    /// </summary>
    public double? SprintsPerKm { get; set; }
    /// <summary>
    /// Per-90 column, so a multi-season combine averages it whatever Aggregate says. Its
    /// counterpart is OnPitchGoalDiffPer90Pctl.
    /// </summary>
    public double? OnPitchGoalDiffPer90 { get; set; }
    /// <summary>
    /// Rate column, null where not computable. Its counterpart is WinRatePctl.
    /// </summary>
    public double? WinRate { get; set; }
    /// <summary>
    /// Share column, null where not computable. Its counterpart is TeamGoalSharePctl.
    /// </summary>
    public double? TeamGoalShare { get; set; }
    /// <summary>
    /// Derived column, null where not computable. Its counterpart is MinutesPerAppearancePctl.
    /// </summary>
    public double? MinutesPerAppearance { get; set; }
    /// <summary>
    /// Share column, null where not computable. Its counterpart is SaveSharePctl. The goalkeeper
    /// count columns it sits beside stay null on rows that recorded none.
    /// </summary>
    public double? SaveShare { get; set; }
    /// <summary>Season label of the row's scope.</summary>
    public string Season { get; set; } = string.Empty;
    /// <summary>Stable key of the row's scope (see <see cref="SeasonScopes"/>).</summary>
    public string ScopeKey { get; set; } = string.Empty;
    /// <summary>Share of the scope the row's figures were recorded over; 1 when complete.</summary>
    public double RecordedShare { get; set; } = 1.0;
}

/// <summary>Season scope keys: the overall scope and its components.</summary>
public static class SeasonScopes
{
    /// <summary>Key of the overall scope.</summary>
    public const string Overall = "overall";

    /// <summary>True for any scope key other than <see cref="Overall"/>.</summary>
    public static bool IsComponent(string scopeKey) =>
        !string.Equals(scopeKey, Overall, StringComparison.Ordinal);
}

/// <summary>Page of a seasons computation's rows.</summary>
/// <param name="Rows">The rows of the page.</param>
/// <param name="TotalCount">Total rows matching the filters, paging aside.</param>
public sealed record SeasonStatsPage(
    IReadOnlyList<SeasonStatRow> Rows,
    long TotalCount);

/// <summary>Filters for a seasons computation's query.</summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public sealed class SeasonStatsFilter
{
    /// <summary>
    /// Selected season scopes, by their stable scope keys. Empty means no season selection.
    /// </summary>
    public IReadOnlyList<string> Seasons { get; init; } = [];

    /// <summary>Minimum distinct selected seasons a row must appear in (mirrors the percentile report's persistence floor).</summary>
    public int MinSeasons { get; init; } = 1;

    /// <summary>
    /// How a multi-season combine renders: total vs average. Per-90 statistics always average.
    /// Null renders a combined scope's own convert recipes.
    /// </summary>
    public SeasonStatAggregator? Aggregate { get; init; }

    /// <summary>
    /// Set-only switch that maps onto <see cref="Aggregate"/> — the name the manifest-driven
    /// frontend's filter panel binds.
    /// </summary>
    public bool AverageSeasons
    {
        // Init-only, with no getter, so this switch can only be written and never read back. When
        // Aggregate and AverageSeasons are both given, the later assignment wins. With an object
        // initializer that is textual order; with JSON it is the order the properties are read.
        init
        {
            // Only true acts. False leaves Aggregate as it was: it does not switch an Average back
            // to a total, and a null Aggregate stays null, which keeps the combined scope's own
            // recipes.
            if (value)
            {
                // This sets the whole-row combine only. Entries in AggregatorOverrides still apply
                // per column, and per-90 statistics average regardless.
                Aggregate = SeasonStatAggregator.Average;
            }
        }
    }

    /// <summary>Whether per-90 statistics are shown (counting stats hide), as in the source percentiles HTML page.</summary>
    public bool PerNinety { get; init; }

    /// <summary>
    /// The percentile peer pool a per-column-entry combine averages across. Null renders the
    /// legacy filtered pool.
    /// </summary>
    public SeasonPercentilePeers? PercentilePeers { get; init; }

    /// <summary>Divisions to restrict to; null for no restriction.</summary>
    public IReadOnlyCollection<int>? DivisionIds { get; init; }

    /// <summary>Free-text search.</summary>
    public string? Search { get; init; }

    /// <summary>Club to restrict to.</summary>
    public string? Club { get; init; }

    /// <summary>Players to restrict to, by unique id; null for no restriction.</summary>
    public IReadOnlyCollection<long>? PlayerUniqueIds { get; init; }

    /// <summary>Nation to restrict to.</summary>
    public int? NationId { get; set; }

    /// <summary>Age range.</summary>
    public ValueRange Age { get; init; }

    /// <summary>Wage range.</summary>
    public ValueRange Wage { get; init; }

    /// <summary>Newgen filter; null for both.</summary>
    public bool? IsNewgen { get; init; }

    /// <summary>Competition tier to restrict to.</summary>
    public string? CompetitionTier { get; init; }

    /// <summary>Per-column aggregator overrides, by column name.</summary>
    public Dictionary<string, SeasonStatAggregator> AggregatorOverrides { get; } = new(StringComparer.Ordinal);

    /// <summary>The scope the query reads; <see cref="SeasonScopes.Overall"/> by default.</summary>
    public string ScopeKey { get; init; } = SeasonScopes.Overall;

    /// <summary>Position columns to include.</summary>
    public IReadOnlyList<string> PositionColumns { get; init; } = [];

    /// <summary>Per-stat-column ranges, by column name.</summary>
    public Dictionary<string, DoubleRange> StatRanges { get; } = new(StringComparer.Ordinal);
}

/// <summary>A closed range over a nullable double stat column; either end may be unset.</summary>
public readonly record struct DoubleRange(double? Min, double? Max)
{
    /// <summary>True once either end is set.</summary>
    public bool IsSet => Min is not null || Max is not null;

    /// <summary>Tuple to range conversion.</summary>
    public static implicit operator DoubleRange((double? Min, double? Max) range) => new(range.Min, range.Max);
}
