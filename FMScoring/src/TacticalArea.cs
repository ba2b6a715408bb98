/*
 * Eight tactical areas, numbered 0 to 7 from PassingStyle to OutOfPossessionShape.
 */
namespace FMScoring;

public enum TacticalArea
{
    PassingStyle,
    BuildUp,
    ChanceCreation,
    InPossessionShape,
    LineOfEngagement,
    PressingIntensity,
    PressingTrap,
    OutOfPossessionShape,
}
