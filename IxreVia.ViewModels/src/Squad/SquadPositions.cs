using IxreVia.Contracts;
namespace IxreVia.ViewModels.Squad
{
    /// <summary>
    /// One playable position the legend can be built for. Display name and C# position type name stay
    /// parallel: the display name is what people read, the type name is what the scorecard accepts.
    /// </summary>
    public sealed record SquadPositionOption(string DisplayName, string PositionTypeName, string Key)
    {
        /// <summary>
        /// Formatting the option as text shows the display name rather than the record's generated
        /// member listing.
        /// </summary>
        public override string ToString() => DisplayName;

        /// <summary>The name the position is shown under.</summary>
        public string Label => DisplayName;
    }
    /// <summary>
    /// The positions a legend can be built for, drawn from <see cref="ScoredPositions"/> so the legend
    /// can never offer a position the rest of the planner does not score.
    /// </summary>
    public static class SquadPositions
    {
        /// <summary>
        /// Keep this above ByTypeName, because static initializers run in declaration order and the
        /// dictionary is built from this list. The type name is the display name with its spaces
        /// removed. Two display names that differ only in spaces would collide and make type
        /// initialization throw. Resolve falls back to the first entry, so this list must not be
        /// empty.
        /// </summary>
        public static IReadOnlyList<SquadPositionOption> All { get; } = ScoredPositions.All
            .Select(p => new SquadPositionOption(p.DisplayName, p.DisplayName.Replace(" ", string.Empty), p.Key))
            .ToList();
        /// <summary>
        /// Keyed on the position-type name, so resolving a position is a lookup rather than a scan.
        /// </summary>
        private static readonly Dictionary<string, SquadPositionOption> ByTypeName =
            All.ToDictionary(p => p.PositionTypeName, StringComparer.Ordinal);
        /// <summary>
        /// Resolve the option for a position-type name, or the first position when the name is unknown or
        /// absent.
        /// </summary>
        public static SquadPositionOption Resolve(string? positionTypeName) =>
            positionTypeName != null && ByTypeName.TryGetValue(positionTypeName, out var match) ? match : All[0];
        /// <summary>
        /// The roles to offer for a position in the given scoring phase.
        /// </summary>
        public static IReadOnlyList<SquadRoleOption> RolesFor(SquadPositionOption position, ScoringPhase phase) =>
            PlayerScoreColumns.RolesFor(position.Key)
                .Where(r => r.Phase == phase)
                .Select(r => new SquadRoleOption(r.DisplayName, r.RoleId))
                .ToList();
    }
}
