using FMReader.Models;
using FMTools.Projection;

namespace IxreVia.Application.Players;

/// <summary>Builds a player's projection inputs and the texts and navigation around the projected trajectory.</summary>
public static class PlayerTrajectoryInput
{
    /// <summary>Null when the player cannot be projected: no ability or age to start from.</summary>
    public static HiddenProjectionInput? From(FoundPlayer? player, int gameEdition = 0)
    {
        // Age and ability must both be positive, because everything below is projected from them.
        if (player is null || player.CurrentAbility <= 0 || player.Age <= 0)
        {
            return null;
        }

        // Potential never falls below current ability. Personality values of zero or less become
        // null as unknown, and negative proneness, versatility and reputation are clamped to zero.
        var input = new HiddenProjectionInput
        {
            CurrentAttributes = PlayerAttributesFlattener.Flatten(player.Attributes),
            Age = player.Age,
            Position = PlayerPositionParser.Parse(player.Position, out _),
            PotentialAbility = Math.Max(player.CurrentAbility, PotentialTarget.For(player)),
            CurrentAbility = player.CurrentAbility,
            Professionalism = Known(player.Professionalism),
            Ambition = Known(player.Ambition),
            Pressure = Known(player.Pressure),
            Temperament = Known(player.Temperament),
            Controversy = Known(player.Controversy),
            Adaptability = Known(player.Adaptability),
            Horizon = ProjectionHorizon.Peak,
            HeightCm = GeneratedPerson.ParseHeightCm(player.Height),
            IsGeneratedPlayer = GeneratedPerson.IsGeneratedUid(player.UniqueId),
            GameEdition = gameEdition,
            InjuryProneness = Math.Max(player.InjuryProneness, 0),
            Versatility = Math.Max(player.Versatility, 0),
            CurrentReputation = Math.Max(player.CurrentReputation, 0),
            PotentialAbilityMax = player.PotentialAbilityRange?.Max,
            PotentialAbilityIsRange = player.PotentialAbilityRange?.IsRange
        };
        return input;
    }

    /// <summary>
    /// Every age after his own, up to 40.
    /// </summary>
    public static IReadOnlyList<int> AgesAfter(int age) => age > 0 && age < 40 ? [.. Enumerable.Range(age + 1, 40 - age)] : Array.Empty<int>();

    /// <summary>The projected attributes overlaid on his current ones.</summary>
    public static PlayerAttributes AttributesAt(FoundPlayer player, TrajectoryPoint point) =>
        PlayerAttributesFlattener.ApplyProjected(player.Attributes, point.Attributes);

    /// <summary>The playing-time choices offered to the reader, by label.</summary>
    public static readonly IReadOnlyList<(string Label, PlayingTime Value)> PlayingTimeChoices =
    [
        ("As usual", PlayingTime.AsFound),
        ("Regular starter", PlayingTime.Regular),
        ("Rotation", PlayingTime.Rotation),
        ("Rarely plays", PlayingTime.Rarely),
        ("Does not play", PlayingTime.None)
    ];

    /// <summary>
    /// Labels match ordinally and case-sensitively. A missing label yields the default tuple with a
    /// null label, so unknown or null input falls back to AsFound.
    /// </summary>
    public static PlayingTime PlayingTimeNamed(string label) =>
        PlayingTimeChoices.FirstOrDefault(c => c.Label == label) is var (found, value) && found is not null ? value : PlayingTime.AsFound;

    /// <summary>
    /// One choice for the season he is about to play, another for every later season. <paramref name="afterThat"/> is the label
    /// of every later season.
    /// </summary>
    public static PlayingTimePlan Plan(string nextSeason, string afterThat) =>
        new(PlayingTimeNamed(afterThat), [PlayingTimeNamed(nextSeason)]);

    /// <summary>
    /// The one-line summary of when he is expected to peak.
    /// </summary>
    public static string Describe(PlayerTrajectory trajectory, int ageToday)
    {
        // A peak at or before today's age is reported as now.
        if (trajectory.PeakAge <= ageToday)
        {
            return "Expected to be at his best now.";
        }

        return $"Expected to peak at {trajectory.PeakAge}, ability {trajectory.PeakAbility}.";
    }

    /// <summary>
    /// The footnote under the projection: how close the estimate tends to be that many seasons ahead.
    /// </summary>
    public static string Explain(int seasonsAhead, int age)
    {
        // Seasons ahead are clamped to the table's nine rows. 0 uses the one-season figures, and
        // 12 uses the ninth row, 43 and 69.
        var (within5, within10) = Accuracy[Math.Clamp(seasonsAhead, 1, Accuracy.Length) - 1];
        string ahead = seasonsAhead == 1 ? "One season ahead" : $"{seasonsAhead} seasons ahead";
        // Past the table the shown figures are an upper bound, hence "or fewer".
        string orFewer = seasonsAhead > Accuracy.Length ? " or fewer" : string.Empty;
        return $"This is an estimate of him at {age}, not a record. It is the season-by-season path players like him took on " +
            "ten-season test careers, worked out from his attributes, age, potential and personality today. " +
            $"{ahead}, about {within10}%{orFewer} of real players ended within 10 CA of the estimate and {within5}%{orFewer} within 5. " +
            "The rest went higher or lower, about as often each way, and the further ahead, the wider the spread. " +
            "Senior football matters most to a teenager with room to grow: set his playing time to see what it is worth. " +
            $"The Peak projection and the search use a different figure, the best season he is expected to reach.";
    }

    /// <summary>
    /// One step newer or older: through the history snapshots, then the seasons ahead. Null at either end.
    /// </summary>
    public static (int Snapshot, int SeasonsAhead)? Step(int snapshot, int seasonsAhead, int snapshotCount, int maxSeasonsAhead, bool newer)
    {
        // Snapshot -1 means the present or a projected season, and snapshot indexes grow older.
        // Newer from snapshot 0 lands on the present, then counts seasons up to the maximum.
        if (newer)
        {
            if (snapshot >= 0)
            {
                return (snapshot - 1, 0);
            }

            return seasonsAhead < maxSeasonsAhead ? (-1, seasonsAhead + 1) : null;
        }

        // Older first walks projected seasons back to the present, then into snapshots. With no
        // snapshots it stops at the present.
        if (seasonsAhead > 0)
        {
            return (-1, seasonsAhead - 1);
        }

        return snapshot < snapshotCount - 1 ? (snapshot + 1, 0) : null;
    }

    /// <summary>
    /// Percent of players ending within 5 and within 10 CA, one row per season ahead from 1 to 9.
    /// </summary>
    private static readonly (int Within5, int Within10)[] Accuracy = [(88, 96), (76, 91), (68, 87), (62, 83), (57, 80), (53, 77), (50, 75), (46, 72), (43, 69)];

    private static int? Known(int value) => value > 0 ? value : null;
}
