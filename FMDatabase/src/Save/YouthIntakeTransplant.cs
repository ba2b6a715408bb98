/*
 * Holds the records describing a youth intake's per-player edits and its eligibility verdict, plus
 * a static helper with fixed record offsets and small predicates used when building a new player
 * from a donor record. The span tables are tuples of two numbers and a label. PositionSlots and
 * LiveSlot together translate the fourteen position names into indexes of a record's live position
 * list.
 */
namespace FMDatabase.Save;

/// <summary>Per-player edits applied on top of a transplanted donor record.</summary>
/// <param name="Positions">Position ratings by <see cref="YouthIntakeTransplant.LiveSlot"/>, or null.</param>
/// <param name="NameIds">(first, second) name ids, or null.</param>
public sealed record YouthPlayerEditSpec(
    IReadOnlyDictionary<string, int>? Attributes = null,
    int? CurrentAbility = null,
    int? PotentialAbility = null,
    IReadOnlyList<int>? Positions = null,
    IReadOnlyList<int>? Personality = null,
    int? HeightCm = null,
    ulong? TraitMask = null,
    (uint First, uint Second)? NameIds = null,
    uint? NationDenseCode = null);
/// <summary>The intake eligibility verdict and its reason.</summary>
public sealed record YouthIntakeEligibility(
    bool CanRun,
    DateOnly GameDate,
    string ManagedClub,
    string BucketName,
    ushort BucketTeamCode,
    int CandidateCount,
    int WorldIntakePlayers,
    string Explanation,
    string DateWarning,
    bool IntakePromoted = false);

/// <summary>Youth intake: layout constants and helpers for transplanting donor spans into a
/// new player record.</summary>
public static class YouthIntakeTransplant
{
    internal const int FixedHeadEnd = 132;
    internal const int FirstNameIdOffset = 0;
    internal const int SurnameIdOffset = 5;
    internal const int CommonNameIdOffset = 10;
    internal const int LengthFieldOffset = 15;
    internal const int InlineNameOffset = 19;
    internal const int TailLength = 14;
    internal const int EthnicityColumn = 4;
    internal const int UnidentifiedColumn5 = 5;
    internal const int MaxNameLength = 40;
    internal const int DeterminationAttribute = 51;
    internal const int ProfessionalismPersonality = 4;
    internal const uint DonorUidFloor = 2_002_000_000u;

    public static readonly string[] PositionSlots =
    {
        "GK", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR",
    };

    /// <summary>
    /// The first numbers chain together: 28 + 15 = 43 and 43 + 54 = 97, so the position and
    /// attribute spans sit back to back.
    /// </summary>
    internal static readonly (int, int, string)[] AbilitySpans =
    {
        (4, 4, "current/potential ability"),
        (28, 15, "position ratings"),
        (43, 54, "attributes"),
        (125, 1, "height"),
        (127, 1, "body type"),
    };

    internal static readonly (int, int, string)[] KeepRecipients =
    {
        (20, 21, "team code — he stays in your intake bucket"),
        (97, 100, "transfer value — a trialist has none"),
        (110, 115, "condition — he has not played for you yet"),
    };

    /// <summary>Maps a <see cref="PositionSlots"/> index to its index in the live position list
    /// (slot 1 of the live list is skipped).</summary>
    public static int LiveSlot(int index)
    {
        // Index 0 stays 0 and every other index shifts up by one, so live slot 1 is never read.
        // For example, "DL" (index 1) reads slot 2 and "WBR" (index 13) reads slot 14, so a full
        // mapping needs 15 live entries.
        if (index != 0)
            return index + 1;
        return 0;
    }

    public static Dictionary<string, int> PositionMap(LiveRecord record)
    {
        var map = new Dictionary<string, int>(PositionSlots.Length);
        for (int i = 0; i < PositionSlots.Length; i++)
        {
            int slot = LiveSlot(i);
            // A slot beyond the end of a short position list reads as 0 instead of throwing.
            map[PositionSlots[i]] = slot < record.Positions.Count ? record.Positions[slot] : 0;
        }
        return map;
    }

    /// <summary>
    /// The second span's start comes from the layout passed in, so the array is built on every
    /// call.
    /// </summary>
    internal static (int, int, string)[] BioSpans(PersonRecordLayout layout) => new[]
    {
        (0, 4, "date of birth"),
        (layout.BioAdaptability, 8, "hidden personality (adaptability … temperament)"),
    };

    /// <summary>
    /// The range is half-open: 2,000,000,000 is included and 2,100,000,000 is not.
    /// </summary>
    internal static bool IsNewgenByUid(uint uid) => uid >= 2_000_000_000u && uid < 2_100_000_000u;

    internal static bool IsNewgen(uint uid, long? personFlags)
    {
        bool? created = FmPersonFlags.IsCreated(personFlags);
        // The person flags win whenever they give an answer, and the uid range is used only when
        // IsCreated returns no value.
        if (!created.HasValue)
            return IsNewgenByUid(uid);
        return created.GetValueOrDefault();
    }

    /// <summary>
    /// A record counts as a keeper when its first live position rating, the GK slot, is 15 or more.
    /// An empty list never counts.
    /// </summary>
    internal static bool IsKeeper(LiveRecord record) =>
        record.Positions.Count > 0 && record.Positions[0] >= 15;

    internal static int DisplayDetermination(LiveRecord record)
    {
        // A list needs at least 52 entries to hold index 51, and a shorter one yields 0.
        if (record.Attributes.Count <= DeterminationAttribute)
            return 0;
        return LiveRecordReader.ToDisplay(record.Attributes[DeterminationAttribute]);
    }

    internal static int? Age(DateOnly? birth, DateOnly today)
    {
        if (!birth.HasValue)
            return null;
        int age = today.Year - birth.Value.Year;
        // If this year's birthday is still ahead, one year is taken off. For example, a birth in
        // June with today in May fifteen years later gives 15 − 1 = 14.
        if (today < birth.Value.AddYears(age))
            age--;
        // A negative age or any age of 60 or more is reported as unknown (null).
        if (age < 0 || age >= 60)
            return null;
        return age;
    }
}
