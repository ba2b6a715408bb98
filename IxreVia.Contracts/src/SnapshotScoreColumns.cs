namespace IxreVia.Contracts;

/// <summary>
/// Snapshot column names for the per-position score columns, derived from all scored positions:
/// a position added to <c>ScoredPositions</c> books its columns with nothing here to edit.
/// <see cref="Names"/> is the consumer surface.
/// </summary>
public static class SnapshotScoreColumns
{
    /// <summary>Effective-CA and effective-CA-now INTEGER columns, one of each per scored position.</summary>
    public static IReadOnlyList<(string Name, string Type)> EffectiveCa { get; } =
        ScoredPositions.All.Select(p => (MatchEngineScoreColumns.EffectiveCa(p.Key), "INTEGER"))
            .Concat(ScoredPositions.All.Select(p => (MatchEngineScoreColumns.EffectiveCaNow(p.Key), "INTEGER")))
            .ToArray();

    /// <summary>Standout columns: one surplus-percentile REAL column per skill per scored position.</summary>
    public static IReadOnlyList<(string Name, string Type)> Standouts { get; } =
        ScoredPositions.All.SelectMany(p => MatchEngineSkillScoreColumns.Skills
            .Select(skill => (MatchEngineSkillScoreColumns.SurplusPercentile(skill, p.Key), "REAL"))).ToArray();

    /// <summary>
    /// Every effective-CA column comes first, then every effective-CA-now column, then the
    /// standouts, grouped by position and then by skill. For example, 2 positions and 3 skills give
    /// 2 + 2 + 6 = 10 entries. Static initializers run in textual order, so this must stay below
    /// EffectiveCa and Standouts, or it reads null and the type initializer throws.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> All { get; } = EffectiveCa.Concat(Standouts).ToArray();

    /// <summary>
    /// Case-insensitive, so a lookup matches a column name written in any casing. Two generated
    /// names differing only by case would collapse into one entry here while All keeps both. This
    /// must stay below All for the same initializer-order reason.
    /// </summary>
    public static IReadOnlySet<string> Names { get; } =
        new HashSet<string>(All.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
}
