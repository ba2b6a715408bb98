/*
 * Immutable record describing one career, its save, managed club, player count and build state,
 * for JSON transport; each wire name is fixed by JsonPropertyName and does not follow the C#
 * property name.
 */
using System;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Careers;

/// <summary>
/// Only SelectedSaveId has a default value, so it alone can be left out of the positional
/// constructor call; the nullable dates must be passed explicitly, even as null.
/// </summary>
public sealed record CareerDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("careerId")] uint CareerId,
    [property: JsonPropertyName("saveName")] string SaveName,
    [property: JsonPropertyName("gameDatabaseVersion")] int GameDatabaseVersion,
    [property: JsonPropertyName("saveGameDate")] DateOnly? SaveGameDate,
    [property: JsonPropertyName("managedClubId")] long ManagedClubId,
    [property: JsonPropertyName("managedClubName")] string ManagedClubName,
    [property: JsonPropertyName("playerCount")] int PlayerCount,
    [property: JsonPropertyName("status")] CareerBuildStatus Status,
    [property: JsonPropertyName("statusMessage")] string StatusMessage,
    [property: JsonPropertyName("lastUploadUtc")] DateTime? LastUploadUtc,
    [property: JsonPropertyName("lastBuiltUtc")] DateTime? LastBuiltUtc,
    [property: JsonPropertyName("hasIntakeSnapshot")] bool HasIntakeSnapshot,
    [property: JsonPropertyName("selectedSaveId")] Guid? SelectedSaveId = null);
