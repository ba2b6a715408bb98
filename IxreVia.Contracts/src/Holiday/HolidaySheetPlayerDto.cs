/*
 * Immutable record for one player on a holiday sheet, with fixed JSON names such as "uniqueID".
 */
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Holiday;

/// <summary>
/// UniqueId, RatingX100, OnMinute and OffMinute are nullable, unlike Name, Position and Started.
/// </summary>
public sealed record HolidaySheetPlayerDto(
    [property: JsonPropertyName("uniqueID")] long? UniqueId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("started")] bool Started,
    [property: JsonPropertyName("ratingX100")] int? RatingX100,
    [property: JsonPropertyName("onMinute")] int? OnMinute,
    [property: JsonPropertyName("offMinute")] int? OffMinute);
