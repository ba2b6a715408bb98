namespace FMDatabase;

/// <summary>
/// A person's own data: name, attributes, age and nation.
/// </summary>
public sealed class PersonRecord
{
    private readonly MappedFile _data;

    /// <summary>
    /// All offsets are absolute positions in data. The properties and reads below add fixed deltas
    /// to them without bounds checks.
    /// </summary>
    internal PersonRecord(MappedFile data, PersonRecordLayout layout, uint uniqueId, int headerOffset,
        int technicalStart, int bioStart, int uidSlotOffset)
    {
        _data = data;
        Layout = layout;
        UniqueId = uniqueId;
        HeaderOffset = headerOffset;
        TechnicalStart = technicalStart;
        BioStart = bioStart;
        UidSlotOffset = uidSlotOffset;
    }

    /// <summary>
    /// Attribute offsets relative to the start of the technical section.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> AttributeOffsets = new Dictionary<int, string>
    {
        [0] = "Crossing", [1] = "Dribbling", [2] = "Finishing", [3] = "Heading",
        [4] = "LongShots", [5] = "Marking", [6] = "OffTheBall", [7] = "Passing",
        [8] = "PenaltyTaking", [9] = "Tackling", [10] = "Vision", [11] = "Handling",
        [12] = "AerialReach", [13] = "CommandOfArea", [14] = "Communication", [15] = "Kicking",
        [16] = "Throwing", [17] = "Anticipation", [18] = "Decisions", [19] = "OneOnOnes",
        [20] = "Positioning", [21] = "Reflexes", [22] = "FirstTouch", [23] = "Technique",
        [24] = "LeftFoot", [25] = "RightFoot", [26] = "Flair", [27] = "Corners",
        [28] = "Teamwork", [29] = "WorkRate", [30] = "LongThrows", [31] = "Eccentricity",
        [32] = "RushingOutTendency", [33] = "PunchingTendency", [34] = "Acceleration",
        [35] = "FreeKickTaking", [36] = "Strength", [37] = "Stamina", [38] = "Pace",
        [39] = "JumpingReach", [40] = "Leadership", [41] = "Dirtiness", [42] = "Balance",
        [43] = "Bravery", [44] = "Consistency", [45] = "Aggression", [46] = "Agility",
        [47] = "ImportantMatches", [48] = "InjuryProneness", [49] = "Versatility",
        [50] = "NaturalFitness", [51] = "Determination", [52] = "Composure", [53] = "Concentration",
    };

    public uint UniqueId { get; }
    public PersonRecordLayout Layout { get; }
    public int HeaderOffset { get; }
    public int TechnicalStart { get; }
    public int BioStart { get; }
    public int UidSlotOffset { get; }

    /// <summary>
    /// A single attribute, at the given offset from the technical section's start.
    /// </summary>
    public byte Attribute(int offset) => _data[TechnicalStart + offset];

    /// <summary>
    /// These are raw bytes with no range check here. LooksLikeAPerson is what holds each of offsets
    /// 0 to 53 to 20 or below.
    /// </summary>
    public Dictionary<string, int> Attributes()
    {
        var result = new Dictionary<string, int>(AttributeOffsets.Count);
        foreach (var (offset, name) in AttributeOffsets)
        {
            result[name] = _data[TechnicalStart + offset];
        }
        return result;
    }

    /// <summary>
    /// The position ratings: GK's and then each outfield slot's.
    /// </summary>
    public Dictionary<string, int> Positions()
    {
        // GK sits at -15 and -14 is skipped. The 13 outfield slots fill -13 to -1 in PositionSlots
        // order, so reordering that array changes which byte each name reads.
        var result = new Dictionary<string, int>(PositionSlots.Length + 1) { ["GK"] = _data[TechnicalStart - 15] };
        for (var i = 0; i < PositionSlots.Length; i++)
        {
            result[PositionSlots[i]] = _data[TechnicalStart - 13 + i];
        }
        return result;
    }

    // The outfield position ratings, one byte each from 13 bytes before the technical section;
    // the GK rating is at -15.
    public static readonly string[] PositionSlots =
        ["DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR"];

    // The hidden personality attributes, one byte each just after adaptability in the bio section.
    public static readonly string[] HiddenAttributes =
        ["Ambition", "Loyalty", "Pressure", "Professionalism", "Sportsmanship", "Temperament", "Controversy"];

    /// <summary>
    /// These are seven bytes starting one past adaptability. For FM26 they are BioStart + 22 to +
    /// 28.
    /// </summary>
    public Dictionary<string, int> Hidden()
    {
        var result = new Dictionary<string, int>(HiddenAttributes.Length);
        for (var i = 0; i < HiddenAttributes.Length; i++)
        {
            result[HiddenAttributes[i]] = _data[BioStart + Layout.BioHidden + i];
        }

        return result;
    }

    /// <summary>
    /// The lowest position rating at which a person counts as a player.
    /// </summary>
    public const int PlayablePositionRating = 10;

    /// <summary>
    /// Whether the goalkeeper rating is at the top of the scale.
    /// </summary>
    public bool IsGoalkeeper => _data[TechnicalStart - 15] == 20;

    /// <summary>
    /// Whether any position rating, GK's included, is at least <see cref="PlayablePositionRating"/>.
    /// </summary>
    public bool IsPlayer
    {
        get
        {
            // The GK byte at -15 counts the same as an outfield slot.
            if (_data[TechnicalStart - 15] >= PlayablePositionRating)
            {
                return true;
            }

            for (var i = 0; i < PositionSlots.Length; i++)
            {
                if (_data[TechnicalStart - 13 + i] >= PlayablePositionRating)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The byte is cast straight to PersonType, so values outside the enum pass through unnamed.
    /// </summary>
    public const int PersonTypeOffset = -46;

    // A non-player's list count, a uint16; each entry is seven bytes.
    public const int NonPlayerListCountOffset = -45;
    public const int NonPlayerListEntrySize = 7;
    /// <summary>
    /// A count above this makes every non-player field null rather than reading past the list.
    /// </summary>
    private const int MaxNonPlayerListCount = 16;

    // The flag's byte sits 7 bytes before the record's UID slot.
    public const int GenderFlagOffset = -7;
    /// <summary>
    /// This is bit 4 of the flag byte.
    /// </summary>
    public const byte FemaleFlag = 0b1_0000;

    /// <summary>
    /// The record's gender, read off its slot in the UID section. Null when the offset is out
    /// of range.
    /// </summary>
    public bool? IsFemale => IsFemaleAt(_data, UidSlotOffset);

    public static bool? IsFemaleAt(MappedFile data, int uidSlotOffset)
    {
        // The slot must be at least 7 bytes in so the flag byte is inside the file. The upper
        // bound checks the slot itself.
        if (uidSlotOffset < -GenderFlagOffset || uidSlotOffset >= data.Length)
        {
            return null;
        }

        return (data[uidSlotOffset + GenderFlagOffset] & FemaleFlag) != 0;
    }

    public PersonType Type => (PersonType)_data[TechnicalStart + PersonTypeOffset];

    public bool IsNonPlayer => Type == PersonType.NonPlayer;

    /// <summary>
    /// Height in centimetres, a uint16 after the attributes.
    /// </summary>
    public int HeightCm => _data.U16(TechnicalStart + 82);

    /// <summary>
    /// The club the person is at, or 0 where there is none.
    /// </summary>
    public uint CurrentClubId
    {
        get
        {
            // For a non-player, the contract block's club is tried first, then the board role
            // block's. Players read a uint32 at -19. uint.MaxValue marks "none" either way and
            // comes out as 0.
            var clubId = IsNonPlayer
                ? ContractBlock.ClubId(_data, TechnicalStart, BioStart)
                    ?? BoardRoleBlock.ClubId(_data, TechnicalStart, BioStart)
                    ?? uint.MaxValue
                : _data.U32(TechnicalStart - 19);
            return clubId != uint.MaxValue ? clubId : 0;
        }
    }

    /// <summary>
    /// A non-player field's position, shifted past the entries of the list before it. Null when
    /// the list count is implausible.
    /// </summary>
    private int? NonPlayerField(int emptyListOffset)
    {
        // A uint16 count. The field moves 7 bytes per entry: with emptyListOffset -12 and a count
        // of 2, the field is at TechnicalStart + 2.
        var count = _data.U16(TechnicalStart + NonPlayerListCountOffset);
        if (count > MaxNonPlayerListCount)
        {
            return null;
        }

        return TechnicalStart + emptyListOffset + count * NonPlayerListEntrySize;
    }

    // Read only for non-players.
    public int? Resources =>
        IsNonPlayer && NonPlayerField(-12) is { } o ? _data[o] : null;

    public int? Business =>
        IsNonPlayer && NonPlayerField(-22) is { } o ? _data[o] : null;

    /// <summary>
    /// A field's position before the technical section, for a player or a non-player.
    /// </summary>
    private int? BeforeTechnical(int playerOffset, int nonPlayerOffset)
    {
        // For a non-player the result is null when the list count exceeds 16. The reputation and
        // ability readers below then return 0.
        return IsNonPlayer
            ? NonPlayerField(nonPlayerOffset)
            : TechnicalStart + playerOffset;
    }

    /// <summary>
    /// Reputation is stored divided by 50: a stored 100 reads as 5000.
    /// </summary>
    public int HomeReputation =>
        BeforeTechnical(-45, -43) is { } o ? _data.I16(o) * 50 : 0;

    public int CurrentReputation =>
        BeforeTechnical(-43, -41) is { } o ? _data.I16(o) * 50 : 0;

    public int WorldReputation =>
        BeforeTechnical(-41, -39) is { } o ? _data.I16(o) * 50 : 0;

    public int CurrentAbility =>
        BeforeTechnical(-39, -37) is { } o ? _data.I16(o) : 0;

    /// <summary>
    /// A plain value when non-negative; a negative value stands for a range.
    /// </summary>
    public short PotentialAbilityRaw =>
        BeforeTechnical(-37, -35) is { } o ? _data.I16(o) : (short)0;

    /// <summary>
    /// Lower bound, upper bound and whether the raw value was a star rating.
    /// </summary>
    public (int Low, int High, bool Stars) PotentialAbility
    {
        get
        {
            var raw = PotentialAbilityRaw;
            if (raw >= 0)
            {
                return (raw, raw, false);
            }

            // Below 10 the magnitude is the star count itself; from 10 up it is tenths. Both -7
            // and -75 give 7 stars, a range of 130 to 160.
            var magnitude = Math.Abs(raw);
            var stars = magnitude >= PlayablePositionRating
                ? magnitude / PlayablePositionRating
                : magnitude;
            return (PlayablePositionRating * stars + 60, PlayablePositionRating * stars + 90, true);
        }
    }

    /// <summary>
    /// The weekly wage in GBP; null outside the plausible range.
    /// </summary>
    public int? WageGbpPerWeek
    {
        get
        {
            var wage = _data.U32(TechnicalStart + Layout.TechWage);
            // Both bounds are inclusive. The upper bound also keeps the cast to int from
            // overflowing.
            return wage >= 100 && wage <= 2_000_000 ? (int)wage : null;
        }
    }

    /// <summary>
    /// The player's own contract, decoded. Null where the player has no contract on record.
    /// </summary>
    public ContractTerms? Contract => ContractBlock.Read(_data, TechnicalStart, BioStart);

    /// <summary>
    /// The contract's clauses.
    /// </summary>
    public IReadOnlyList<ContractClause> Clauses() => ContractClauses.Read(_data, TechnicalStart, BioStart);

    /// <summary>
    /// The lowest release clause fee in GBP; null where there is none.
    /// </summary>
    public uint? MinimumFeeReleaseClauseGbp =>
        ContractClauses.MinimumFeeReleaseGbp(_data, TechnicalStart, BioStart);

    /// <summary>
    /// The name block, or null where it did not parse.
    /// </summary>
    public NameBlock? Name => NameBlock.Read(_data, BioStart);

    /// <summary>
    /// The player's trait mask, or null where the name block didn't parse.
    /// </summary>
    public byte[]? TraitMaskBytes =>
        Name is { } name ? TraitMask.Read(_data, name) : null;

    /// <summary>The player's traits by name.</summary>
    public List<string> Traits() => TraitNames.Resolve(TraitMaskBytes);

    /// <summary>
    /// Whether the technical section reads as what it is: a plausible ability, attributes and
    /// position ratings within the scale, and a plausible height.
    /// </summary>
    public bool LooksLikeAPerson() => LooksLikeAPerson(_data, TechnicalStart);

    public static bool LooksLikeAPerson(MappedFile data, int technicalStart)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The fixed reads run from -39 up to the height's last byte at +83, so those bytes must be
        // inside the file.
        if (technicalStart < 45 || technicalStart + 84 > data.Length)
        {
            return false;
        }

        // Current ability must be between 0 and 250.
        var ability = data.I16(technicalStart - 39);
        if (ability is < 0 or > 250)
        {
            return false;
        }

        // These are the 54 attribute bytes, offsets 0 to 53, on the 0 to 20 scale.
        for (var i = 0; i <= 53; i++)
        {
            if (data[technicalStart + i] > 20)
            {
                return false;
            }
        }

        for (var i = -15; i <= -1; i++)
        {
            // -14 is not a rating byte (Positions skips it too). This checks GK at -15 and the
            // outfield slots at -13 to -1.
            if (i != -14 && data[technicalStart + i] > 20)
            {
                return false;
            }
        }

        var height = data.U16(technicalStart + 82);
        // A zero height passes, as does any height from 100 to 230 cm.
        return height == 0 || height is >= 100 and <= 230;
    }

    /// <summary>
    /// The date of birth, decoded into a calendar date. Null where the decode fails.
    /// </summary>
    public DateOnly? DateOfBirth => FmDate.Decode(_data.U32(BioStart), 1930, 2016);

    public int NationId
    {
        get
        {
            // A value above int.MaxValue reads as nation 0.
            var nation = _data.U32(BioStart + Layout.BioNation);
            return nation > int.MaxValue ? 0 : (int)nation;
        }
    }

    public byte Adaptability => _data[BioStart + Layout.BioAdaptability];

    /// <summary>
    /// Whether the record reads as what every byte offset here assumes; otherwise the reason
    /// is named.
    /// </summary>
    public bool Validate(out string reason)
    {
        // A failed date decode points at a wrong bio start. It is checked before adaptability and
        // the name so that cause is the one named.
        if (DateOfBirth is null)
        {
            reason = "date of birth did not decode - bio_start is wrong";
            return false;
        }

        if (Adaptability > 20)
        {
            reason = "adaptability out of range - bio_start is wrong";
            return false;
        }

        if (Name is null)
        {
            reason = "name block did not parse";
            return false;
        }

        reason = "ok";
        return true;
    }

    public enum PersonType
    {
        Unresolved = 0,
        NonPlayer = 1,
        Player = 2,
        PlayerNonPlayer = 3,
        Official = 4,
    }
}
