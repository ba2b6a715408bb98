/*
 * Bundles one subject's identity, wage, nationality, league, club and national data into a single
 * immutable value compared field by field.
 */
using System.Collections.Generic;

namespace FMScoring;

/// <summary>
/// Only the first seven parameters are required; the rest default to null or false, so callers can
/// name just those they know.
/// </summary>
public readonly record struct EligibilitySubject(
        long UniqueId, int? NationId, int? WageGbpPerWeek, bool IsGoalkeeper,
        int? BirthYear, int? Caps, int? ContractType,
        int? Age = null, string? LeagueName = null, int? LeagueReputation = null,
        int? ClubNationId = null, int? LoanClubNationId = null, int? CurrentLeagueBand = null,
        IReadOnlyList<LeagueSpell>? RecentLeagues = null, bool LeagueHistoryKnown = false,
        int? CallUpRegister = null,
        DateOnly? MovedToNation = null,
        bool? SpeaksEnglish = null,
        ClubPoints? Club = null,
        NationalRecord? National = null,
        bool FreeAgent = false,
        bool LivedInScheme = false);
