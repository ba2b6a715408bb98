/*
 * Six squad fit labels, declared from ExcellentFit down to Peripheral.
 */
namespace FMScoring;

public enum SquadFitLabel
{
    ExcellentFit,
    GoodFit,
    DecentFit,
    UnlikelyCoreSocialGroupFit,
    AwkwardCoreSocialGroupFit,
    Peripheral,
}
