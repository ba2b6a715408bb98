using System.Linq;

namespace FMScoring;

/// <summary>
/// Carries the human-readable completion summary of a derived-data refresh.
/// </summary>
public sealed record DerivedResults(string Scored, string Projected, string Calibrated, string Price, string JoinLikelihood, string Eligibility)
{
    /// <summary>
    /// Keeps field order and skips null or whitespace lines; all blank yields an empty string.
    /// </summary>
    public string Summary => string.Join(", ", new[] { Scored, Projected, Calibrated, Price, JoinLikelihood, Eligibility }.Where(line => !string.IsNullOrWhiteSpace(line)));
}
