namespace FMDatabase.Save;

/// <summary>Reads the staff members of a save game.</summary>
/// <remarks>
/// Staff rows are found by scanning the file for a row header: a stamp, a code, a 1 flag and a count
/// of seven-byte attachments. The header is followed by a record whose 52-byte attribute block holds
/// values of at most 100. The code of each row is the four bytes in front of its header.
/// </remarks>
public static class SaveStaffReader
{
    /// <summary>Offset of the first attribute byte.</summary>
    public const int FirstOffset = -23;

    /// <summary>Offset of the last attribute byte.</summary>
    public const int LastOffset = 28;

    /// <summary>Stamp given to the human manager's own staff row.</summary>
    public const uint HumanStaffId = 0xFFFF_FFFEu;

    private const int ManagerJob = 16;
    private const uint NoClub = 0xFFFF_FFFFu;

    /// <summary>Length of a job preference array — one byte per job.</summary>
    private const int JobPreferenceLength = 15;

    private const int FormationsLength = 10;
    private const uint NoCommonName = 0xFFFF_FFFFu;
    private const int ContractJoined = 29;
    private const int ContractStart = 44;
    private const int ContractReach = 4000;

    /// <summary>Offsets whose bytes hold a value in fifths.</summary>
    public static readonly IReadOnlyList<int> FineScaleOffsets =
        Enumerable.Range(FirstOffset, LastOffset - FirstOffset + 1).Where(IsFineScale).ToArray();

    /// <summary>True where an attribute byte holds a value in fifths — offsets from 3 up, and -10.</summary>
    public static bool IsFineScale(int offset) => offset >= 3 || offset == -10;

    /// <summary>The attribute a staff record holds at an offset, or null where the byte is 0.</summary>
    public static double? Value(SaveStaffMember staff, int offset)
    {
        ArgumentNullException.ThrowIfNull(staff);
        // Offsets -23..28 map to indexes 0..51 of the 52-byte attribute block.
        var raw = staff.Attributes[offset - FirstOffset];
        // Fifths are rounded to one decimal, so a raw 73 at a fine-scale offset reads as 14.6.
        // Other offsets return the raw byte.
        return raw is 0 ? null : IsFineScale(offset) ? Math.Round(raw / 5.0, 1) : raw;
    }

    /// <summary>The formation byte at an offset — null where the field is unset (0) or unreadable (0xff).</summary>
    public static int? Formation(SaveStaffMember staff, int offset)
    {
        ArgumentNullException.ThrowIfNull(staff);
        // Offsets -32..-29 map to indexes 1..4 of Formations.
        var raw = staff.Formations[offset + 33];
        return raw is not (0 or 0xFF) ? raw : null;
    }

    /// <summary>The label of a contract's job code — "No contract" where there is none. The values are the game's own contract-type ids.</summary>
    public static string? JobLabel(int? job) => job switch
    {
        null => "No contract",
        0 => "Unknown",
        2 => "Coach",
        4 => "Chairperson",
        6 => "Director",
        8 => "Managing Director",
        10 => "Director of Football",
        12 => "Physio",
        14 => "Scout",
        16 => "Manager",
        18 => "Head Coach",
        20 => "Assistant Manager",
        22 => "Set Piece Coach",
        24 => "General Manager",
        26 => "Fitness Coach",
        34 => "Goalkeeping Coach",
        38 => "Sports Science",
        40 => "Head of Sports Science",
        44 => "Chief Scout",
        48 => "Sports Scientist",
        50 => "Head Physio",
        54 => "First Team Coach",
        58 => "Recruitment Analyst",
        60 => "Performance Analyst",
        62 => "Head of Performance Analysis",
        64 => "Head of Youth Development",
        66 => "Owner",
        86 => "Head of Player Development",
        88 => "Technical Director",
        130 => "Interim Manager",
        _ => $"Job code {job}",
    };

    /// <summary>The label of a contract's specialism code — null for an unknown code.</summary>
    public static string? SpecialismLabel(byte code) => code switch
    {
        1 => "General",
        2 => "Goalkeeping",
        3 => "Fitness",
        4 => "Attacking",
        5 => "Defending",
        6 => "Tactical",
        7 => "Technical",
        8 => "Possession",
        9 => "Set Pieces",
        _ => null,
    };

    /// <summary>Decodes a potential value: a non-negative one stands as it is; a negative one gives a range from a snapshot of its magnitude.</summary>
    public static (int Low, int High, bool Moved) DecodePotential(short raw)
    {
        if (raw >= 0)
        {
            return (raw, raw, false);
        }
        // Both -7 and -75 give a snapshot of 7 and the range (130, 160), and -10 gives (70, 100).
        // A raw value of -32768 makes Math.Abs throw OverflowException.
        var v = Math.Abs(raw);
        var snapshot = v >= 10 ? v / 10 : v;
        return (10 * snapshot + 60, 10 * snapshot + 90, true);
    }

    /// <summary>Every staff row in a save's person list, once per stamp.</summary>
    public static IReadOnlyList<SaveStaffMember> Read(
        MappedFile save,
        NameTables names,
        PersonRecordLayout? layout,
        IReadOnlyDictionary<uint, uint>? clubByCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        layout ??= PersonRecordLayout.Fm26;

        var rows = Scan(save, cancellationToken);
        var staff = new List<SaveStaffMember>(rows.Count);
        var seen = new HashSet<uint>();
        for (var i = 0; i < rows.Count; i++)
        {
            // Cancellation is checked once every 1024 rows.
            if ((i & 0x3FF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var (anchor, record, code, stamp) = rows[i];
            // Only the first row with a given stamp is kept, and later duplicates are dropped.
            if (!seen.Add(stamp))
            {
                continue;
            }
            // The next row's anchor bounds the bio, contract and preference searches so they
            // cannot run into the following record. The last row has no bound.
            var nextRecord = i + 1 < rows.Count ? rows[i + 1].Anchor : (long?)null;
            var bio = names is null
                ? null
                : LiveBioReader.Read(save, names, new LiveRecord(code, record, 0, 0, 0, 0, 0, Array.Empty<int>(), Array.Empty<int>()) { NextRecordStart = nextRecord }, layout);
            // The search runs from just past the attribute block to the next row's anchor, or 4000
            // bytes on. It is capped at 200 bytes before the end so the reads up to record + 85
            // from a match stay inside the file.
            var contract = FindContract(save, record + 72, Math.Min(nextRecord ?? record + ContractReach, save.Length - 200), code);
            // The club stays 0 when there is no contract, no map, or the contract's team is not in
            // the map.
            var clubId = contract is { } c && clubByCode is not null && clubByCode.TryGetValue(c.Team, out var club)
                ? club
                : 0U;
            staff.Add(new SaveStaffMember(
                stamp,
                record,
                save.U16(record),
                save.U16(record + 2),
                save.U16(record + 4),
                save.U16(record + 6),
                save.I16(record + 8),
                save.Slice(record + 10, FormationsLength).ToArray(),
                save.Slice(record + 20, LastOffset - FirstOffset + 1).ToArray(),
                save[record + 106],
                save[record + 104],
                bio?.Name,
                bio?.DateOfBirth,
                bio?.NationCode ?? 0,
                bio?.Personality,
                contract?.Job,
                contract?.Title,
                contract?.Team ?? 0U,
                clubId,
                contract?.Wage,
                contract?.Start,
                contract?.Expiry,
                contract?.Joined,
                code,
                bio?.MovedToNation,
                bio?.BioStart,
                FindJobPreferences(save, record + 72, Math.Min(nextRecord ?? record + ContractReach, record + ContractReach)),
                save[record + 107],
                null));
        }
        return staff;
    }

    /// <summary>The staff with the single human manager added at the end; unchanged where the header does not name exactly one human or the manager's profile is not found.</summary>
    public static IReadOnlyList<SaveStaffMember> WithHuman(
        IReadOnlyList<SaveStaffMember> staff,
        MappedFile save,
        IxreVia.Contracts.Import.SaveHeader? header,
        PersonRecordLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(staff);
        ArgumentNullException.ThrowIfNull(save);
        // Saves with zero or several humans are returned unchanged.
        if (header?.Humans is not { Count: 1 } humans)
        {
            return staff;
        }
        layout ??= PersonRecordLayout.Fm26;
        var human = humans[0];
        if (ManagerProfiles.Locate(save, human.Manager, layout) is not (var m, var dateAnchor))
        {
            return staff;
        }
        var managerEnd = dateAnchor - layout.BioAdaptability;
        // The name ends before its UTF-8 bytes and four more bytes. For a three-byte name that is
        // managerEnd - 7, and the first and second name values are read 15 and 10 bytes before
        // that.
        var managerNameEnd = managerEnd - System.Text.Encoding.UTF8.GetByteCount(human.Manager) - 4;
        var name = new NameBlock(managerNameEnd - 15, managerNameEnd, save.U32(managerNameEnd - 15), save.U32(managerNameEnd - 10), NoCommonName, human.Manager);
        var nationality = FmDate.Decode(save.U32(managerEnd), 1900, 2100);
        var nation = LiveBioReader.NationCodeAt(save, managerEnd, layout);
        var preferences = save.Slice(dateAnchor, 8).ToArray();
        // A club of 0 or 0xFFFFFFFF means no club. The manager job is then left null as well.
        var club = human.ClubId is 0 or NoClub ? (uint?)null : human.ClubId;
        // The human always goes last, after every existing member in their original order.
        var withHuman = new SaveStaffMember[1 + staff.Count];
        var add = 0;
        foreach (var member in staff)
        {
            withHuman[add++] = member;
        }
        withHuman[add] = new SaveStaffMember(
            uint.MaxValue - 1,
            m,
            save.U16(m),
            save.U16(m + 2),
            save.U16(m + 4),
            save.U16(m + 6),
            save.I16(m + 8),
            save.Slice(m + 10, FormationsLength).ToArray(),
            save.Slice(m + 20, LastOffset - FirstOffset + 1).ToArray(),
            save[m + 106],
            save[m + 104],
            name,
            nationality is null ? null : nationality,
            nation,
            preferences,
            club is null ? null : ManagerJob,
            null,
            0U,
            club ?? 0U,
            null,
            null,
            null,
            null,
            0U,
            null,
            null,
            null,
            save[m + 107],
            null);
        return withHuman;
    }

    /// <summary>Each list row's stamp mapped to its row's code — the four bytes in front of the row header.</summary>
    public static IReadOnlyDictionary<uint, uint> RowsByStamp(MappedFile save, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        var byStamp = new Dictionary<uint, uint>();
        foreach (var (_, _, code, stamp) in Scan(save, cancellationToken))
        {
            // TryAdd keeps the first code seen for a repeated stamp, as Read does.
            byStamp.TryAdd(stamp, code);
        }
        return byStamp;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    internal static List<(long Anchor, long Record, uint Code, uint Stamp)> Scan(MappedFile save, CancellationToken cancellationToken)
    {
        var rows = new List<(long Anchor, long Record, uint Code, uint Stamp)>();
        // Starting at 16 keeps the code read at i - 4 inside the file. Stopping 400 bytes short
        // covers the furthest read: with 16 attachments, record = i + 123 and the block ends at
        // record + 71 = i + 194.
        for (long i = 16, last = save.Length - 400; i < last; i++)
        {
            // Cancellation is checked once every 16 MiB of offsets scanned.
            if ((i & 0xFFFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var stamp = save.U32(i);
            var code = save.U32(i + 4);
            // && binds tighter than ||, so a row is kept only with a flag byte of 1 and a stamp
            // other than 0 or 0xFFFFFFFF, and then only where the code equals the stamp or the
            // stamp is at least 2,002,000,000.
            if (save[i + 8] != 1 || stamp is 0 or uint.MaxValue || code != stamp && stamp < 2_002_000_000U)
            {
                continue;
            }
            var attachments = save.U16(i + 9);
            if (attachments > ManagerJob)
            {
                continue;
            }
            // Each attachment is seven bytes after the 11-byte header, so three attachments put
            // the record at i + 32.
            var record = i + 11 + 7 * attachments;
            // These are plausibility bounds on the leading fields. Rows outside them are skipped
            // as false header matches.
            if (save.U16(record) > 10000 || save.U16(record + 2) > 10000 || save.U16(record + 4) > 10000 || save.U16(record + 6) > 200)
            {
                continue;
            }
            var minimum = save.I16(record + 8);
            if (minimum is < -10 or > 200)
            {
                continue;
            }
            // Byte 19 of a record must be 12.
            if (save[record + 19] != 12)
            {
                continue;
            }
            var fine = true;
            // Bytes 20..71 are the 52-byte attribute block, and any byte above 100 rejects the
            // row.
            for (var b = 20; b < 72; b++)
            {
                if (save[record + b] > 100)
                {
                    fine = false;
                    break;
                }
            }
            if (!fine)
            {
                continue;
            }
            rows.Add((i, record, save.U32(i - 4), stamp));
            // With the loop's i++, scanning resumes at record + 72, just past the attribute block,
            // so no later header is matched inside a row already taken.
            i = record + 71;
        }
        return rows;
    }

    /// <summary>The first contract in a range whose record points back at the given row.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private static Contract? FindContract(MappedFile save, long from, long to, uint row)
    {
        var anchor = ContractAnchor;
        for (var i = from; i < to; i++)
        {
            // The first two bytes are a cheap filter. The full anchor is compared from index 2
            // only after they match.
            if (save[i] is not 3 || save[i + 1] is not 4)
            {
                continue;
            }
            var matches = true;
            for (var j = 2; j < anchor.Length; j++)
            {
                if (save[i + j] != anchor[j])
                {
                    matches = false;
                    break;
                }
            }
            if (!matches)
            {
                continue;
            }
            var record = i + ContractStart;
            // A contract belongs to a row only when the value at record + 24 equals the row's code
            // plus one. Otherwise the search goes on to the next anchor.
            if (save.U32(record + 24) != row + 1)
            {
                continue;
            }
            return new Contract(
                save[record + 40],
                save[record + 41],
                save.U32(record + 28),
                save.U32(record + 36),
                FmDate.DecodeSlotted(save.U32(record), 1900, 2200),
                FmDate.DecodeSlotted(save.U32(i + 25), 1900, 2200),
                FmDate.DecodeSlotted(save.U32(i + ContractJoined), 1900, 2200));
        }
        return null;
    }

    /// <summary>A staff member's job preferences — fifteen bytes of 1..20 after a 1, followed by a byte of at most 20 and a 0.</summary>
    private static byte[]? FindJobPreferences(MappedFile save, long from, long to)
    {
        // Reads go up to start + 17, so the start must stay 18 bytes short of the end. Only the
        // first match in the range is returned.
        to = Math.Min(to, save.Length - 18);
        for (var start = from; start < to; start++)
        {
            // The pattern is a 1, fifteen bytes of 1..20, a byte of at most 20 and a 0. The cheap
            // edge checks run before the inner loop.
            if (save[start] != 0x01 || save[start + 16] > 0x14 || save[start + 17] != 0x00)
            {
                continue;
            }
            var allSet = true;
            for (var k = 1; k <= JobPreferenceLength && allSet; k++)
            {
                var b = save[start + k];
                allSet = b is >= 1 and <= 0x14;
            }
            if (allSet)
            {
                return save.Slice(start + 1, JobPreferenceLength).ToArray();
            }
        }
        return null;
    }

    /// <summary>Named staff attributes: each one's offset and lookup key.</summary>
    public static readonly IReadOnlyList<(string Name, int Offset, string Key)> Named =
    [
        ("CoachingAttacking", 11, "NDca"),
        ("CoachingDefending", 12, "NDdf"),
        ("CoachingFitness", 13, "NDfi"),
        ("CoachingGoalkeeping", 4, "NDgs"),
        ("CoachingPossession", 14, "NDmn"),
        ("CoachingTactical", 16, "NDtc"),
        ("CoachingTechnical", 15, "NDth"),
        ("CoachingSetPieces", 28, "NDsp"),
        ("CoachingGkHandling", 18, "NDgh"),
        ("CoachingGkDistribution", 19, "NDgd"),
        ("WorkingWithYoungsters", -11, "NDwy"),
        ("Determination", -10, "NDde"),
        ("Authority", -19, "NDld"),
        ("PeopleManagement", 7, "NDmm"),
        ("Motivating", 8, "NDmo"),
        ("MindGames", -8, "NDmg"),
        ("TacticalKnowledge", 10, "NDtk"),
        ("JudgingPlayerAbility", 5, "NDja"),
        ("JudgingPlayerPotential", 6, "NDjp"),
        ("JudgingPlayerData", 21, "NDjd"),
        ("JudgingStaffAbility", 27, "NDjs"),
        ("Negotiating", 26, "NNeg"),
        ("Physiotherapy", 9, "NDph"),
        ("SportsScience", 24, "NDim"),
        ("BuyingPlayers", -9, "NDbp"),
        ("HardnessOfTraining", -1, "NDht"),
        ("SquadRotation", 0, "NDsr"),
        ("Versatility", 20, "NDvr"),
        ("Eccentricity", 25, "NDec"),
        ("StyleAttacking", -23, "NDat"),
        ("StyleDepth", -4, "NDdp"),
        ("StyleDirectness", -20, "NDdi"),
        ("StyleFlexibility", -2, "NDfx"),
        ("StyleLineOfEngagement", -13, "NDpr"),
        ("StylePhysicality", 17, "NDda"),
        ("StyleTempo", 1, "NDto"),
        ("StyleWidth", 2, "NDwd"),
        ("Business", -22, "NDbs"),
        ("Interference", -17, "NDin"),
        ("Patience", -14, "NDpt"),
        ("Resources", -12, "NDrs"),
    ];

    /// <summary>Named formation fields: each one's offset and lookup key.</summary>
    public static readonly IReadOnlyList<(string Name, int Offset, string Key)> FormationOffsets =
    [
        ("PreferredFormation", -32, "Nppf"),
        ("SecondFormation", -31, "Npsf"),
        ("DefensiveFormation", -30, "Npdf"),
        ("AttackingFormation", -29, "Npaf"),
    ];

    /// <summary>The job each byte of a preference array stands for — Manager first.</summary>
    public static readonly IReadOnlyList<string> JobPreferenceOrder =
        ["Manager", "Assistant Manager", "Coach", "Physio", "Scout", "Goalkeeping Coach", "Fitness Coach",
            "Board", "Director of Football", "Head of Youth Development", "Head of Player Development",
            "Technical Director", "Analyst", "Sports Scientist", "Set Piece Coach"];

    /// <summary>The contract-record job codes behind each known preference field; 0 where no contract job maps to a preference label.</summary>
    public static readonly IReadOnlyList<int> JobPreferenceCodes = [16, 20, 2, 12, 14, 34, 26, 0, 10, 64, 86, 88, 60, 48, 22];

    /// <summary>The job with the highest preference above 1 among the known jobs — the first of them on ties.</summary>
    public static int? TopPreferenceJob(byte[]? preferences)
    {
        // Only arrays of exactly fifteen bytes, one per job, are ranked.
        if (preferences is not { Length: JobPreferenceLength })
        {
            return null;
        }
        // The best value starts at 1, so only preferences above 1 count. The strict > keeps the
        // earliest job on ties.
        var best = 1;
        var bestCode = 0;
        for (var i = 0; i < preferences.Length; i++)
        {
            // A code of 0 (Board) never becomes the answer.
            if (JobPreferenceCodes[i] != 0 && preferences[i] > best)
            {
                best = preferences[i];
                bestCode = JobPreferenceCodes[i];
            }
        }
        return bestCode is 0 ? null : bestCode;
    }

    /// <summary>The bytes that open a contract record.</summary>
    private static ReadOnlySpan<byte> ContractAnchor => [3, 4, 0, 0, 0, 0, 0, 0, 0, 108, 7, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255, 255, 255, 255, 255];

    private readonly record struct Contract(int Job, int Title, uint Team, long Wage, DateOnly? Start, DateOnly? Expiry, DateOnly? Joined);
}
