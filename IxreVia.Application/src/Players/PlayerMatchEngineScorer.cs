using System.Reflection;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using FMReader.Models;
using FMScoring;
using FMTools.MatchEngine;

namespace IxreVia.Application.Players;

/// <summary>
/// The role-fit table for one player, derived on demand from his dehydrated attribute vector and his ability. The game edition
/// selects which role playbook scores him.
/// </summary>
public static class PlayerMatchEngineScorer
{
    /// <summary>Empty when the player has no parsed attributes: there is nothing to score.</summary>
    public static IReadOnlyList<MatchEngineScoreDto> Score(FoundPlayer? player, PlayerAttributes? attributes, PlayerRow? row, bool isProjected, int? ability = null, int gameEdition = 0)
    {
        // A missing row still scores the player; only the population figures then come back null.
        if (player is null || attributes is null)
        {
            return [];
        }

        // An explicit ability only feeds ScoredAbility, and zero or less leaves it null.
        int withAbility = ability ?? player.CurrentAbility;
        int[] vector = ScoringAttributes.CreateVector();
        ScoringAttributes.Dehydrate(attributes, vector);

        int[] ratings = new int[RolePlaybook.PositionColumns.Length];
        PlayerScoreCalculator.FillPositionRatings(player.Positions, ratings);

        IReadOnlyList<CompiledMatchEngineProfile> profiles = MatchEnginePlaybook.ProfilesFor(gameEdition);
        var scores = new List<MatchEngineScoreDto>(profiles.Count);
        // Profiles and RolePlaybook.Groups are paired by index, so both must list positions in the
        // same order.
        for (int index = 0; index < profiles.Count; index++)
        {
            CompiledMatchEngineProfile profile = profiles[index];
            // A profile without a raw ability is dropped, so the result can be shorter than the
            // playbook.
            if (MatchEngineScorer.RawAbility(profile, vector) is not double ca)
            {
                continue;
            }

            ScoredPositionGroup group = RolePlaybook.Groups[index];
            // Starting at 0 means a group with no familiarity columns is scored at rating 0.
            int bestRating = 0;
            foreach (int column in group.FamiliarityColumns)
            {
                bestRating = Math.Max(bestRating, ratings[column]);
            }

            double familiarity = MatchEnginePlaybook.Familiarity(bestRating);

            // Ability and Adjusted round half to even, so a raw 140 at factor 0.9 gives 126.
            // Population values are truncated toward zero instead.
            scores.Add(new MatchEngineScoreDto(
                PositionKey: profile.PositionKey,
                PositionId: group.PositionId,
                Label: profile.DisplayName,
                Raw: (int)Math.Round(ca),
                Adjusted: (int)Math.Round(ca * familiarity),
                FamiliarityRating: bestRating,
                FamiliarityLabel: FMTools.Suitability.DisplayNameFormatter.Humanize(FMTools.Suitability.PositionRatingFamiliarity.Band(bestRating).ToString()),
                FamiliarityMultiplier: familiarity,
                Efficiency: Population(row, isProjected, MatchEngineScoreColumns.Efficiency(profile.PositionKey)) is { } efficiency ? (int)efficiency : null,
                EffectiveCa: Population(row, isProjected, MatchEngineScoreColumns.EffectiveCa(profile.PositionKey)) is { } effective ? (int)effective : null,
                AbilityPercentile: Population(row, isProjected, MatchEngineScoreColumns.AbilityPercentile(profile.PositionKey)),
                EfficiencyPercentile: Population(row, isProjected, MatchEngineScoreColumns.EfficiencyPercentile(profile.PositionKey)),
                CurrentAbility: withAbility > 0 ? withAbility : null,
                EffectiveCaNow: Population(row, isProjected, MatchEngineScoreColumns.EffectiveCaNow(profile.PositionKey)) is { } now ? (int)now : null));
        }

        // Best adjusted fit comes first. List.Sort is not stable, so ties may come back in any
        // order.
        scores.Sort((a, b) => b.Adjusted.CompareTo(a.Adjusted));
        return scores;
    }

    /// <summary>
    /// One position's claim on current attributes and, when projected attributes are given, on the projected end of his trajectory.
    /// Null when the player or the position cannot be scored.
    /// </summary>
    public static MatchEngineExplanation? Explain(FoundPlayer? player, PlayerAttributes? projectedAttributes, int projectedAbility, PlayerRow? row, string positionKey, PlayerRow? projectedRow = null, int gameEdition = 0)
    {
        if (player is null)
        {
            return null;
        }

        // Null comes back when there are no parsed current attributes or no score for this
        // position, even if projected attributes exist.
        if (At(Score(player, player.Attributes, row, false, null, gameEdition), positionKey) is not { } now)
        {
            return null;
        }

        // A supplied projected row was queried at his projected attributes, so its population
        // columns are read. Without one they stay null.
        MatchEngineScoreDto? projected = projectedAttributes is null ? null : At(Score(player, projectedAttributes, projectedRow, projectedRow is null, projectedAbility, gameEdition), positionKey);
        return new MatchEngineExplanation(player.Name, now, projected, projectedAbility);
    }

    /// <summary>
    /// Keys match ordinally and case-sensitively, and the first match wins.
    /// </summary>
    private static MatchEngineScoreDto? At(IReadOnlyList<MatchEngineScoreDto> scores, string positionKey) =>
        scores.FirstOrDefault(s => string.Equals(s.PositionKey, positionKey, StringComparison.Ordinal));

    /// <summary>
    /// The row's population columns are read only for a row scored as he stands, never for a projected one.
    /// </summary>
    private static double? Population(PlayerRow? row, bool isProjected, string column) =>
        row is not null && !isProjected ? RowColumns.Read(row, column) : null;

    private static class RowColumns
    {
        /// <summary>
        /// One reader per population column, built once. int? columns are read as such, double? columns directly, and any
        /// other column reads as null.
        /// </summary>
        private static readonly Dictionary<string, Func<PlayerRow, double?>> Readers = Build();

        public static double? Read(PlayerRow row, string column) =>
            Readers.TryGetValue(column, out var read) ? read(row) : null;

        private static Dictionary<string, Func<PlayerRow, double?>> Build()
        {
            var readers = new Dictionary<string, Func<PlayerRow, double?>>(StringComparer.Ordinal);
            // Each column name must equal a public instance property of PlayerRow. A missing one
            // reads as null instead of throwing.
            foreach ((string name, _) in MatchEngineScoreColumns.All)
            {
                var property = typeof(PlayerRow).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                // A boxed int cannot be cast straight to double?, so int? columns are unboxed as
                // int? first.
                readers[name] = property?.PropertyType switch
                {
                    { } type when type == typeof(int?) => row => (int?)property.GetValue(row),
                    { } type when type == typeof(double?) => row => (double?)property.GetValue(row),
                    _ => _ => null
                };
            }

            return readers;
        }
    }
}
