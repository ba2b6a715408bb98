/*
 * Immutable record pairing one point's labels with its X/Y coordinates.
 */
namespace IxreVia.ViewModels.Charts;

/// <summary>
/// Size must be passed, even as null; only Age may be omitted.
/// </summary>
public sealed record BubblePoint(long UniqueId, string Name, string Position, string Context, 
                           double X, double Y,
                           double? Size, int? Age = null);
