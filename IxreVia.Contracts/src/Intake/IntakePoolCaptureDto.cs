namespace IxreVia.Contracts.Intake;

/// <summary>
/// One possession's full proposed pool as recorded on a preview/commit door.
/// Every candidate is recorded together with its identity.
/// </summary>
public sealed record IntakePoolCaptureDto(
    uint CareerId,
    uint ManagedClubId,
    DateOnly GameDate,
    int IntakeYear,
    DateTime CapturedUtc,
    string? SaveName,
    IReadOnlyList<IntakePoolIdentityDto> Candidates);
