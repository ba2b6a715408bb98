/*
 * Four join bases; None is first, so it is the zero default.
 */
namespace FMScoring;

public enum JoinBasis
{
    None,
    FmStored,
    Gate,
    Estimate,
}
