namespace FMDatabase.Save;

// A save staff member row carries no name when it is backed by a player record; a native member
// carries its identity inline.

/// <summary>One staff member read from a save file.</summary>
/// <param name="StaffId">Primary key. Player-backed rows are folded with
///  <see cref="PlayerStaffKey"/> by <see cref="Key"/>; native rows are used raw.</param>
/// <param name="Offset">Record offset in the source save file.</param>
/// <param name="HomeReputation">Home reputation.</param>
/// <param name="CurrentReputation">Current reputation.</param>
/// <param name="WorldReputation">World reputation.</param>
/// <param name="CurrentAbility">Current ability.</param>
/// <param name="PotentialAbilityRaw">Raw potential ability value.</param>
/// <param name="Formations">Per-role aptitude bytes.</param>
/// <param name="Attributes">Attribute block bytes.</param>
/// <param name="CoachingSpecialism">Coaching specialism.</param>
/// <param name="PreferredJob">Preferred job.</param>
/// <param name="Name">Native inline name; null for player-backed rows.</param>
/// <param name="DateOfBirth">Native inline date of birth; null for player-backed rows.</param>
/// <param name="NationCode">Nationality.</param>
/// <param name="Personality">Personality block bytes.</param>
/// <param name="Job">Job index; null when absent.</param>
/// <param name="JobTitle">Job title index; null when absent.</param>
/// <param name="TeamCode">Squad packed value; 0 when unplaced.</param>
/// <param name="EmployerClubId">Employer back-reference.</param>
/// <param name="Wage">Wage.</param>
/// <param name="ContractStart">Contract start.</param>
/// <param name="ContractExpiry">Contract expiry.</param>
/// <param name="JoinedClub">Date joined club.</param>
/// <param name="Row">Card-order index.</param>
/// <param name="BioMoveDate">Native-only move date; often null.</param>
/// <param name="BioStart">Career start value.</param>
/// <param name="JobPreferences">Per-job aptitude bytes.</param>
/// <param name="FootballGame">Per-game flag.</param>
/// <param name="PlayerUid">Player UID when player-backed; <see cref="Key"/> folds it under
///  <see cref="PlayerStaffKeyBase"/>.</param>
public sealed record SaveStaffMember(
    uint StaffId,
    long Offset,
    int HomeReputation,
    int CurrentReputation,
    int WorldReputation,
    int CurrentAbility,
    short PotentialAbilityRaw,
    byte[] Formations,
    byte[] Attributes,
    byte CoachingSpecialism,
    byte PreferredJob,
    NameBlock? Name,
    DateOnly? DateOfBirth,
    uint NationCode,
    byte[] Personality,
    int? Job,
    int? JobTitle,
    uint TeamCode,
    uint EmployerClubId,
    long? Wage,
    DateOnly? ContractStart,
    DateOnly? ContractExpiry,
    DateOnly? JoinedClub = null,
    uint Row = 0,
    DateOnly? BioMoveDate = null,
    long? BioStart = null,
    byte[]? JobPreferences = null,
    byte FootballGame = 0,
    uint? PlayerUid = null)
{
    /// <summary>Player-backed staff id base (playerStaffId + 0x100000000).</summary>
    public const long PlayerStaffKeyBase = 4294967296L;

    /// <summary>Folds a player UID into <see cref="PlayerStaffKeyBase"/> space.</summary>
    public static long PlayerStaffKey(uint playerUid) => PlayerStaffKeyBase + playerUid;

    /// <summary>Identity: folded player key when player-backed (<see cref="PlayerUid"/> non-null),
    ///  raw <see cref="StaffId"/> for native rows.</summary>
    public long Key => PlayerUid is { } uid ? PlayerStaffKey(uid) : StaffId;
}
