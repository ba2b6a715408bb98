using System.Collections.Generic;

namespace IxreVia.Contracts.Instructions;

/// <summary>One legend to place on a host: attribute values plus CA/PA, with optional positions, personality, height, names, name aliases and a portrait file.</summary>
public sealed record LegendPlacementDto(
    string LegendName,
    uint HostUid,
    string HostName,
    string HomeClub,
    IReadOnlyDictionary<string, int> Attributes,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int>? Positions = null,
    IReadOnlyList<int>? Personality = null,
    int? HeightCm = null,
    string? FirstName = null,
    string? Surname = null,
    IReadOnlyList<string>? FirstNameAliases = null,
    IReadOnlyList<string>? SurnameAliases = null,
    string? PortraitFile = null);
