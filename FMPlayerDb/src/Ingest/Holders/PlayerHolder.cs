/*
 * Holds one holder's mutable state for HolderResolver: matched sightings widen the seen range, the
 * latest one sets potential ability and goalkeeper status, and the latest with usable identity
 * sets the identity fields.
 */
namespace FMPlayerDb.Ingest.Holders;

/// <summary>One row of <c>holder.player_holder</c> (ADR 0002).</summary>
public sealed class PlayerHolder
{
    /// <summary>
    /// The resolver issues each new id as one past the largest id it has loaded or issued.
    /// </summary>
    public required long HolderId { get; init; }

    /// <summary>The save's 32-bit unique identifier.</summary>
    public required uint UniqueId { get; init; }

    /// <summary>
    /// With LastSeenGameDate, bounds the range a sighting's distance is measured from; a date
    /// inside it counts as zero days away.
    /// </summary>
    public required DateOnly FirstSeenGameDate { get; set; }

    public required DateOnly LastSeenGameDate { get; set; }

    /// <summary>
    /// Null until a sighting with usable identity arrives; an earlier-dated sighting never
    /// overwrites it.
    /// </summary>
    public DateOnly? IdentityGameDate { get; set; }

    public string? IdentitySource { get; set; }

    public string? Name { get; set; }

    public DateOnly? DateOfBirth { get; set; }

    public long? FirstNameId { get; set; }

    public long? SurnameId { get; set; }

    public int PotentialAbility { get; set; }

    public bool IsGoalkeeper { get; set; }

    /// <summary>
    /// Null means unknown, so matching ignores sex, and even an older sighting may fill it in.
    /// </summary>
    public bool? IsFemale { get; set; }

    /// <summary>How many sightings matched to this holder skipped another holder of the same uid.</summary>
    public int Conflicts { get; set; }

    /// <summary>Person fields; null until known.</summary>
    public string? FirstName { get; set; }

    public string? Surname { get; set; }

    public string? CommonName { get; set; }

    public string? FullBirthName { get; set; }

    public long? NationId { get; set; }

    public string? Nation { get; set; }

    public string? NationName { get; set; }

    public string? NationCode { get; set; }

    public long? HeightCm { get; set; }

    public long? TraitMask { get; set; }

    public long? TraitCount { get; set; }

    public string? Traits { get; set; }

    public long? LastClubId { get; set; }

    public string? LastClub { get; set; }

    public string? LastClubName { get; set; }

    public long? LastCurrentAbility { get; set; }

    public string? LastPositionSummary { get; set; }
}
