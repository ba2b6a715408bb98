namespace FMPlayerDb.Pages;

/// <summary>
/// The save-free part of a Holiday view read: the managed club's squad and loanees, the team and
/// competition lookups, the captured season figures and the played names, all from <c>career.db</c>.
/// Travels to the build helper inside <see cref="Ingest.HolidayHelperJob"/>, so the parameter order is
/// the serialised constructor's.
/// </summary>
public sealed record HolidayCareer(
    long ManagedClubId,
    string ClubShortName,
    IReadOnlyList<HolidayCareerMember> Members,
    IReadOnlyList<HolidayCareerLoanee> Loanees,
    IReadOnlyDictionary<uint, string> TeamNames,
    IReadOnlyDictionary<uint, long> TeamClubs,
    IReadOnlyList<HolidayCareerCompetition> Competitions,
    IReadOnlyList<HolidayCareerFigure> Captured,
    IReadOnlyDictionary<long, string>? PlayedNames);
