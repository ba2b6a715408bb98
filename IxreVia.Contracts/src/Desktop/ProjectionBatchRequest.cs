namespace IxreVia.Contracts.Desktop;

/// <summary>Desktop app -> web: project player attributes for a batch of players.</summary>
public sealed record ProjectionBatchRequest(
    IReadOnlyList<string> Attributes,
    IReadOnlyList<ProjectionWirePlayer> Players)
{
    /// <summary>
    /// This is the most players one batch may carry. The record itself does not enforce it.
    /// </summary>
    public const int MaxPlayers = 5000;
}
