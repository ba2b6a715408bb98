namespace FMPlayerDb.Legends;

/// <summary>Reportable per-legend outcome: whether the legend was placed, on which host, and any notes.</summary>
public sealed record LegendPlacementResult(
    string Name,
    uint HostUid,
    bool Placed,
    string HostName,
    IReadOnlyList<string> Notes);
