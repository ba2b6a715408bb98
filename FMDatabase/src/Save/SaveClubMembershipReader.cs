
namespace FMDatabase.Save;

/// <summary>
/// Builds the savegame's own club model: who is on which team, and each team's
/// identity. A staff record stores the code of the team they are attached to at
/// byte 20. Each code is named by a vote of its members' base-file clubs, by the
/// save's own club records, by the file's staff team-key lists and their order, and
/// by the employers in its members' contracts. People whose team could not be named
/// stay unmapped.
/// </summary>
public static class SaveClubMembershipReader
{
    /// <summary>Byte offset of the team-code index within a resolved record.</summary>
    public const int TeamCodeOffset = 20;

    /// <summary>A code is only inferred to be its team's identity when its members
    /// named a club at least this many times.</summary>
    public const int MinimumSupport = 3;

    /// <summary>The winning club's share of its members' named teams below which
    /// the code is treated as shared between clubs.</summary>
    public const double MinimumShare = 0.6;

    /// <summary>Without a majority share, the winner must outscore the runner-up by
    /// this factor.</summary>
    public const int MinimumDominance = 2;

    /// <summary>Below this share of voted codes agreeing with the club records the
    /// record list itself is treated as untrustworthy and is not used.</summary>
    public const double MinimumRecordVoteAgreement = 0.3;

    /// <summary>The agreement above is only enforced once at least this many codes
    /// could be checked against the vote.</summary>
    public const int MinimumRecordVoteChecks = 20;

    /// <summary>
    /// Reads membership claims for every uid in <paramref name="resolved"/>.
    /// </summary>
    /// <param name="baseClubByUid">base-file (uid) -> club for people present in
    ///     the base file.</param>
    /// <param name="clubRecords">the savegame's own club-records section, from
    ///     <see cref="SaveClubRecordReader"/>; <c>null</c> to ignore it.</param>
    /// <param name="knownClubs">clubs known to exist; <c>null</c> to skip the
    ///     contract vote.</param>
    /// <param name="teamListRecords">the file's staff records, if the caller has
    ///     already scanned for them; <c>null</c> to scan here.</param>
    /// <param name="save">the save's mapped bytes.</param>
    public static SaveClubMembership Read(MappedFile save,
        IReadOnlyList<LiveRecord> resolved, IReadOnlyDictionary<uint, uint> baseClubByUid,
        SaveClubRecords? clubRecords = null, IReadOnlySet<uint>? knownClubs = null,
        IReadOnlyList<(long RecordOffset, IReadOnlyList<uint> BackupKeys)>? teamListRecords = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(baseClubByUid);
        var occurrences = new Dictionary<uint, int>();
        foreach (var person in resolved) {
            if (person.Uid is {} uidKey) occurrences[uidKey] = occurrences.GetValueOrDefault(uidKey) + 1;
        }
        var members = new Dictionary<uint, List<uint>>();
        var offsetByUid = new Dictionary<uint, long>();
        var freeAgentUids = new List<uint>();
        foreach (var person in resolved) {
            // A uid that appears more than once among the resolved records is ambiguous and is
            // left out entirely, including from the free-agent list.
            if (person.Uid is not {} uid || occurrences[uid] != 1) continue;
            var code = save.U32(person.Offset + TeamCodeOffset);
            // The free-agent test comes before the zero test and looks only at the low 16 bits, so
            // any code ending in 0xFFFF counts as a free agent. A code of 0 places the person
            // under no code.
            if ((code & 0xFFFF) == 0xFFFF) {
                freeAgentUids.Add(uid);
                continue;
            }
            if (code == 0) continue;
            // Only members get an offset, and the contract vote reads only those.
            offsetByUid[uid] = person.Offset;
            if (!members.TryGetValue(code, out var group)) members[code] = group = [];
            group.Add(uid);
        }

        var teamByUid = new Dictionary<uint, uint>();
        var resolvedTeams = 0;
        foreach (var (code, people) in members) {
            var tally = new Dictionary<uint, int>();
            var named = 0;
            foreach (var uid in people) {
                if (!baseClubByUid.TryGetValue(uid, out var team) || team == 0) continue;
                tally[team] = tally.GetValueOrDefault(team) + 1;
                named++;
            }
            if (named == 0) {
                resolvedTeams++;
                continue;
            }
            uint best = 0;
            var bestScore = 0;
            var runnerUp = 0;
            // Equal scores fall through to the runner-up branch, so a tie leaves runnerUp equal to
            // bestScore.
            foreach (var (team, score) in tally) {
                if (score > bestScore) {
                    runnerUp = bestScore;
                    bestScore = score;
                    best = team;
                } else if (score > runnerUp) {
                    runnerUp = score;
                }
            }
            var majority = (double)bestScore / named >= MinimumShare;
            var dominant = bestScore >= MinimumDominance * Math.Max(runnerUp, 1);
            // A code needs at least three votes for its winner, plus either a 60% share or twice
            // the runner-up's count. Example: 5 named as 3 A and 2 B gives 0.6 and names A. 10
            // named as 4 A and 2 each for B, C and D fails the share, but 4 >= 2*2 is dominant. A
            // tie at the top is never named, since the share is then at most half and dominance
            // fails.
            if (bestScore < MinimumSupport || (!majority && !dominant)) {
                resolvedTeams++;
                continue;
            }
            teamByUid[code] = best;
        }

        var nameableByRecords = new List<uint>();
        var recordCodesChecked = 0;
        var recordCodesAgreeing = 0;
        var recordRecordsTrusted = false;
        if (clubRecords is { ClubByCode.Count: > 0 }) {
            foreach (var (code, club) in teamByUid) {
                if (!clubRecords.ClubByCode.TryGetValue(code, out var recorded)) continue;
                recordCodesChecked++;
                if (recorded == club) recordCodesAgreeing++;
            }
            // With fewer than 20 vote-named codes to compare, the records are trusted
            // unconditionally; otherwise at least 30% must agree. Example: 30 checked with 8
            // agreeing is about 0.27, so no record is used at all.
            recordRecordsTrusted = recordCodesChecked < MinimumRecordVoteChecks
                || (double)recordCodesAgreeing / recordCodesChecked >= MinimumRecordVoteAgreement;
            if (recordRecordsTrusted) {
                foreach (var code in members.Keys) {
                    if (!clubRecords.ClubByCode.TryGetValue(code, out var club)) continue;
                    // Trusted records overwrite the vote for every member code they list, so
                    // records take precedence over member votes.
                    teamByUid[code] = club;
                    nameableByRecords.Add(code);
                }
            }
        }

        // Only lists holding at least one member code are kept. A caller's earlier scan is reused
        // so the file is not scanned again.
        var teamLists = (teamListRecords
                ?? SaveSquadReader.FindTeamListRecords(save))
            .Where(record => record.BackupKeys.Any(members.ContainsKey))
            .Select(record => record.BackupKeys).ToList();
        // The identity route runs before ordering, so codes it names count as already named there.
        var namedByIdentity = NameYouthCodesFromTeamLists(teamLists, members, teamByUid);
        var nameableByAttendance = new List<uint>();
        var namedByOrder =
            NameCodesFromTheirOrder(teamLists, members, baseClubByUid, teamByUid, nameableByAttendance);
        var nameableByContracts = new List<uint>();
        var namedByContracts = 0;
        if (knownClubs is not null) {
            // The neighbours include every trusted record code, even codes without members, so
            // more codes can bracket an unnamed one.
            var known = new Dictionary<uint, uint>(teamByUid);
            if (recordRecordsTrusted) {
                foreach (var (code, club) in clubRecords!.ClubByCode) known.TryAdd(code, club);
            }
            namedByContracts = NameUnlistedCodesFromContracts(save, members, offsetByUid,
                teamByUid, known, knownClubs, nameableByContracts);
        }

        var membersByUid = new Dictionary<uint, uint>(members.Count * 16);
        var unplaced = 0;
        foreach (var (code, uids) in members) {
            if (!teamByUid.TryGetValue(code, out var club)) {
                unplaced += uids.Count;
                continue;
            }
            foreach (var uid in uids) membersByUid[uid] = club;
        }
        // These counts are taken before record codes without members are added below, so they
        // cover member codes only.
        var codesWithClub = teamByUid.Count;
        var codesWithoutClub = members.Count - codesWithClub;
        if (nameableByRecords.Count > 0) {
            // A non-empty list implies the records were trusted. TryAdd leaves every code already
            // named by any route unchanged and only adds record codes with no members.
            foreach (var (code, club) in clubRecords!.ClubByCode) teamByUid.TryAdd(code, club);
        }
        return new SaveClubMembership(membersByUid, teamByUid, members.Count,
            codesWithClub, codesWithoutClub, membersByUid.Count, unplaced,
            namedByIdentity, namedByOrder, nameableByRecords.Count, namedByContracts) {
            FreeAgentUids = freeAgentUids,
            UidsPlacedByOrdering = namedByOrder == 0 ? [] : nameableByAttendance
                .Where(members.ContainsKey)
                .SelectMany(code => members[code]).ToList(),
            UidsPlacedByClubRecord = nameableByRecords.Count == 0 ? []
                : nameableByRecords.SelectMany(code => members[code]).ToList(),
            UidsPlacedByContractVote = nameableByContracts.Count == 0 ? []
                : nameableByContracts.SelectMany(code => members[code]).ToList(),
            ClubRecordCodesCheckedAgainstVote = recordCodesChecked,
            ClubRecordCodesAgreeingWithVote = recordCodesAgreeing,
        };
    }

    /// <summary>
    /// Names the team codes none of whose occupants could be matched to a club
    /// through the file's own staff team-lists.
    /// <para>
    /// Every unnamed code of a list whose named codes all agree on one club takes
    /// that club; a code two lists name differently stays unnamed. Returns the
    /// number of codes named.
    /// </para>
    /// </summary>
    private static int NameYouthCodesFromTeamLists(
        IReadOnlyList<IReadOnlyList<uint>> teamKeyLists,
        Dictionary<uint, List<uint>> members, Dictionary<uint, uint> clubByCode)
    {
        // Names are gathered apart and applied only after every list is read. A code named by one
        // list therefore never serves as an anchor for another, and the result does not depend on
        // list order.
        var namedApart = new Dictionary<uint, uint>();
        var contradicted = new HashSet<uint>();
        foreach (var keys in teamKeyLists) {
            uint? keyed = null;
            var unanimous = true;
            foreach (var key in keys) {
                if (!clubByCode.TryGetValue(key, out var club)) continue;
                if (keyed is not { } first) keyed = club;
                else if (first != club) {
                    unanimous = false;
                    break;
                }
            }
            if (!unanimous || keyed is not { } team) continue;
            foreach (var key in keys) {
                if (clubByCode.ContainsKey(key) || !members.ContainsKey(key)) continue;
                // Once contradicted, a code stays excluded whatever later lists say.
                if (namedApart.TryGetValue(key, out var prior) && prior != team) contradicted.Add(key);
                else namedApart[key] = team;
            }
        }
        var named = 0;
        foreach (var (key, club) in namedApart) {
            if (contradicted.Contains(key)) continue;
            clubByCode[key] = club;
            named++;
        }
        return named;
    }

    /// <summary>
    /// Names team codes from the order of the file's own team-key lists.
    /// <para>
    /// Each list is identified by its lowest code. Lists whose codes name one club
    /// anchor the order; lists with no named code and a lowest code below 20000 are
    /// resolved by <see cref="TeamCodeOrdering"/> against the clubs the members
    /// came from, and every unnamed member code of such a list takes the answer's
    /// club.
    /// </para>
    /// </summary>
    private static int NameCodesFromTheirOrder(
        IReadOnlyList<IReadOnlyList<uint>> teamKeyLists,
        Dictionary<uint, List<uint>> members, IReadOnlyDictionary<uint, uint> baseClubByUid,
        Dictionary<uint, uint> clubByCode, List<uint> namedHere)
    {
        var identityClub = new Dictionary<uint, ushort>();
        var identityCodes = new SortedSet<ushort>();
        foreach (var keys in teamKeyLists) {
            ushort lowest = 0;
            uint? keyed = null;
            var unanimous = true;
            foreach (var key in keys) {
                // Keys above 16 bits are ignored, and a lowest of 0 marks a list with no 16-bit
                // key.
                if (key > ushort.MaxValue) continue;
                var code = (ushort)key;
                if (lowest == 0 || code < lowest) lowest = code;
                if (!clubByCode.TryGetValue(code, out var club)) continue;
                if (keyed is not { } first) keyed = club;
                else if (first != club) unanimous = false;
            }
            if (lowest == 0 || !unanimous) continue;
            if (keyed is { } owner) {
                // Each club keeps the smallest lowest code among its unanimous lists.
                if (!identityClub.TryGetValue(owner, out var prior) || lowest < prior) identityClub[owner] = lowest;
            } else if (lowest < 20000) identityCodes.Add(lowest);
        }
        if (identityCodes.Count == 0) return 0;
        var clubsPerCode = new Dictionary<ushort, int>();
        foreach (var code in identityClub.Values) {
            clubsPerCode[code] = clubsPerCode.GetValueOrDefault(code) + 1;
        }
        // An anchor code claimed by more than one club is dropped; the rest are passed sorted by
        // code.
        var clubsInOrder = identityClub
            .Where(pair => clubsPerCode[pair.Value] == 1)
            .Select(pair => (Code: pair.Value, Club: pair.Key))
            .OrderBy(pair => pair.Code)
            .ToList();
        // Candidates are every distinct non-zero base club of any member, in ascending order.
        var sidesByClub = new SortedSet<uint>();
        foreach (var uids in members.Values) {
            foreach (var uid in uids) {
                if (baseClubByUid.TryGetValue(uid, out var team) && team != 0) sidesByClub.Add(team);
            }
        }
        var answers = TeamCodeOrdering.Resolve(clubsInOrder, identityCodes.ToList(),
            sidesByClub.ToList());
        if (answers.Count == 0) return 0;
        var named = 0;
        foreach (var keys in teamKeyLists) {
            ushort lowest = 0;
            var anyNamed = false;
            foreach (var key in keys) {
                if (key > ushort.MaxValue) continue;
                var code = (ushort)key;
                if (lowest == 0 || code < lowest) lowest = code;
                // This loop writes clubByCode as it goes. A later list sharing a key with one just
                // named counts as named and is skipped, so the earlier list wins.
                if (clubByCode.ContainsKey(code)) anyNamed = true;
            }
            if (lowest == 0 || anyNamed || !answers.TryGetValue(lowest, out var answer)) continue;
            foreach (var key in keys) {
                if (key > ushort.MaxValue || !members.ContainsKey(key) || clubByCode.ContainsKey(key)) continue;
                clubByCode[key] = answer.Club;
                namedHere.Add(key);
                named++;
            }
        }
        return named;
    }

    /// <summary>
    /// Names the codes the file's own records leave unlisted from their members'
    /// contracts.
    /// <para>
    /// A code is named when all its members' contracts that name a known club agree
    /// on one, and that club lies strictly between the clubs of the named codes just
    /// below and just above it in the same block.
    /// </para>
    /// </summary>
    private static int NameUnlistedCodesFromContracts(
        MappedFile save, Dictionary<uint, List<uint>> members,
        IReadOnlyDictionary<uint, long> offsetByUid,
        Dictionary<uint, uint> clubByCode, IReadOnlyDictionary<uint, uint> named,
        IReadOnlySet<uint> knownClubs, List<uint> namedHere)
    {
        // Named codes are grouped by their upper 16 bits and sorted, giving each block ordered
        // neighbours. The groups come from the snapshot, so codes named in this method never
        // bracket each other.
        var ordered = new Dictionary<uint, List<(uint Key, uint Club)>>();
        foreach (var (key, club) in named) {
            if (!ordered.TryGetValue(key >> 16, out var sides)) ordered[key >> 16] = sides = [];
            sides.Add((key, club));
        }
        foreach (var sides in ordered.Values) sides.Sort((a, b) => a.Key.CompareTo(b.Key));
        var found = new Dictionary<uint, uint>();
        foreach (var (code, uids) in members) {
            if (clubByCode.ContainsKey(code) || !ordered.TryGetValue(code >> 16, out var sides)) continue;
            uint? contractClub = null;
            var agreed = true;
            foreach (var uid in uids) {
                if (!offsetByUid.TryGetValue(uid, out var offset)) continue;
                var contracted = LiveContractReader.ContractClubId(save, offset);
                // Contracts with no club or an unknown club abstain; a single disagreement among
                // the rest blocks the code.
                if (contracted is not { } c || !knownClubs.Contains(c)) continue;
                if (contractClub is not { } previous) contractClub = c;
                else if (previous != c) {
                    agreed = false;
                    break;
                }
            }
            if (!agreed || contractClub is not { } club) continue;
            var above = FirstAbove(sides, code);
            // The code needs a named neighbour on both sides in its block. Example: neighbours
            // 0x10005 at club 100 and 0x10009 at club 140 let 0x10007 take club 120, but not 100
            // or 140, since the bounds are strict.
            if (above == 0 || above == sides.Count) continue;
            if (sides[above - 1].Club >= club || club >= sides[above].Club) continue;
            found[code] = club;
        }
        foreach (var (code, club) in found) {
            clubByCode[code] = club;
            namedHere.Add(code);
        }
        return found.Count;
    }

    /// <summary>Index of the first entry whose key is above, by binary search.</summary>
    private static int FirstAbove(List<(uint Key, uint Club)> ordered, uint key)
    {
        // Returns how many entries have a key at or below the given key: 0 when all are above,
        // Count when none is.
        var low = 0;
        var high = ordered.Count;
        while (low < high) {
            // The unsigned shift keeps the midpoint non-negative even if low + high overflows int.
            var mid = (low + high) >>> 1;
            if (ordered[mid].Key <= key) low = mid + 1;
            else high = mid;
        }
        return low;
    }

}

/// <summary>
/// The savegame's club-records section: the club each team code belongs to, with
/// the number of records read, identified and contested.
/// </summary>
public sealed record SaveClubRecords(
    IReadOnlyDictionary<uint, uint> ClubByCode,
    int Records, int Identified, int ContestedCodes)
{
    public IReadOnlyDictionary<uint, uint> OrdinalByClub { get; init; } = new Dictionary<uint, uint>();

    public IReadOnlyDictionary<uint, uint> ParentByClub { get; init; } = new Dictionary<uint, uint>();

    /// <summary>
    /// An empty ClubByCode is treated like null by the membership reader and adds no names.
    /// </summary>
    public static SaveClubRecords Empty { get; } = new(new Dictionary<uint, uint>(), 0, 0, 0);
}

/// <summary>
/// Reads <see cref="SaveClubRecords"/> out of a savegame.
/// </summary>
public static class SaveClubRecordReader
{
    /// <summary>Largest file distance at which a tag can still be a record's own.</summary>
    public const int MaxIdentityDistance = 8192;

    /// <summary>Largest ordinal step bridged between two records of one variety.</summary>
    public const uint MaxOrdinalStep = 4096;

    /// <summary>
    /// Walks the bytes following each team-list record of the save, scanning for
    /// those records when none are given.
    /// </summary>
    public static SaveClubRecords Read(MappedFile save, IReadOnlySet<uint> knownClubs,
        IReadOnlyList<(long RecordOffset, IReadOnlyList<uint> BackupKeys)>? records = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(knownClubs);
        records ??= SaveSquadReader.FindTeamListRecords(save);
        var walker = new ClubRecordWalker(knownClubs);
        for (var next = 0; next < records.Count; next++) {
            var (start, keys) = records[next];
            // Every record but the last is bounded by the next record's offset; the last gets
            // null.
            var end = ClubRecordWalker.End(start, keys.Count, save.Length,
                next + 1 < records.Count ? records[next + 1].Item1 : null);
            // A non-positive span yields an empty slice rather than a negative length.
            walker.Visit(end <= start ? [] : save.Slice(start, (int)(end - start)), start, keys);
        }
        return walker.Finish(records.Count);
    }
}
