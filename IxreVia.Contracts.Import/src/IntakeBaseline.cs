/*
 * Groups a resolved intake pool, its players and a save snapshot into one immutable value.
 */
namespace IxreVia.Contracts.Import;

/// <summary>
/// Equality uses the Players list's own Equals, so separate lists with the same players may compare
/// unequal.
/// </summary>
public sealed record SaveIntakeResolved(
    IntakePoolResolution Resolution,
    IReadOnlyList<PostIntakePlayer> Players,
    SaveIntakeSnapshot Snapshot);
