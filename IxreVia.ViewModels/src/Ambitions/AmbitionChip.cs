namespace IxreVia.ViewModels.Ambitions;

/// <summary>The top bar chip: how many ambitions are in trouble, not everything on track, so a
/// healthy season leaves the bar exactly as it was.</summary>
public sealed record AmbitionChip(AmbitionState State, string Text, string Figure)
{
    /// <summary>
    /// Derived from State every time, so the icon and the state never disagree.
    /// </summary>
    public string Icon => AmbitionStates.Icon(State);
}
