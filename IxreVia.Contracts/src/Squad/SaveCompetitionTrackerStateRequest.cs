/*
 * Request with the same fields as the tracker state, except KnownVersion replaces Version and
 * there is no UpdatedUtc.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Squad;

public sealed record SaveCompetitionTrackerStateRequest(
    string TemplateKey,
    IReadOnlyList<long> TrackedCompetitionIds,
    IReadOnlyDictionary<string, string> CustomNames,
    long KnownVersion);
