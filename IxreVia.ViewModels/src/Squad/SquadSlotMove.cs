using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// A player card that was carried from one transfer-target slot to another. From/To may be null when that end has no slot.
///</summary>
public sealed record SquadSlotMove(SquadSlot? From, long UniqueId, SquadSlot? To, ProfileTier Tier);
