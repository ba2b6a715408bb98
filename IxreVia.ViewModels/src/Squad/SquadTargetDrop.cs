using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// A player card that landed on a transfer-target slot: which slot, which player, which row and what tier, so the host can decide what the drop means.
///</summary>
public sealed record SquadTargetDrop(SquadSlot Slot, long UniqueId, SquadSlotEntry Row, ProfileTier Tier);
