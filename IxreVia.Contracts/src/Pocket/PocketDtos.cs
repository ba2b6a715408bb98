namespace IxreVia.Contracts.Pocket;

/// <summary>
/// One saved career from the pocket tier's perspective: just enough to list it and
/// to decide whether documents can flow both ways. Carries no board-situation
/// fields — those need FM's databases (or an adapter playing projection) and the
/// pocket tier runs with neither, so they arrive as separate documents, not baked
/// into the catalogue.
/// </summary>
public sealed record PocketCareerDto(
    string Key,
    string File,
    string SaveName,
    string ClubName,
    string Game,
    DateOnly? SaveDate,
    int PlayerCount,
    DateTimeOffset BuiltUtc,
    bool HasProjection);

/// <summary>
/// The pocket catalogue: which tier (named by the passphrase) and the careers
/// queued or synced for it.
/// </summary>
public sealed record PocketCareerListDto(
    string PcName,
    IReadOnlyList<PocketCareerDto> Careers,
    string? PassToken = null);
