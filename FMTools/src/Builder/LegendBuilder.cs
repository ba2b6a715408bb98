/*
 * Declares the input and output records for a legend build, plus an exception that carries a
 * message and an optional cause when no build can be produced. The request holds the legend's
 * attributes and abilities alongside optional overrides. The result pairs youth and legend
 * attribute sets with ability, retention and match-engine figures.
 */
using FMTools.Models;
using FMTools.Projection;

namespace FMTools.Builder;

/// <summary>
/// The primary constructor passes the message and inner exception straight to Exception, so the
/// inner exception stays null unless a cause is given.
/// </summary>
public sealed class BuildUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Required members must be set in the object initializer or the code does not compile. Init-only
/// setters fix every member once the record is created.
/// </summary>
public sealed record LegendBuildRequest
{
    public required Position Position { get; init; }
    public Role? Role { get; init; }
    public required IReadOnlyDictionary<AttributeType, int> LegendAttributes { get; init; }
    public required int LegendCurrentAbility { get; init; }
    public required int LegendPotentialAbility { get; init; }
    public int LegendAge { get; init; }
    public LegendMaturity? Maturity { get; init; }
    public IReadOnlyDictionary<AttributeType, int>? CurrentAttributes { get; init; }
    /// <summary>
    /// Defaults to 15 when the initializer leaves it unset.
    /// </summary>
    public int YouthAge { get; init; } = 15;
    /// <summary>
    /// Nullable members such as this stay null when unset, so readers of the request can tell an
    /// omitted value from a supplied one.
    /// </summary>
    public int? TargetCurrentAbility { get; init; }
    public int? Professionalism { get; init; }
    public int? Ambition { get; init; }
    public string? MatchEnginePositionKey { get; init; }
    public int? Seed { get; init; }
}

public sealed record LegendBuildResult
{
    public required IReadOnlyDictionary<AttributeType, int> YouthAttributes { get; init; }
    public required IReadOnlyDictionary<AttributeType, int> LegendAttributes { get; init; }
    public required IReadOnlyList<BuiltAttributeRow> Rows { get; init; }
    public required int CurrentAbility { get; init; }
    public required int PotentialAbility { get; init; }
    public required LegendMaturity Maturity { get; init; }
    public required bool MaturityWasSuggested { get; init; }
    public required string MaturityReason { get; init; }
    public required int AbilityAtSeventeen { get; init; }
    public required int AbilityAtEighteen { get; init; }
    public required int ProjectedAbility { get; init; }
    public required double ProjectedLikeness { get; init; }
    public required double SignatureRetention { get; init; }
    public required double OrdinaryRetention { get; init; }
    /// <summary>
    /// These two match-engine scores are the only result members that are not required, and they
    /// may be null.
    /// </summary>
    public int? LegendMatchEngineScore100 { get; init; }
    public int? YouthMatchEngineScore100 { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}
