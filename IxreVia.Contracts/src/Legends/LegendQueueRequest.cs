namespace IxreVia.Contracts.Legends;

/// <summary>
/// The request for the Legends Preview answer and a later queue run.
/// </summary>
/// <param name="LegendNames">The request composer's pasted names — validated
/// and capped by the host, not here.</param>
/// <param name="ReputationCap">Carry the matched player's reputation, capped
/// to this ceiling when set.</param>
/// <param name="WritePortraits">Commit only (preview ignores it). Whether
/// placing a row also ships the captured source portrait. Defaults true.</param>
public sealed record LegendQueueRequest(
    IReadOnlyList<string> LegendNames,
    int? ReputationCap = null,
    bool WritePortraits = true);
