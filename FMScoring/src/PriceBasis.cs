/*
 * Price bases, with None as the zero default and five named alternatives.
 */
namespace FMScoring;

public enum PriceBasis
{
    None,
    Model,
    ReleaseClause,
    FreeAgent,
    Retiring,
    SaveValue,
}
