/*
 * Immutable tracker state: a template key, tracked competition ids, a string-to-string map of
 * custom names, a Version number and a UTC update time.
 */
using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Squad;

public sealed record CompetitionTrackerStateDto(
    string TemplateKey,
    IReadOnlyList<long> TrackedCompetitionIds,
    IReadOnlyDictionary<string, string> CustomNames,
    long Version,
    DateTime UpdatedUtc);
