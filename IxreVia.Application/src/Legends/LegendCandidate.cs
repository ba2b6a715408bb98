namespace IxreVia.Application.Legends;

/// <summary>
/// One sanitized, deterministic legend source payload extracted from an S3 record.
/// </summary>
/// <param name="Name">The editable current surname / template name.</param>
/// <param name="HomeClub">The current club name, or an empty string when free.</param>
/// <param name="HomeClubId">The stable numeric current club id, or 0 when free.</param>
/// <param name="FreeAgent">Whether the source payload was free.</param>
/// <param name="CurrentAbility">The validated current ability.</param>
/// <param name="PotentialAbility">The validated potential ability.</param>
/// <param name="Attributes">The raw fixed-index outfield attributes.</param>
/// <param name="Positions">The raw five-slot ordered position array.</param>
/// <param name="Personality">The 14-slot personality sentinel array.</param>
/// <param name="HeightCm">The validated height, or null when absent.</param>
/// <param name="FirstName">The editable first name / template first name.</param>
/// <param name="Surname">The editable surname / template surname.</param>
/// <param name="FirstNameAliases">Deterministic alias words beyond the editable first name, sorted ordinally.</param>
/// <param name="SurnameAliases">Deterministic alias words beyond the editable surname, sorted ordinally.</param>
/// <param name="PortraitFile">The stable portrait filename stem used by installed portrait tooling.</param>
/// <param name="Source">The source currency value from the S3 payload.</param>
/// <param name="Warnings">Non-fatal source notes that remained attached to the candidate.</param>
/// <param name="DateOfBirth">The raw absolute S3 birth date used only to derive training age, or null when absent.</param>
/// <param name="NationId">The stable S3 nation id.</param>
/// <param name="NationName">The nation name, or empty string when the id mapping is absent.</param>
/// <param name="LeftFoot">The raw left-foot symbolic override, or 0 when absent.</param>
/// <param name="RightFoot">The raw right-foot symbolic override, or 0 when absent.</param>
/// <param name="ApproximateAge">The approximate pre-migration training age, or null when DateOfBirth is absent.</param>
public sealed record LegendCandidate(
    string Name,
    string HomeClub,
    long HomeClubId,
    bool FreeAgent,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyDictionary<string, int> Attributes,
    IReadOnlyList<int> Positions,
    IReadOnlyList<int> Personality,
    int? HeightCm,
    string FirstName,
    string Surname,
    IReadOnlyList<string> FirstNameAliases,
    IReadOnlyList<string> SurnameAliases,
    string PortraitFile,
    string Source,
    IReadOnlyList<string> Warnings,
    string? DateOfBirth = null,
    int NationId = 0,
    string? NationName = null,
    int LeftFoot = 0,
    int RightFoot = 0,
    int? ApproximateAge = null);
