using FMPlugin.Contracts;

namespace IxreVia.Contracts.Import;

/// <summary>
/// One club loaded from a save's database. The optional fields are nullable
/// because a save may leave them blank.
/// </summary>
public sealed record Club(
        uint Id,
        string Name,
        string ShortName,
        int NationId = 0,
        int? Reputation = null,
        ClubDivision? Division = null,
        int? BalanceGbp = null,
        City? City = null,
        IReadOnlyList<ClubRivalry>? Rivals = null);

/// <summary>One rivalry: this club against <see
/// cref="RivalClubId"/>.</summary>
public readonly record struct ClubRivalry(uint RivalClubId, byte Level, byte Class, bool Fierce);

/// <summary>
/// A city row from the save's database, with its coordinates.
/// </summary>
public readonly record struct City(uint Id, float Latitude, float Longitude);
