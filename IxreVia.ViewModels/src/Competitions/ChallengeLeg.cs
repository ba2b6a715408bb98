namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// One leg of a challenge, kept as a value per leg (rather than a positional tuple) so other views
/// share the shape.
/// </summary>
public sealed record ChallengeLeg(string Label, string Flag, string Of, IReadOnlyList<string> Competitions);
