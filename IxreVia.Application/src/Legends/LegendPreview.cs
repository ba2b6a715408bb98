namespace IxreVia.Application.Legends;

/// <summary>
/// A run, before anything is written.
/// </summary>
public sealed record LegendPreview(IReadOnlyList<LegendPlan> Plans)
{
    public int Placeable => Plans.Count(p => p.Placement is not null);

    public int Blocked => Plans.Count - Placeable;

    /// <summary>
    /// A run with no placeable plan has nothing to write.
    /// </summary>
    public bool CanWrite => Placeable > 0;
}
