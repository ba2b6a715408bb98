namespace IxreVia.ViewModels.Charts;

/// <summary>
/// Equality compares every field; Size and Age may be null.
/// </summary>
public sealed record BubblePoint(long Id, string Name, string Tag, string Where, 
                           double X, double Y,
                           double? Size, int? Age = null);
