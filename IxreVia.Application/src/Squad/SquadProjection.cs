using IxreVia.Contracts;
using FMReader.Models;

namespace IxreVia.Application.Squad;

/// <summary>
/// A missing projected row falls back to the live perspective with IsProjected false. A missing
/// projected ability keeps the current ability.
/// </summary>
public static class SquadProjection
{
    public static SquadPerspective Current(FoundPlayer player) => new(player.Attributes, player.CurrentAbility, false);
    /// <summary>A projected horizon, read straight off the store - the attributes the cube developed.</summary>
    public static SquadPerspective FromStored(FoundPlayer player, PlayerRow? projectedRow, int? projectedAbility) => projectedRow is null
        ? Current(player)
        : new(IxreVia.Application.Players.PlayerRowMapper.ToFoundPlayer(projectedRow).Attributes,
            projectedAbility ?? player.CurrentAbility, true);
}
