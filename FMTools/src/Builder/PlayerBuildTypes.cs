/*
 * Declares an immutable build request, whose required members are position, role, abilities,
 * target score and current attributes and whose other members are optional, plus a per-attribute
 * result row that holds three values and the differences between them.
 */
using FMTools.Models;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMTools.Builder;

public sealed record PlayerBuildRequest
{
    public required Position Position { get; init; }

    public required Role Role { get; init; }

    public required int PotentialAbility { get; init; }

    public required double TargetRoleScore100 { get; init; }

    public double? TargetMatchEngineScore100 { get; init; }

    public required IReadOnlyDictionary<AttributeType, int> CurrentAttributes { get; init; }

    public required int CurrentAbility { get; init; }

    /// <summary>
    /// Defaults to 15 when the caller leaves it unset.
    /// </summary>
    public int Age { get; init; } = 15;

    public LegendMaturity? Maturity { get; init; }

    public int? PositionFamiliarity { get; init; }

    public int? Professionalism { get; init; }

    public int? Ambition { get; init; }

    public string? MatchEnginePositionKey { get; init; }

    public int? Seed { get; init; }

    public SuitabilityScoringProfile? Profile { get; init; }
}

public sealed record BuiltAttributeRow(
    AttributeType Attribute,
    string DisplayName,
    RoleTier Tier,
    int Now,
    int Youth,
    int Mature)
{
    /// <summary>
    /// Youth minus Now; for example, Now 8 and Youth 11 give 3.
    /// </summary>
    public int Change => Youth - Now;

    /// <summary>
    /// Mature minus Youth, which is negative when Mature is lower.
    /// </summary>
    public int Growth => Mature - Youth;
}
