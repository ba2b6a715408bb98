/*
 * Fourteen pitch positions, numbered 0 for GK through 13 for ST.
 */
namespace FMScoring;

public enum TePosition
{
    GK,
    DL,
    DC,
    DR,
    WBL,
    WBR,
    DM,
    ML,
    MC,
    MR,
    AML,
    AMC,
    AMR,
    ST,
}
