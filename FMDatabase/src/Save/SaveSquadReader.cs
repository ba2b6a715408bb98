/*
 * Rebuilds the squad teams of human-managed clubs from a mapped save file. Scanning groups person
 * uids by a 16-bit team code read from each live record, and separately searches the file for
 * marker-prefixed lists of team codes, keeping only lists that name a code with members. Read
 * takes the managers from the header, picks for each club the list whose teams hold the most
 * persons mapped to that club, and labels the surviving teams by position. A prior scan, index or
 * club table can be passed in to reuse work; otherwise they are built on demand.
 */
namespace FMDatabase.Save;

using System.Buffers.Binary;

public sealed record SaveSquadScan(
    IReadOnlyDictionary<ushort, IReadOnlyList<uint>> MembersByCode,
    IReadOnlyList<IReadOnlyList<uint>> TeamLists);

public static class SaveSquadReader
{
    private const int MaxTeamsPerClub = 12;
    private const uint MaxTeamCode = 500000;

    /// <summary>
    /// The chosen list must contain at least this many persons whose uid maps to the managed club;
    /// below it no list is returned.
    /// </summary>
    public const int MinimumAnchoredMembers = 3;

    /// <summary>
    /// Four header bytes (three marker bytes plus a count byte) and room for twelve 4-byte codes: 4
    /// + 12 * 4 = 52.
    /// </summary>
    public const int TeamListLength = 52;
    /// <summary>
    /// The file is scanned in windows of 1 MiB.
    /// </summary>
    private const int TeamListReach = 1_048_576;

    /// <summary>
    /// The fourth byte after the start of this marker holds the number of codes that follow.
    /// </summary>
    private static ReadOnlySpan<byte> TeamListMarker => [0x00, 0xFF, 0x00];

    public static SaveSquadScan Scan(MappedFile save, PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(index);
        return Scan(save, LiveRecordReader.Read(save, index), null);
    }

    public static SaveSquadScan Scan(
        MappedFile save,
        IEnumerable<LiveRecord> liveRecords,
        IReadOnlyList<(long offset, IReadOnlyList<uint> codes)>? teamListRecords = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(liveRecords);

        var membersByCode = MembersByTeamCode(save, liveRecords);

        var allTeamLists = new List<IReadOnlyList<uint>>();
        // With no precomputed records the whole file is searched; a list is kept when at least one
        // code fits in 16 bits and has members.
        foreach (var rec in teamListRecords ?? FindTeamListRecords(save))
            if (rec.codes.Any(c =>
                c <= ushort.MaxValue && membersByCode.ContainsKey((ushort)c)))
                allTeamLists.Add(rec.codes);

        return new(membersByCode, allTeamLists);
    }

    /// <summary>
    /// Applies the same test that Read uses to decide whether any manager exists.
    /// </summary>
    public static bool HasHumanManager(IxreVia.Contracts.Import.SaveHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        return header.Humans.Count > 0 || !string.IsNullOrWhiteSpace(header.Manager);
    }

    public static IReadOnlyList<SaveClubSquads> Read(
        MappedFile save,
        IxreVia.Contracts.Import.SaveHeader header,
        ClubTable? clubs = null,
        IReadOnlyDictionary<uint, uint>? clubByUid = null,
        PersonIndexTable? index = null,
        SaveSquadScan? scan = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(header);

        // The Humans list wins; otherwise a single manager is built from the header's Manager,
        // Club and ClubId fields.
        IReadOnlyList<IxreVia.Contracts.Import.SaveHumanManager> managers = header.Humans.Count > 0
            ? header.Humans
            : string.IsNullOrWhiteSpace(header.Manager)
                ? Array.Empty<IxreVia.Contracts.Import.SaveHumanManager>()
                : [new IxreVia.Contracts.Import.SaveHumanManager(
                    header.Manager, header.Club, header.ClubId)];
        // Without a uid-to-club map no list can be anchored to a club, so nothing is returned.
        if (managers.Count == 0 || clubByUid is null || clubByUid.Count == 0)
            return Array.Empty<SaveClubSquads>();

        index ??= PersonIndexTable.Build(save);
        scan ??= Scan(save, index);
        var membersByCode = scan.MembersByCode;
        var teamLists = scan.TeamLists;

        var result = new List<SaveClubSquads>();
        foreach (var manager in managers)
        {
            if (manager.ClubId is 0 or uint.MaxValue) continue;

            var modeList = SelectClubTeamList(
                manager.ClubId, teamLists, membersByCode, clubByUid);
            if (modeList is null) continue;

            var teams = new List<SaveSquadTeam>();
            foreach (var code in modeList)
            {
                if (code > ushort.MaxValue) continue;
                if (!membersByCode.TryGetValue((ushort)code, out var members) ||
                    members.Count == 0)
                    continue;
                // Labels follow the position among kept teams, not among the list's codes: if the
                // second code has no members, the third code becomes U21.
                var (id, label) = LabelFor(teams.Count);
                teams.Add(new SaveSquadTeam(code, teams.Count, id, label, members));
            }
            if (teams.Count == 0) continue;

            var club = clubs?.Find(manager.ClubId);
            result.Add(new SaveClubSquads(
                header.CareerId,
                manager.Manager,
                manager.ClubId,
                club?.Name ?? FirstClubName(manager.Club),
                club?.ShortName ?? FirstClubName(manager.Club),
                teams));
        }
        return result;
    }

    private static Dictionary<ushort, IReadOnlyList<uint>> MembersByTeamCode(
        MappedFile save,
        IEnumerable<LiveRecord> liveRecords)
    {
        // Records whose uid has all upper 16 bits set are dropped.
        var living = liveRecords.Where(r => (r.Uid.Value >> 16) != 0xFFFF).ToArray();
        // Uids appearing in more than one record are counted here and then excluded entirely
        // below, so an ambiguous team code is never used.
        var recordCounts = new Dictionary<uint, int>(living.Length);
        foreach (var record in living)
            recordCounts[record.Uid.Value] = recordCounts.GetValueOrDefault(record.Uid.Value) + 1;

        var membersByCode = new Dictionary<ushort, List<uint>>();
        foreach (var record in living)
        {
            var uid = record.Uid.Value;
            if (recordCounts[uid] != 1) continue;
            // The team code is the 16-bit value at record offset 20; 0 and 0xFFFF mean no team.
            var team = save.U16(record.Offset + 20);
            if (team is 0 or 0xFFFF) continue;
            if (!membersByCode.TryGetValue(team, out var members))
                membersByCode[team] = members = [];
            members.Add(uid);
        }

        // Each member list ends up distinct and in ascending uid order.
        return membersByCode.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<uint>)kv.Value.Distinct().Order().ToArray());
    }

    public static List<IReadOnlyList<uint>> FindTeamLists(
        MappedFile save,
        Func<ushort, bool> hasMembers)
    {
        ArgumentNullException.ThrowIfNull(hasMembers);
        return FindTeamListRecords(save)
            .Where(r => r.codes.Any(c => c <= ushort.MaxValue && hasMembers((ushort)c)))
            .Select(r => r.codes)
            .ToList();
    }

    /// <summary>
    /// Unlike FindTeamLists, the predicate sees the full 32-bit code with no 16-bit narrowing.
    /// </summary>
    public static List<IReadOnlyList<uint>> FindTeamKeyLists(
        MappedFile save,
        Func<uint, bool> hasMembers)
    {
        ArgumentNullException.ThrowIfNull(hasMembers);
        return FindTeamListRecords(save)
            .Where(r => r.codes.Any(hasMembers))
            .Select(r => r.codes)
            .ToList();
    }

    public static List<(long offset, IReadOnlyList<uint> codes)> FindTeamListRecords(
        MappedFile save)
    {
        ArgumentNullException.ThrowIfNull(save);
        var result = new List<(long, IReadOnlyList<uint>)>();
        // A marker at or beyond this offset cannot have a full 52-byte list after it.
        var maxOffset = save.Length - TeamListLength;

        foreach (var window in save.Windows(TeamListReach))
        {
            var span = window.Bytes.Span;
            var pos = 0;
            while (pos < window.ScanLength)
            {
                var at = span[pos..].IndexOf(TeamListMarker);
                if (at < 0) break;
                var i = pos + at;
                // Resuming one byte after the match keeps overlapping markers from being skipped.
                pos = i + 1;
                // Matches past the window's scan length are not taken from this window.
                if (i >= window.ScanLength) break;

                var offset = window.Start + i;
                // Offsets only grow within the scan, so every later match would also be too close
                // to the end.
                if (offset >= maxOffset) break;
                var codes = TeamListAt(span[i..]);
                if (codes is not null) result.Add((offset, codes));
            }
        }
        return result;
    }

    public static ReadOnlySpan<byte> TeamListMarkerBytes => TeamListMarker;

    /// <summary>
    /// The marker itself is not checked here; byte 3 gives the count and little-endian codes follow
    /// from byte 4, so a count of 2 needs 12 bytes. A zero code or one above MaxTeamCode rejects
    /// the whole list.
    /// </summary>
    public static IReadOnlyList<uint>? TeamListAt(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 4) return null;
        var count = bytes[3];
        if (count is < 1 or > MaxTeamsPerClub || bytes.Length < 4 + (count * 4))
            return null;

        var codes = new List<uint>(count);
        for (var i = 0; i < count; i++)
        {
            var code = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(4 + (i * 4))..]);
            if (code is 0 or > MaxTeamCode) return null;
            codes.Add(code);
        }
        return codes;
    }

    /// <summary>
    /// A list scores one point for each member of its teams whose uid maps to the managed club. The
    /// strict comparison keeps the first list on ties; for example, scores of 5, 5 and 2 select the
    /// first list, while a best score of 2 yields null.
    /// </summary>
    public static IReadOnlyList<uint>? SelectClubTeamList(
        uint managedClubId,
        IReadOnlyList<IReadOnlyList<uint>> teamLists,
        IReadOnlyDictionary<ushort, IReadOnlyList<uint>> membersByCode,
        IReadOnlyDictionary<uint, uint> clubByUid)
    {
        ArgumentNullException.ThrowIfNull(teamLists);
        ArgumentNullException.ThrowIfNull(membersByCode);
        ArgumentNullException.ThrowIfNull(clubByUid);
        IReadOnlyList<uint>? best = null;
        var bestCount = 0;

        foreach (var list in teamLists)
        {
            var matches = 0;
            foreach (var code in list)
            {
                // Codes above 16 bits cannot key the member map and add nothing to the score.
                if (code > ushort.MaxValue ||
                    !membersByCode.TryGetValue((ushort)code, out var members))
                    continue;
                foreach (var uid in members)
                    if (clubByUid.TryGetValue(uid, out var club) &&
                        club == managedClubId)
                        matches++;
            }
            if (matches > bestCount)
            {
                best = list;
                bestCount = matches;
            }
        }
        if (bestCount < MinimumAnchoredMembers) return null;
        return best;
    }

    /// <summary>
    /// Keeps the trimmed text before the first slash, so "North / South" gives "North".
    /// </summary>
    private static string FirstClubName(string value)
    {
        var split = value.IndexOf('/');
        return (split >= 0 ? value[..split] : value).Trim();
    }

    /// <summary>
    /// Positions past the third become Other followed by the one-based position, so index 3 gives
    /// Other4.
    /// </summary>
    private static (string Id, string Label) LabelFor(int index) => index switch
    {
        0 => ("FirstTeam", "First Team"),
        1 => ("U21", "U21"),
        2 => ("U18", "U18"),
        _ => ($"Other{index + 1}", $"Other {index + 1}")
    };
}
