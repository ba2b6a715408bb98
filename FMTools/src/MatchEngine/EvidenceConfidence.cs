/*
 * Confidence labels for evidence; declaration order sets their integer values.
 */
namespace FMTools.MatchEngine;

public enum EvidenceConfidence
{
    ExperimentalHigh,
    ExperimentalMedium,
    Inferred,
    ConventionalFallback,
    Measured,
}
