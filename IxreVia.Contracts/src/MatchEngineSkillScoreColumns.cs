namespace IxreVia.Contracts;

/// <summary>
/// The per-player match-engine columns: the position each player actually played and his seven skill scores in it,
/// part of the shared player attribute snapshot. The column names live here, once.
/// </summary>
public static class MatchEngineSkillScoreColumns
{
    /// <summary>The skill-score fit position.</summary>
    public const string Position = "MeSkillPosition";

    /// <summary>The skill names, in the order the engine reports them.</summary>
    public static IReadOnlyList<string> Skills { get; } =
        ["Goals", "Creation", "Dribbling",
         "AerialDuels", "GroundDuels", "Pressing", "Stamina"];

    /// <summary>The raw per-player scores.</summary>
    public static string Raw(string skill) => "MeSkill" + skill;

    /// <summary>The score's surplus percentile in the given position.</summary>
    public static string SurplusPercentile(string skill, string positionKey) => "MeSkillPct" + skill + positionKey;

    /// <summary>
    /// Position column first, then one INTEGER column per skill in Skills order, so eight in all;
    /// Raw("Goals") gives "MeSkillGoals".
    /// </summary>
    private static List<(string Name, string SqliteType)> BuildPerPlayer()
    {
        List<(string, string)> columns = [(Position, "TEXT")];
        columns.AddRange(Skills.Select(skill => (Raw(skill), "INTEGER")));
        return columns;
    }

    /// <summary>
    /// Positions outer, skills inner: one REAL column for every position and skill pair, seven per
    /// position.
    /// </summary>
    private static List<(string Name, string SqliteType)> BuildPopulationDerived()
    {
        List<(string, string)> columns = [];
        foreach (ScoredPosition position in ScoredPositions.All)
            foreach (string skill in Skills)
                columns.Add((SurplusPercentile(skill, position.Key), "REAL"));
        return columns;
    }

    /// <summary>
    /// Static initializers run in textual order, so these must stay below Skills, and All below
    /// both; moved above it, Skills would still be null when read.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> PerPlayer { get; } = BuildPerPlayer();

    public static IReadOnlyList<(string Name, string SqliteType)> PopulationDerived { get; } = BuildPopulationDerived();

    public static IReadOnlyList<(string Name, string SqliteType)> All { get; } = [.. PerPlayer, .. PopulationDerived];

    /// <summary>No per-position surplus-percentile column is indexed.</summary>
    public static IReadOnlyList<string> IndexedPopulationDerived { get; } = [];
}
