namespace FMScoring;

/// <summary>A player's score for a tactic, overall and per phase.</summary>
public readonly record struct TacticScore(int Overall, int InPossession, int OutOfPossession);
