/*
 * Three population curve sources, with Natural as zero and the default.
 */
namespace FMScoring;

public enum PopulationCurveSource
{
    Natural,
    Competent,
    Everyone,
}
