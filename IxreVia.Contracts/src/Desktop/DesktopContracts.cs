using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Desktop
{
    /// <summary>
    /// The desktop's narrow view of one candidate player. <see cref="Attributes"/>
    /// is the CA array in <c>PlayerAttribute</c> order.
    /// </summary>
    public sealed record ProjectionWirePlayer(
        string Position,
        int Age,
        int CurrentAbility,
        int PotentialAbility,
        int? Professionalism,
        int? Ambition,
        int? Pressure,
        int? Temperament,
        int? Controversy,
        int? Adaptability,
        int HeightCm,
        bool IsGenerated,
        int[] Attributes,
        // Additive, defaulted: bucket 0, base injury proneness 0. Older
        // payloads remain valid.
        int GameEdition = 0,
        int InjuryProneness = 0,
        int? Versatility = null,
        int? CurrentReputation = null,
        // Public PA interval; null leaves the point-PA path unchanged.
        int? PotentialAbilityMax = null,
        bool? PotentialAbilityIsRange = null);

    /// <summary>
    /// Model is optional and defaults to null, so a response that omits it still binds, in line
    /// with the defaulted fields on ProjectionWirePlayer.
    /// </summary>
    public sealed record ProjectionBatchResponse(
        IReadOnlyList<string> Attributes,
        IReadOnlyList<ProjectionWireOutcome> Players,
        string? Model = null);

    /// <summary>
    /// Outcome for one player. GrowthBudget stays a double rather than being rounded to the integer
    /// scale of Projected.
    /// </summary>
    public sealed record ProjectionWireOutcome(
        int[] Projected,
        double GrowthBudget,
        ProjectionWireHeight Height);

    /// <summary>
    /// Heights are whole centimetres, but ExpectedGrowthCm stays fractional. LowCm and HighCm bound
    /// the returned height range.
    /// </summary>
    public sealed record ProjectionWireHeight(
        int CurrentCm,
        int ExpectedCm,
        int LowCm,
        int HighCm,
        double ExpectedGrowthCm);
}
