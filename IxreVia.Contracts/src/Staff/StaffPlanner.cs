namespace IxreVia.Contracts.Staff;

/// <summary>
/// DTOs pour le planificateur du staff (/planning/staff).
/// </summary>
/// <param name="ClubId">Club dont le staff est lu.</param>
/// <param name="Squads">Effectif complet du club (lazy, chargé au clic).</param>
public sealed record StaffPlannerDto(
    bool HasStaff,
    long? ClubId,
    string? ClubName,
    StaffGame Game,
    string? GameDate,
    int? ClubReputation,
    long? FirstTeamCode,
    string? LeagueName,
    int LeagueClubs,
    IReadOnlyList<StaffRow> Staff,
    IReadOnlyList<StaffLeagueRoleDto> League,
    IReadOnlyList<StaffSquadDto>? Squads = null
)
{
    /// <summary>
    /// Shared placeholder for when there is no staff to show. Staff and League are empty arrays
    /// rather than null, so callers can enumerate them without null checks. Squads stays null,
    /// meaning not loaded yet, because squads are fetched lazily. Game still needs a concrete
    /// value, here Fm26. Derive variants with `with`.
    /// </summary>
    public static StaffPlannerDto Empty { get; } = new(
        false, null, null, StaffGame.Fm26, null, null, null, null, 0,
        Array.Empty<StaffRow>(), Array.Empty<StaffLeagueRoleDto>(), null);
}

/// <summary>Best occupant d'un poste, pour la row comparative «ligue». Side : 0 propre effectif, 1 rival (un seul).</summary>
public sealed record StaffLeagueRoleDto(
    string RoleKey, long ClubId, string ClubName, int BestRoleCa, string BestName, int Count, int Side = 0);

/// <summary>Effectif lazy d'un club pour le picker de squad custom.</summary>
public sealed record StaffSquadDto(long TeamCode, string Name, int Side);

/// <summary>Ligne persistée du staff planner.</summary>
public sealed record StaffPlannerStateDto(string Json, long Version, DateTime UpdatedUtc);

/// <summary>Save CAS : <paramref name="Json"/> remplace le state si la version attendue correspond.</summary>
public sealed record SaveStaffPlannerStateRequest(string Json, long KnownVersion);
