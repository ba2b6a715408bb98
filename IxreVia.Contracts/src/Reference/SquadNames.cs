/*
 * Immutable records nest per-nation first-name and surname lists inside a dictionary keyed by
 * integer, alongside a version number.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Reference;

public sealed record NameCensusDto(
    int GameDatabaseVersion,
    IReadOnlyDictionary<int, NationNamesDto> Nations);

public sealed record NationNamesDto(
    string Nation,
    IReadOnlyList<NameEntryDto> FirstNames,
    IReadOnlyList<NameEntryDto> Surnames);

/// <summary>
/// Count defaults to zero when a caller omits it.
/// </summary>
public sealed record NameEntryDto(
    uint Id,
    string Text,
    int Count = 0);
