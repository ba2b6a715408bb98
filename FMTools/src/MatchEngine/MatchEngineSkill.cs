using System;
using System.Collections.Generic;
using System.Linq;

namespace FMTools.MatchEngine
{
    /// <summary>
    /// One skill, with its grade at each position.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class carries only the <i>headline</i> per skill: is it real, and
    /// where it lands strongest.
    /// </para>
    /// <para>
    /// <c>Positions</c> holds the grade at <i>every</i> position that was
    /// graded, weak ones included: knowing a skill does nothing <i>there</i>
    /// is itself the headline.
    /// </para>
    /// </remarks>
    public sealed record MatchEngineSkill(
        string Key,
        string DisplayName,
        string Outcome,
        string Note,
        IReadOnlyList<MatchEngineSkillProfile> Positions)
    {
        /// <summary>The grade at one position, or <c>null</c> when it was not measured there.</summary>
        public MatchEngineSkillProfile For(string positionKey) =>
            string.IsNullOrWhiteSpace(positionKey)
                ? null
                : Positions.FirstOrDefault(p =>
                      string.Equals(p.PositionKey, positionKey, StringComparison.OrdinalIgnoreCase));

        /// <summary>Every position whose own slice of the data grades this skill strong.</summary>
        public IReadOnlyList<string> StrongPositions { get; } = Positions
            .Where(p => p.Grade.Tier == MatchEngineSkillTier.Strong)
            .Select(p => p.PositionKey)
            .ToArray();

        /// <summary>
        /// The hover sentence for one skill, scoped to the one position the
        /// player actually holds.
        /// </summary>
        /// <remarks>
        /// <paramref name="displayNameFor"/> lets the caller turn a position
        /// key into a display name without this class learning either.
        /// </remarks>
        public string Tooltip(string positionKey = null, Func<string, string> displayNameFor = null)
        {
            // Falls back to the raw key when no mapper is given or the mapper returns null.
            string Name(string key) => displayNameFor?.Invoke(key) ?? key;

            var lines = new List<string>
            {
                $"{DisplayName} - {Note}.",
                $"Fitted to: {Outcome}."
            };

            // A null key omits the per-position line. A blank key still reaches here, and For
            // returns null for it, so it gets the "Not scored" line.
            if (positionKey != null)
            {
                var own = For(positionKey);
                // Correlation prints to two decimals and seasons with group separators, both in
                // the current culture: 0.4 gives "0.40", 12345 gives "12,345" in an English
                // culture.
                lines.Add(own is null
                    ? $"Not scored at {Name(positionKey)} - it measured nothing there on the panel."
                    : $"At {Name(positionKey)}: {Describe(own.Grade.Tier)} " +
                      $"(tracks a player's career rate at r = {own.Grade.CareerCorrelation:0.00}, " +
                      $"from {own.Grade.Seasons:N0} player-seasons).");
            }

            // StrongPositions was built once at construction, in the order of Positions.
            lines.Add(StrongPositions.Count > 0
                ? "Strongest at " + string.Join(", ",
                      StrongPositions.Select(Name)) + "."
                : "No position reaches the strong tier for this skill.");

            lines.Add("Shown as a surplus over what this player's current ability " +
                      "predicts: 50 is typical for his level, higher means he does " +
                      "more of it than his ability alone would suggest.");

            // Environment.NewLine makes the line breaks follow the host platform.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Any tier outside the three named ones reads as "not measured".
        /// </summary>
        private static string Describe(MatchEngineSkillTier tier) => tier switch
        {
            MatchEngineSkillTier.Strong   => "a strong measurement - worth ranking a shortlist on",
            MatchEngineSkillTier.Moderate => "a solid measurement",
            MatchEngineSkillTier.Weak     => "a weak measurement - read it as a hint, not a ranking",
            _                             => "not measured"
        };
    }
}
