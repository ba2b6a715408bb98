namespace FMDatabase.Save;

/// <summary>
/// A managed career's club together with the teams of its playing hierarchy.
/// </summary>
public sealed record SaveClubSquads(
    uint CareerId, string ManagerName, uint ManagedClubId,
    string ManagedClubName, string? ManagedClubShortName, IReadOnlyList<SaveSquadTeam> Teams);
