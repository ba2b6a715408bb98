namespace IxreVia.Application.Legends;

/// <summary>
/// What the run is working with.
/// </summary>
/// <param name="CataloguePaths">The candidate files, in order.</param>
/// <param name="PortraitFolder">A directory of portraits.</param>
/// <param name="GraphicsFolder">FM's own pictures, when known.</param>
/// <param name="ReputationCap">An optional cap on reputation.</param>
/// <param name="MaxHostAge">Refuses a host older than this.</param>
/// <param name="MaxHostCurrentAbility">Refuses a host stronger than this in current ability.</param>
public sealed record LegendOptions(
    IReadOnlyList<string> CataloguePaths,
    string PortraitFolder,
    string? GraphicsFolder = null,
    int? ReputationCap = null,
    int MaxHostAge = 21,
    int MaxHostCurrentAbility = 95);
