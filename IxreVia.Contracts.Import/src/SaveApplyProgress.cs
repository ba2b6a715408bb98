/*
 * Reports a save apply's current stage with items done so far and an optional total.
 */
namespace IxreVia.Contracts.Import;

public sealed record SaveApplyProgress(string Stage, int Done = 0, int? Total = null);
