using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Careers;

/// <summary>
/// What a loaded save offers for searching. Every member after SaveLabel has a default, so callers
/// may omit them, and readers must handle null Leagues and Traits.
/// </summary>
public sealed record CareerSearchContextDto(
    int PlayerCount,
    IReadOnlyList<NationOptionDto> Nations,
    IReadOnlyList<string> Seasons,
    bool HasProjection,
    IReadOnlyList<string> MissingColumns,
    string SaveLabel,
    long SeasonStatRowCount = 0,
    // True when the engine can scope a search by the league each player plays in.
    bool KnowsLoadedLeagues = false,
    // The leagues from the loaded save, with their reputation level.
    IReadOnlyList<LeagueOptionDto>? Leagues = null,
    // Selectable traits, driving the Trait multiselect.
    IReadOnlyList<TraitOptionDto>? Traits = null,
    // Default role-fit formula; clients may use as a visible default only.
    string? RoleFitModel = null);

/// <summary>How many attribute rows a save holds per season, independent of how many stat rows it has.</summary>
public sealed record SeasonCoverageDto(string Season, int StatPlayers, int AttributePlayers);

/// <summary>
/// A named league from the loaded save, with its nation and reputation level.
/// </summary>
public sealed record LeagueOptionDto(int Id, string Name, string Nation, int Reputation);

/// <summary>A selectable nation.</summary>
public sealed record NationOptionDto(int Id, string Name);

/// <summary>
/// A selectable trait, listed by name alongside its Bit value.
/// </summary>
public sealed record TraitOptionDto(int Bit, string Name);

/// <summary>
/// A save's place and progress in the upload processing queue; UploadedUtc may be null.
/// </summary>
public sealed record UploadQueueEntryDto(
    Guid CareerId,
    string SaveName,
    CareerBuildStatus Status,
    string Stage,
    double Progress,
    DateTime? UploadedUtc,
    int Position);
