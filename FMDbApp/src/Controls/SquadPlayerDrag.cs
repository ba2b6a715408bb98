using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Controls;

/// <summary>
/// Shared in-memory side channel for the same-client squad-slot drag.  PlayerView sets this on
/// drag start and clears it on drop; SquadViewModel reads it to resolve a drop message back to
/// the originating slot and the profile tier the copy should preserve.
/// </summary>
internal static class SquadPlayerDrag
{
    /// <summary>
    /// Null means no same-client drag is pending; a single static slot lets each new drag overwrite
    /// the last.
    /// </summary>
    public static Dragged? Current { get; set; }

    public sealed record Dragged(long UniqueId, SquadSlot From, ProfileTier Tier);
}
