namespace FMTools.Suitability;

using FMReader.Models;
using FMTools.Models;
using FMTools.Models.Attributes;

/// <summary>
/// Scores loaded <see cref="FoundPlayer"/> models without changing the original parser objects.
/// </summary>
public static class PlayerSuitabilityService
{
    /// <summary>
    /// Scores one player against every role in the current role model.
    /// </summary>
    public static IReadOnlyList<SuitabilityResult> ScoreAllRoles(
        FoundPlayer player,
        SuitabilityScoringProfile? profile = null)
    {
        // Passes both the displayed position and the stored ratings. Familiarity uses the ratings
        // first and falls back to the text.
        return ScoreAllRoles(player.Attributes, player.Position, player.Positions, profile);
    }

    /// <summary>
    /// Scores already-extracted attributes and position text against every role.
    /// Pass position ratings via the other overload for accurate familiarity.
    /// </summary>
    public static IReadOnlyList<SuitabilityResult> ScoreAllRoles(
        PlayerAttributes attributes,
        string? positionText,
        SuitabilityScoringProfile? profile = null)
        => ScoreAllRoles(attributes, positionText, null, profile);

    /// <summary>
    /// Scores already-extracted attributes against every role, with the player's
    /// <see cref="PositionRatings"/> available for familiarity resolution.
    /// </summary>
    public static IReadOnlyList<SuitabilityResult> ScoreAllRoles(
        PlayerAttributes attributes,
        string? positionText,
        PositionRatings? positions,
        SuitabilityScoringProfile? profile = null)
    {
        // Results are not sorted. They follow the order of Positions.All, and within each position
        // the in-possession roles come before the out-of-possession roles.
        var results = new List<SuitabilityResult>();

        foreach (var position in Positions.All)
        {
            // Familiarity is resolved once per position, and every role of both phases in that
            // position shares it.
            var familiarity = ResolveFamiliarity(positionText, positions, position);

            foreach (var role in position.InPossessionRoles)
            {
                results.Add(RoleSuitabilityScorer.Score(
                    attributes,
                    role,
                    position,
                    RolePhase.InPossession,
                    familiarity,
                    profile));
            }

            foreach (var role in position.OutOfPossessionRoles)
            {
                results.Add(RoleSuitabilityScorer.Score(
                    attributes,
                    role,
                    position,
                    RolePhase.OutOfPossession,
                    familiarity,
                    profile));
            }
        }

        return results;
    }

    /// <summary>
    /// Scores all roles grouped by position and summarizes the best in-possession,
    /// out-of-possession, and combined position assignment score.
    /// </summary>
    public static IReadOnlyList<PositionSuitabilitySummary> ScoreAllPositions(
        FoundPlayer player,
        SuitabilityScoringProfile? profile = null)
    {
        return ScoreAllPositions(player.Attributes, player.Position, player.Positions, profile);
    }

    /// <summary>
    /// Scores already-extracted attributes and position text grouped by position.
    /// Pass position ratings via the other overload for accurate familiarity.
    /// </summary>
    public static IReadOnlyList<PositionSuitabilitySummary> ScoreAllPositions(
        PlayerAttributes attributes,
        string? positionText,
        SuitabilityScoringProfile? profile = null)
        => ScoreAllPositions(attributes, positionText, null, profile);

    /// <summary>
    /// Scores already-extracted attributes grouped by position, with the player's
    /// <see cref="PositionRatings"/> available for familiarity resolution.
    /// </summary>
    public static IReadOnlyList<PositionSuitabilitySummary> ScoreAllPositions(
        PlayerAttributes attributes,
        string? positionText,
        PositionRatings? positions,
        SuitabilityScoringProfile? profile = null)
    {
        var summaries = new List<PositionSuitabilitySummary>();

        foreach (var position in Positions.All)
        {
            var familiarity = ResolveFamiliarity(positionText, positions, position);

            // Sorted from best to worst so FirstOrDefault below picks the top role.
            // OrderByDescending is stable, so tied roles keep their declared order.
            var inPossessionResults = position.InPossessionRoles
                .Select(role => RoleSuitabilityScorer.Score(
                    attributes,
                    role,
                    position,
                    RolePhase.InPossession,
                    familiarity,
                    profile))
                .OrderByDescending(r => r.AdjustedScore100)
                .ToList();

            var outOfPossessionResults = position.OutOfPossessionRoles
                .Select(role => RoleSuitabilityScorer.Score(
                    attributes,
                    role,
                    position,
                    RolePhase.OutOfPossession,
                    familiarity,
                    profile))
                .OrderByDescending(r => r.AdjustedScore100)
                .ToList();

            // These are null when the position declares no roles for that phase. The combining
            // helpers below handle that case.
            var bestInPossession = inPossessionResults.FirstOrDefault();
            var bestOutOfPossession = outOfPossessionResults.FirstOrDefault();

            summaries.Add(new PositionSuitabilitySummary(
                PositionTypeName: position.GetType().Name,
                DisplayName: DisplayNameFormatter.Humanize(position.GetType().Name),
                Familiarity: familiarity,
                InPossession: inPossessionResults,
                OutOfPossession: outOfPossessionResults,
                BestInPossession: bestInPossession,
                BestOutOfPossession: bestOutOfPossession,
                AssignmentScore100: CombineAssignment(bestInPossession, bestOutOfPossession),
                WeakestPhaseScore100: WeakestPhase(bestInPossession, bestOutOfPossession)));
        }

        return summaries;
    }

    /// <summary>
    /// Returns the position summary with the highest combined assignment score.
    /// </summary>
    public static PositionSuitabilitySummary? GetBestPosition(
        FoundPlayer player,
        SuitabilityScoringProfile? profile = null)
    {
        // The sort is stable, so when two positions have the same assignment score, the one listed
        // earlier in Positions.All wins. The result is null only when there are no positions at
        // all.
        return ScoreAllPositions(player, profile)
            .OrderByDescending(s => s.AssignmentScore100)
            .FirstOrDefault();
    }

    /// <summary>
    /// Resolves the player's familiarity with a target position.
    ///
    /// When the save's <see cref="PositionRatings"/> are available and carry a rating for the
    /// target position's family, familiarity is resolved from that rating.
    ///
    /// Otherwise familiarity is inferred from the displayed position text.
    /// </summary>
    public static PositionFamiliarity ResolveFamiliarity(
        string? positionText,
        PositionRatings? positions,
        Position target)
    {
        // An all-zero ratings block means the save has no ratings. In that case the stored ratings
        // are skipped and the displayed text is used instead.
        if (PositionRatingFamiliarity.HasAny(positions))
        {
            var rating = PositionRatingFamiliarity.GroupRating(positions!, target);
            // GroupRating returns null for a position with no rating family. That case falls
            // through to the text-based resolver.
            if (rating is { } value)
            {
                return PositionRatingFamiliarity.Resolve(value);
            }
        }

        return PlayerPositionFamiliarityResolver.Resolve(positionText, target);
    }

    /// <summary>
    /// When both phases are present, the result is their equal-weight mean, rounded to one decimal.
    /// For example, 80 and 65 give 72.5. When only one phase is present, its score is returned
    /// unrounded. When neither is present, the result is 0.
    /// </summary>
    private static double CombineAssignment(
        SuitabilityResult? inPossession,
        SuitabilityResult? outOfPossession)
    {
        if (inPossession is null && outOfPossession is null)
        {
            return 0;
        }

        if (inPossession is null)
        {
            return outOfPossession!.AdjustedScore100;
        }

        if (outOfPossession is null)
        {
            return inPossession.AdjustedScore100;
        }

        return Math.Round(
            (inPossession.AdjustedScore100 * 0.5) +
            (outOfPossession.AdjustedScore100 * 0.5),
            1);
    }

    /// <summary>
    /// Returns the lower of the two phase scores, without rounding. For example, 80 and 65 give 65.
    /// A single present phase is returned as is, and 0 is returned when both are missing.
    /// </summary>
    private static double WeakestPhase(
        SuitabilityResult? inPossession,
        SuitabilityResult? outOfPossession)
    {
        if (inPossession is null)
        {
            return outOfPossession?.AdjustedScore100 ?? 0;
        }

        if (outOfPossession is null)
        {
            return inPossession.AdjustedScore100;
        }

        return Math.Min(
            inPossession.AdjustedScore100,
            outOfPossession.AdjustedScore100);
    }
}
