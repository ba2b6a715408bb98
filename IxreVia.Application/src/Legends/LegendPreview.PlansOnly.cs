using IxreVia.Core.Legends;

namespace IxreVia.Application.Legends;

/// <summary>What the preview built: a plan for every legend.</summary>
public sealed record LegendPreview(IReadOnlyList<LegendPlan> Plans);
