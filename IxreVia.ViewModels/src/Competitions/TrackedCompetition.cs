namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// One tracked competition, kept as a value per entry (rather than a positional tuple) so other
/// views share the shape.
/// </summary>
public sealed record TrackedCompetition(
    string Key, string Name, string Art, IReadOnlyList<uint> Ids, IReadOnlyList<string> Aliases);
