namespace FMScoring;

/// <param name="Name">Stable factor identifier for aggregation (e.g. "contract", "wage_history", "club_strength").</param>
/// <param name="Contribution">Contribution to the join likelihood; the sign is meaningful.</param>
/// <param name="Reason">Human-readable "why this signal is what it is".</param>
public readonly record struct JoinFactor(string Name, int Contribution, string Reason);
