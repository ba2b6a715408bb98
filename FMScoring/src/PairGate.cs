/*
 * Pair gate kinds: None as the zero default, then Shut, Compatriots, AgeGap.
 */
namespace FMScoring;

public enum PairGate
{
    None,
    Shut,
    Compatriots,
    AgeGap,
}
