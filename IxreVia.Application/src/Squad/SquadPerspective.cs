using FMReader.Models;

namespace IxreVia.Application.Squad;

/// <summary>
/// The attributes a score or a report is computed from. Current means the live values; projected
/// means the cube's development output.
/// </summary>
public sealed record SquadPerspective(PlayerAttributes Attributes, int CurrentAbility, bool IsProjected);
