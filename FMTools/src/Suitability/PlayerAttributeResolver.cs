using FMReader.Models;
using FMTools.Projection;

namespace FMTools.Suitability;

/// <summary>
/// Reads one attribute, named as in <see cref="AttributeType"/>, from a player's packs.
/// </summary>
public static class PlayerAttributeResolver
{
    /// <summary>
    /// The value, or null when the name is not an attribute or its pack is missing. In the
    /// goalkeeping domain FirstTouch and Passing are read from the Goalkeeping pack when the player
    /// has one; elsewhere the Technical pack's values win, as in the flattener.
    /// </summary>
    public static int? Resolve(PlayerAttributes attributes, string name, bool goalkeeperDomain)
    {
        if (!Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type) || !Enum.IsDefined(type))
        {
            return null;
        }

        if (goalkeeperDomain && attributes.Goalkeeping is { } keeper)
        {
            if (type == AttributeType.FirstTouch) return keeper.FirstTouch;
            if (type == AttributeType.Passing) return keeper.Passing;
        }

        return PlayerAttributesFlattener.Flatten(attributes).TryGetValue(type, out var value) ? value : null;
    }
}
