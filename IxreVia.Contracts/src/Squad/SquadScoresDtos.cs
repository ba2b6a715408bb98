namespace IxreVia.Contracts.Squad;

/// <summary>The squad, with each player's ability, projected ability and attributes
/// split into Now and Future perspectives, scored in every position they can play.</summary>
public sealed record SquadScoresResponse(IReadOnlyList<SquadPlayerScoresDto> Players);

/// <summary>
/// One entry per player, holding the same shape twice: once as the player stands now and once for
/// the future perspective, so both can be compared field by field. Each half carries its own
/// IsProjected flag rather than assuming Future is projected. UniqueId is the player's identifier
/// for both halves.
/// </summary>
public sealed record SquadPlayerScoresDto(long UniqueId, SquadPerspectiveScoresDto Now, SquadPerspectiveScoresDto Future);

/// <summary>Per-player data taken from one perspective (now, or when projected/ageing).</summary>
public sealed record SquadPerspectiveScoresDto(int CurrentAbility, bool IsProjected,
    IReadOnlyDictionary<string, int> Attributes, IReadOnlyList<SquadPositionScoresDto> Positions);

/// <summary>The score pair — In-Possession and Out-of-Possession — for one (position × player),
/// plus the club's current <see cref="Assignment"/> for it (which the client can diverge from).</summary>
public sealed record SquadPositionScoresDto(
    string PositionTypeName, string Key, int Assignment,
    double InPossession, double OutOfPossession,
    /// <summary>Effective Club CA — the CA the engine used to rate this player at this position
    /// with, blended by their familiarity there. Null when the upstream response omitted it.</summary>
    int? EffectiveCa,
    IReadOnlyDictionary<string, double> InPossessionRoles,
    IReadOnlyDictionary<string, double> OutOfPossessionRoles,
    /// <summary>Effective Club CA the engine would use if the player's familiarity at the natural
    /// position became full (1.0). The delta from <see cref="EffectiveCa"/> quantifies what the
    /// player is losing by being out of place. Null when upstream omitted it.</summary>
    int? EffectiveCaIfFamiliar = null,
    IReadOnlyDictionary<string, double>? InPossessionRolesIfFamiliar = null,
    IReadOnlyDictionary<string, double>? OutOfPossessionRolesIfFamiliar = null);
