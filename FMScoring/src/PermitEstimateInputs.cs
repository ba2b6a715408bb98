using System.Collections.Generic;

namespace FMScoring;

/// <summary>
///     The facts of one candidate that the work permit estimate turns on.
/// </summary>
public readonly record struct PermitEstimateInputs(
    int? Age,
    int? Caps,
    string? NationName,
    int? NationRank,
    string? LeagueName,
    int? CurrentLeagueBand,
    IReadOnlyList<LeagueSpell> RecentLeagues,
    bool LeagueHistoryKnown = true,
    bool AtClubUnderSameScheme = false,
    string? ClubNationName = null,
    int? CallUpRegister = null,
    bool CareerStartInternationals = false,
    System.DateOnly? MovedToNation = null,
    bool SpeaksEnglish = false,
    System.DateOnly? GameDate = null,
    ClubPoints? Club = null,
    NationalRecord? National = null,
    bool FreeAgent = false,
    bool LivedInScheme = false);
