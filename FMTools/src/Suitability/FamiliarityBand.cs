/*
 * Six familiarity bands; declaration order makes Ineffectual 0 and Natural 5.
 */
namespace FMTools.Suitability;

public enum FamiliarityBand
{
    Ineffectual,
    Awkward,
    Unconvincing,
    Competent,
    Accomplished,
    Natural,
}
