/*
 * A mutable data row for one player: plain auto-properties hold the stored values, and two
 * getters, FriendlyName and PlayerUid, derive their results from those values without storing
 * anything. Nothing in the class checks or links its values, so whoever fills a row must keep
 * related fields in step.
 */
namespace IxreVia.Contracts;

/// <summary>
/// One row of the <c>players</c> table, as the readers materialise it and the writers bind it. Every
/// property is named after its column (callers map the two by reflection); the derived score columns
/// the passes add stand in <c>PlayerRow.Scores.cs</c>. Nullable where the column is.
/// </summary>
public sealed partial class PlayerRow
{
    /// <summary>
    /// PlayerUid reads this same property, so setting UniqueId changes both and the two can never
    /// differ.
    /// </summary>
    public long UniqueId { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, so a new row already has a usable value for
    /// FriendlyName to fall back on.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? Surname { get; set; }
    /// <summary>
    /// FriendlyName uses this only when it has a non-whitespace character: null, "" or "  " all
    /// give Name instead, while "Joe" gives "Joe".
    /// </summary>
    public string? CommonName { get; set; }
    public string? FullBirthName { get; set; }

    /// <summary>
    /// DateOfBirth is text while BirthYear and Age are plain ints, and no code here derives one
    /// from another. A writer that changes one must set the others to match.
    /// </summary>
    public string? DateOfBirth { get; set; }
    public int BirthYear { get; set; }
    public int Age { get; set; }
    public int Gender { get; set; }

    public int NationId { get; set; }
    public string? Nation { get; set; }
    public string? NationName { get; set; }
    public string? NationCode { get; set; }

    /// <summary>
    /// ClubId is non-nullable and reads 0 on a new row. LoanClubId below is null until set, so an
    /// unset loan club id is null rather than 0.
    /// </summary>
    public long ClubId { get; set; }
    public string? Club { get; set; }
    public string? ClubName { get; set; }
    public string? ClubSource { get; set; }

    public long? LoanClubId { get; set; }
    public string? LoanClub { get; set; }
    public string? LoanClubName { get; set; }

    /// <summary>
    /// Like Name, this defaults to an empty string, so readers of a new row get "" rather than
    /// null.
    /// </summary>
    public string PositionSummary { get; set; } = string.Empty;
    public bool IsGoalkeeper { get; set; }
    public int HeightCm { get; set; }

    /// <summary>
    /// The wage and release-clause values are int, so they top out at int.MaxValue (2,147,483,647).
    /// SaveTransferValueGbp is long and can hold larger amounts.
    /// </summary>
    public int? WageGbpPerWeek { get; set; }
    public string? WageSource { get; set; }
    public long? SaveTransferValueGbp { get; set; }
    public int? MinimumFeeReleaseClauseGbp { get; set; }

    public string? ContractJoinedDate { get; set; }
    public string? ContractStartDate { get; set; }
    public string? ContractExpiryDate { get; set; }
    /// <summary>
    /// ContractExpiryYear is kept beside ContractExpiryDate rather than worked out from it, so the
    /// two must be set together.
    /// </summary>
    public int? ContractExpiryYear { get; set; }
    public int? SquadNumber { get; set; }
    public string? ContractSource { get; set; }
    public int? IsRetiring { get; set; }
    public int? SquadStatus { get; set; }
    public string? SquadStatusName { get; set; }

    /// <summary>
    /// Non-nullable ints read 0 until set, so a 0 here cannot be told apart from a value that was
    /// never filled. StartingCurrentAbility and GrowthLeft below are nullable, so they can show
    /// that difference.
    /// </summary>
    public int CurrentAbility { get; set; }
    public int PotentialAbility { get; set; }
    public int PotentialAbilityMin { get; set; }
    public int PotentialAbilityMax { get; set; }
    public bool PotentialAbilityIsRange { get; set; }
    public int? StartingCurrentAbility { get; set; }
    public int? GrowthLeft { get; set; }
    public double? GrowthLeftPercentage { get; set; }

    public int HomeReputation { get; set; }
    public int CurrentReputation { get; set; }
    public int WorldReputation { get; set; }

    /// <summary>
    /// TraitMask, TraitCount and Traits are three separate settable values; this class does not
    /// derive the count or the text from the mask.
    /// </summary>
    public long TraitMask { get; set; }
    public int TraitCount { get; set; }
    public string? Traits { get; set; }

    /// <summary>
    /// Each position has its own int property, one per column; like the attributes below, each
    /// starts at 0.
    /// </summary>
    public int PosGoalkeeper { get; set; }
    public int PosDefenderLeft { get; set; }
    public int PosDefenderCentre { get; set; }
    public int PosDefenderRight { get; set; }
    public int PosWingBackLeft { get; set; }
    public int PosWingBackRight { get; set; }
    public int PosDefensiveMidfielder { get; set; }
    public int PosMidfielderLeft { get; set; }
    public int PosMidfielderCentre { get; set; }
    public int PosMidfielderRight { get; set; }
    public int PosAttackingMidfielderLeft { get; set; }
    public int PosAttackingMidfielderCentre { get; set; }
    public int PosAttackingMidfielderRight { get; set; }
    public int PosStriker { get; set; }

    public int Crossing { get; set; }
    public int Dribbling { get; set; }
    public int Finishing { get; set; }
    public int FirstTouch { get; set; }
    public int Heading { get; set; }
    public int LongShots { get; set; }
    public int Marking { get; set; }
    public int Passing { get; set; }
    public int Tackling { get; set; }
    public int Technique { get; set; }
    public int Corners { get; set; }
    public int FreeKickTaking { get; set; }
    public int LongThrows { get; set; }
    public int PenaltyTaking { get; set; }
    public int Aggression { get; set; }
    public int Anticipation { get; set; }
    public int Bravery { get; set; }
    public int Composure { get; set; }
    public int Concentration { get; set; }
    public int Decisions { get; set; }
    public int Determination { get; set; }
    public int Flair { get; set; }
    public int Leadership { get; set; }
    public int OffTheBall { get; set; }
    public int Positioning { get; set; }
    public int Teamwork { get; set; }
    public int Vision { get; set; }
    public int WorkRate { get; set; }
    public int Acceleration { get; set; }
    public int Agility { get; set; }
    public int Balance { get; set; }
    public int JumpingReach { get; set; }
    public int NaturalFitness { get; set; }
    public int Pace { get; set; }
    public int Stamina { get; set; }
    public int Strength { get; set; }
    public int AerialReach { get; set; }
    public int CommandOfArea { get; set; }
    public int Communication { get; set; }
    public int Eccentricity { get; set; }
    public int Handling { get; set; }
    public int Kicking { get; set; }
    public int PunchingTendency { get; set; }
    public int RushingOutTendency { get; set; }
    public int Throwing { get; set; }
    public int OneOnOnes { get; set; }
    public int Reflexes { get; set; }

    public int Adaptability { get; set; }
    public int Ambition { get; set; }
    public int Loyalty { get; set; }
    public int Pressure { get; set; }
    public int Professionalism { get; set; }
    public int Sportsmanship { get; set; }
    public int Temperament { get; set; }
    public int Controversy { get; set; }
    public string? PersonalitySource { get; set; }

    public int Consistency { get; set; }
    public int ImportantMatches { get; set; }
    public int InjuryProneness { get; set; }
    public int Dirtiness { get; set; }
    public int Versatility { get; set; }

    /// <summary>
    /// Each foot is its own int, not one combined value.
    /// </summary>
    public int LeftFoot { get; set; }
    public int RightFoot { get; set; }

    public bool IsInLoadedLeague { get; set; }

    /// <summary>
    /// The appearance values are all nullable, so a row can leave any of them empty where its
    /// column holds no value.
    /// </summary>
    public int? Ethnicity { get; set; }
    public int? HairColour { get; set; }
    public int? HairLength { get; set; }
    public int? SkinTone { get; set; }
    public int? BodyType { get; set; }
    public int? WeightKg { get; set; }
    public long? AppearanceFlags { get; set; }
    public int? AppearanceGenerated { get; set; }
    public int? EyeColour { get; set; }
    public int? FacialHairLength { get; set; }
    public int? FacialHairColour { get; set; }
    public int? FaceDetail { get; set; }
    public int? HairColourGroup { get; set; }
    public long? PersonFlags { get; set; }

    public long HolderId { get; set; }
    public int HolderOrdinal { get; set; }
    /// <summary>
    /// FirstNameId and SurnameId are nullable and kept apart from the FirstName and Surname text;
    /// nothing here links an id to its name.
    /// </summary>
    public long? FirstNameId { get; set; }
    public long? SurnameId { get; set; }
    public bool SaveBioLocated { get; set; }
    public bool IsNewgen { get; set; }

    // Read-only conveniences, not columns: PlayerDetailService copies only settable properties.

    /// <summary>The name a log line or a tooltip uses: the common name where he has one.</summary>
    public string FriendlyName => string.IsNullOrWhiteSpace(CommonName) ? Name : CommonName;

    /// <summary>The player's uid, as the game names it.</summary>
    public long PlayerUid => UniqueId;
}
