/*
 * Declares three positional records for intake data: one pool player's identity and ability
 * scores, whether a capture exists and how it was resolved, and a snapshot of a save's stage with
 * its candidates.
 */
using IxreVia.Contracts.Intake;

namespace IxreVia.Contracts.Intake;

/// <summary>
/// Record equality compares Attributes and Positions by list reference, not by their elements.
/// </summary>
public sealed record IntakePoolIdentityDto(
    int Slot,
    uint FirstNameId,
    uint SurnameId,
    int NationCode,
    int NationId,
    string Nation,
    string Name,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int> Attributes,
    IReadOnlyList<int> Positions);

/// <summary>
/// IntakeYear, CapturedGameDate and CapturedSaveName are nullable, so each may be absent.
/// </summary>
public sealed record IntakeCaptureStateDto(
    bool HasCapture,
    bool CanPlanAhead,
    int? IntakeYear,
    DateOnly? CapturedGameDate,
    string? CapturedSaveName,
    int CapturedCount,
    IntakeResolutionMethodDto Method,
    string Explanation);

public sealed record IntakeSnapshotDto(
    IntakeStage Stage,
    string SaveName,
    DateOnly? GameDate,
    uint CareerId,
    DateTime SaveStampUtc,
    string Explanation,
    IReadOnlyList<IntakeCandidateDto> Candidates);
