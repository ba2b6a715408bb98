/*
 * Immutable record reporting a career build's status, stage, progress and message, serialized
 * through System.Text.Json with fixed camelCase wire names.
 */
using System;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Careers;

/// <summary>
/// SaveName and SaveGameDate default to null, so callers may omit them when constructing the
/// record.
/// </summary>
public sealed record BuildStatusDto(
    [property: JsonPropertyName("status")] CareerBuildStatus Status,
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("progress")] double Progress,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc,
    [property: JsonPropertyName("saveName")] string? SaveName = null,
    [property: JsonPropertyName("saveGameDate")] DateOnly? SaveGameDate = null);
