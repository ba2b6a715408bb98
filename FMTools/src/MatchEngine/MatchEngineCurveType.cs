/*
 * Six match engine curve kinds; ContinuousMeta is first, hence the default.
 */
namespace FMTools.MatchEngine;

public enum MatchEngineCurveType
{
    ContinuousMeta,
    StrongContinuous,
    ModerateContinuous,
    ThresholdSix,
    ThresholdTen,
    LowImpact,
}
