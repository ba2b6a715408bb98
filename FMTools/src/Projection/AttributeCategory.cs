/*
 * Six attribute groups; Technical is first, so an unset value reads Technical.
 */
namespace FMTools.Projection;

public enum AttributeCategory
{
    Technical,
    Mental,
    Physical,
    Goalkeeping,
    SetPieces,
    Hidden,
}
