/*
 * Builds a PlayerAttributes from an attribute-to-value map: it creates empty groups for all six
 * categories, then passes them with the map to PlayerAttributesFlattener.ApplyProjected and
 * returns its result.
 */
using FMReader.Models;
using FMTools.Models.Attributes;
using FMTools.Projection;

namespace FMTools.Builder;

public static class AttributeVector
{
    public static PlayerAttributes ToPlayerAttributes(IReadOnlyDictionary<AttributeType, int> attributes)
        => PlayerAttributesFlattener.ApplyProjected(new PlayerAttributes
        {
            Technical = new Technical(),
            Goalkeeping = new Goalkeeping(),
            SetPieces = new SetPieces(),
            Mental = new Mental(),
            Physical = new Physical(),
            Hidden = new Hidden(),
        }, attributes);
}
