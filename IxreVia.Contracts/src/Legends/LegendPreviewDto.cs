namespace IxreVia.Contracts.Legends;

/// <summary>
/// Pre-queue evaluation of the typed names in a Legends paste, as the app
/// validates it while composing a queue — nothing is queued and no session
/// is touched.
/// </summary>
public sealed record LegendPreviewDto(
    IReadOnlyList<LegendRowDto> Legends,
    int Placeable,
    int Blocked);
