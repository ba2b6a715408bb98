namespace FMPlayerDb.Decode;

/// <summary>
/// A decoded shipped database: the layer, and what the decode counted on the way.
/// </summary>
/// <param name="Layer">The decoded tables.</param>
/// <param name="People">Players written to the layer.</param>
/// <param name="Skipped">People whose record did not decode, left out.</param>
/// <param name="Duplicates">People whose uid an earlier record already held, left out.</param>
/// <param name="NonPlayers">People with no playable position: staff, officials and the like.</param>
public sealed record ShippedDecode(CareerLayer Layer, long People, long Skipped, long Duplicates, long NonPlayers);
