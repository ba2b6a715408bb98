/*
 * Two phases of play; InPossession is zero and so the default.
 */
namespace FMScoring;

public enum TePhase
{
    InPossession,
    OutOfPossession,
}
