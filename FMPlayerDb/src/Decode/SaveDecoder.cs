using System.Globalization;
using System.Text.RegularExpressions;
using FMDatabase;
using FMDatabase.Save;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Decode;

/// <summary>
/// Applies a save on top of a decoded shipped layer: the save's live player records replace the
/// shipped values, players the save created are added, and players the save did not load are
/// dropped. The layer is changed in place.
/// </summary>
/// <remarks>
/// What the save gives, per player: ability, reputations, positions, attributes, height and body
/// type, transfer value and caps from his live record; names, birth date, nation, traits and
/// personality from his biography where the save locates one; his club from the save's team
/// membership, and the club he is on loan at from his registrations; his contract terms, wage
/// and joined date from the save's contract records; whether he is retiring; and his face, and
/// FM's mark of a created person, from his appearance. Each value a save supplied is stamped with
/// its source, as the columns of <c>players</c> describe. The player's attributes at the save
/// date go into <c>player_season_attributes</c>, and the save and its managed club, with the
/// club's budgets and who provides its player reports, into meta.
/// Beside the players the save gives the club state, its team codes, the managed squads with
/// their tactics, the human managers' trophies, the season's detailed statistics and positions
/// played, the staff, and what it records of each person (role ratings, exposure, languages,
/// relationships, interest, agreed moves and the appearance log).
/// </remarks>
public static partial class SaveDecoder
{
    private const string PlaceholderPrefix = "Newgen ";

    public static SaveDecodeResult Apply(CareerLayer layer, string payloadPath, string clientDbPath, SaveHeader header,
        SaveSource source, SaveDecodeOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadPath);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        var players = layer.Find("players")
            ?? throw new InvalidDataException("The layer holds no players table to apply a save to.");
        var fill = new PlayerColumns(players);
        var gameDate = header.GameDate;
        var nations = NationTable.Load();
        var nationIndex = NationIndex.Load();

        using var save = new MappedFile(payloadPath);
        var layout = PersonRecordLayout.ForSave(header.Build);
        var index = PersonIndexTable.Build(save);
        var names = ReadNames(save, clientDbPath);
        cancellationToken.ThrowIfCancellationRequested();

        var records = LiveRecordReader.Read(save, index, layout).ToList();
        var bios = records.Select(record => record.Uid is null ? null : LiveBioReader.Read(save, names, record, layout)).ToArray();
        var contested = LiveBioOwnership.Resolve(records, bios);
        cancellationToken.ThrowIfCancellationRequested();

        // One record per uid: records come in file order, so the furthest along the player
        // section is the one kept, as for a contested bio.
        var chosen = new Dictionary<uint, int>(records.Count);
        for (var i = 0; i < records.Count; i++)
            if (records[i].Uid is { } uid)
                chosen[uid] = i;

        var uniqueId = fill.Get("UniqueId");
        var rowOf = new Dictionary<uint, int>(players.Rows);
        for (var row = 0; row < players.Rows; row++)
            if (uniqueId.GetInt(row) is { } id)
                rowOf[(uint)id] = row;
        var baseClubByUid = rowOf
            .Where(pair => fill.Get("ClubId").GetInt(pair.Value) is > 0)
            .ToDictionary(pair => pair.Key, pair => (uint)fill.Get("ClubId").GetInt(pair.Value)!.Value);

        var loaded = new HashSet<int>();
        int added = 0, located = 0;
        foreach (var (uid, at) in chosen)
        {
            var record = records[at];
            var isNew = !rowOf.TryGetValue(uid, out var row);
            if (isNew)
            {
                row = players.AddRow();
                rowOf[uid] = row;
                added++;
                uniqueId.SetInt(row, uid);
                fill.Get("Name").SetText(row, PlaceholderPrefix + uid.ToString(CultureInfo.InvariantCulture));
                fill.Get("Gender").SetInt(row, index.IsFemale(uid) switch { true => 2, false => 1, null => 0 });
                fill.Get("ClubId").SetInt(row, 0);
            }
            loaded.Add(row);

            var shippedName = isNew ? null : fill.Get("Name").GetText(row);
            var shippedBirth = isNew ? null : ParseDate(fill.Get("DateOfBirth").GetText(row));

            ApplyRecord(fill, row, record);
            var someoneElse = false;
            if (bios[at] is { } bio)
            {
                located++;
                ApplyBio(fill, row, bio, names, nations, nationIndex, gameDate, options, uid);
                someoneElse = !isNew && options.ShippedIdentity && !ShippedIdentity.IsSamePerson(
                    fill.Get("Name").GetText(row), bio.DateOfBirth, shippedName, shippedBirth);
            }
            else
            {
                fill.Get("SaveBioLocated").SetInt(row, 0);
            }
            // Whichever birth date stands, the age is the one on the save's date.
            if (ParseDate(fill.Get("DateOfBirth").GetText(row)) is { } born)
                fill.Get("Age").SetInt(row, PlayerColumns.AgeOn(born, gameDate));

            // A person the game created: a uid from the created or pool band, one the save added
            // to the shared band, or a shipped uid the save shows as someone else.
            fill.Get("IsNewgen").SetInt(row,
                uid >= UidClock.CreatedBandStart || (isNew && uid >= UidClock.SharedBandStart) || someoneElse ? 1 : 0);
            fill.FillRequired(row);
        }
        cancellationToken.ThrowIfCancellationRequested();

        var clubNames = ClubNames(layer);
        var known = clubNames.Keys.ToHashSet();
        var clubRecords = SaveClubRecordReader.Read(save, known);
        var membership = ApplyClubs(save, records, chosen, baseClubByUid, clubRecords, clubNames, fill, rowOf);
        var (terms, joins, wages, available) = ApplyContracts(save, index, records, chosen, fill, rowOf);
        var retirementFound = RetirementReader.TryReadUids(save, index, out var retiring);
        if (retirementFound)
        {
            foreach (var row in loaded)
                fill.Get("IsRetiring").SetInt(row, 0);
            foreach (var uid in retiring)
                if (rowOf.TryGetValue(uid, out var row) && loaded.Contains(row))
                    fill.Get("IsRetiring").SetInt(row, 1);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Only the players this save loaded stay.
        var dropped = players.Retain(loaded.Contains);
        layer.Put(Snapshot(players, gameDate));
        ApplyAppearance(save, index, records, fill, gameDate);
        var kept = Enumerable.Range(0, players.Rows).Select(row => (uint)uniqueId.GetInt(row)!.Value).ToHashSet();
        PutPersonTables(layer, save, index, records, bios, layout, nationIndex, membership, clubRecords, clubNames, gameDate, kept.Contains);
        PutTeamCodes(layer, membership, clubRecords, clubNames);
        var states = ApplyClubState(layer, save, known, header);
        var squads = PutSquads(layer, save, header, index, records, membership, clubNames, available);
        PutTrophies(layer, save, header, clubNames);
        SeasonStats(layer, save, index, gameDate, fill, squads, cancellationToken);
        var (staff, reporter) = Staff(save, names, layout, header, membership, clubNames, nations, nationIndex,
            chosen.Values.Select(at => (records[at], bios[at])).ToList(), fill, rowOf,
            header.Humans.FirstOrDefault(h => h.ClubId is not 0 and not ManagedClubResolver.Unemployed)?.ClubId, cancellationToken);
        layer.Put(staff);
        cancellationToken.ThrowIfCancellationRequested();

        var managed = FindManagedClub(header, layer, fill);
        var budgets = managed is not null && states.TryGetValue(managed.ClubId, out var own) ? own : null;
        var meta = ReadMeta(layer);
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["SaveName"] = source.Name,
            ["SavePath"] = source.Path,
            ["SaveGameDate"] = gameDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["SaveCareerId"] = header.CareerId.ToString(CultureInfo.InvariantCulture),
            ["SaveClientDbFile"] = source.ClientDbFileName ?? "",
            ["SaveClientDbNote"] = source.ClientNote,
            ["SaveAppliedUtc"] = source.AppliedUtc.ToString("O", CultureInfo.InvariantCulture),
            ["SaveWageReader"] = "contract",
            ["SaveLiveRecords"] = records.Count.ToString(CultureInfo.InvariantCulture),
            ["SaveRecordsResolved"] = chosen.Count.ToString(CultureInfo.InvariantCulture),
            ["SaveBioBlocksContested"] = contested.ToString(CultureInfo.InvariantCulture),
            ["SaveBiosLocated"] = located.ToString(CultureInfo.InvariantCulture),
            ["SaveClubCodesFromTeamLists"] = membership.CodesFromTeamLists.ToString(CultureInfo.InvariantCulture),
            ["SaveClubCodesFromOrdering"] = membership.CodesFromOrdering.ToString(CultureInfo.InvariantCulture),
            ["SaveClubCodesFromClubRecords"] = membership.CodesFromClubRecords.ToString(CultureInfo.InvariantCulture),
            ["SaveClubCodesFromContracts"] = membership.CodesFromContracts.ToString(CultureInfo.InvariantCulture),
            ["SaveContractsUpdated"] = terms.ToString(CultureInfo.InvariantCulture),
            ["SaveContractJoinDatesUpdated"] = joins.ToString(CultureInfo.InvariantCulture),
            ["SaveWagesUpdated"] = wages.ToString(CultureInfo.InvariantCulture),
            ["SaveRetirementTableFound"] = retirementFound ? "1" : "0",
            ["SaveRetirementsMarked"] = retiring.Count.ToString(CultureInfo.InvariantCulture),
            ["Layer"] = "1+3 (shipped database and live save state)",
            ["PlayerScope"] = "in-save only (players outside the save's loaded leagues were deleted)",
            ["PlayerCount"] = players.Rows.ToString(CultureInfo.InvariantCulture),
            ["PlayersRemovedAsUnloaded"] = dropped.ToString(CultureInfo.InvariantCulture),
            [SaveMetaKeys.TransferBudget] = budgets?.TransferBudgetGbp?.ToString(CultureInfo.InvariantCulture) ?? "",
            [SaveMetaKeys.WageBudget] = budgets?.WageBudgetGbp?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["SavePlayerReportsStaffId"] = reporter?.ToString(CultureInfo.InvariantCulture) ?? "",
        }.Concat(ManagedClubResolver.ToMeta(managed)))
            meta[key] = value;
        layer.Put(ShippedDatabaseDecoder.Meta(meta));

        return new SaveDecodeResult(records.Count, chosen.Count, added, dropped, located);
    }

    /// <summary>The save's own name tables where they carry the client database's names (a save
    /// adds its newgens' names to them), else the client database's.</summary>
    private static NameTables ReadNames(MappedFile save, string clientDbPath)
    {
        NameTables? client = null;
        if (File.Exists(clientDbPath))
        {
            using var mapped = new MappedFile(clientDbPath);
            client = NameTables.TryBuild(mapped);
        }

        var own = NameTables.TryBuild(save);
        return own is not null && (client is null || own.Extends(client)) ? own : client ?? NameTables.Empty;
    }

    /// <summary>The live record's values: ability, reputations, positions, attributes and the body.</summary>
    private static void ApplyRecord(PlayerColumns fill, int row, LiveRecord record)
    {
        fill.SetPositions(row, record.Positions);
        for (var offset = 0; offset < record.Attributes.Count && offset < PersonRecord.AttributeOffsets.Count; offset++)
            fill.SetAttribute(row, offset, LiveRecordReader.ToDisplay(record.Attributes[offset]));
        fill.SetAbility(row, record.CurrentAbility, record.PotentialAbility, record.PotentialAbility, false);
        fill.Get("HomeReputation").SetInt(row, record.HomeReputation);
        fill.Get("CurrentReputation").SetInt(row, record.CurrentReputation);
        fill.Get("WorldReputation").SetInt(row, record.WorldReputation);
        // Zero is unset in a live record, so the shipped value stands.
        if (record.HeightCm > 0) fill.Get("HeightCm").SetInt(row, record.HeightCm);
        if (record.BodyType > 0) fill.Get("BodyType").SetInt(row, record.BodyType);
        fill.Get("SaveTransferValueGbp").Set(row, record.TransferValueGbp);
        fill.Get("InternationalCaps").Set(row, record.InternationalCaps);
        fill.Get("InternationalGoals").Set(row, record.InternationalGoals);
        fill.Get("IsInLoadedLeague").SetInt(row, 1);
    }

    /// <summary>The biography's values: names, birth, nation, height, traits and personality.</summary>
    private static void ApplyBio(PlayerColumns fill, int row, LiveBio bio, NameTables names, NationTable nations,
        NationIndex nationIndex, DateOnly gameDate, SaveDecodeOptions options, uint uid)
    {
        fill.Get("SaveBioLocated").SetInt(row, 1);
        if (options.NameIds)
        {
            fill.Get("FirstNameId").SetInt(row, bio.Name.FirstNameId);
            fill.Get("SurnameId").SetInt(row, bio.Name.SurnameId);
        }

        var name = bio.Name;
        fill.SetNames(row, in name, names,
            fill.Get("Name").GetText(row) ?? PlaceholderPrefix + uid.ToString(CultureInfo.InvariantCulture));
        if (bio.DateOfBirth is { } born)
            fill.SetBirth(row, born, gameDate);

        var nationId = nationIndex.LiveNationId(bio.NationCode);
        if (nationId != 0)
            fill.SetNation(row, nationId, nations);
        if (bio.HeightCm > 0)
            fill.Get("HeightCm").SetInt(row, bio.HeightCm);
        if (bio.TraitMaskBytes is not null)
            fill.SetTraits(row, bio.TraitMaskBytes);
        if (bio.Personality is { } personality)
        {
            fill.SetPersonality(row, personality.Select(b => (int)b).ToArray());
            fill.Get("PersonalitySource").SetText(row, PersonalitySource.Save);
        }
        fill.Get("MovedToNationDate").Set(row, bio.MovedToNation?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each player's club by the save's team membership, stamped 'save', a loanee's parent club
    /// with the club he plays for as his loan club, and the free agents' clubs cleared. Returns
    /// the membership the save gave.
    /// </summary>
    private static SaveClubMembership ApplyClubs(MappedFile save, IReadOnlyList<LiveRecord> records,
        IReadOnlyDictionary<uint, int> chosen, IReadOnlyDictionary<uint, uint> baseClubByUid, SaveClubRecords clubRecords,
        IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames, PlayerColumns fill, IReadOnlyDictionary<uint, int> rowOf)
    {
        var membership = SaveClubMembershipReader.Read(save, records, baseClubByUid, clubRecords, clubNames.Keys.ToHashSet());

        (string?, string?) Names(uint id) => clubNames.TryGetValue(id, out var names) ? names : (null, null);
        // Two clubs are one family when they share a parent club (a club is its own parent).
        bool Family(uint a, uint b) => clubRecords.ParentByClub.GetValueOrDefault(a, a) == clubRecords.ParentByClub.GetValueOrDefault(b, b);
        foreach (var (uid, club) in membership.ClubByUid)
        {
            if (!rowOf.TryGetValue(uid, out var row))
                continue;
            // A loanee is placed where he plays; his club is the one his registrations name first.
            var parent = SaveRegistrationReader.ParentClubIfOnLoan(
                Registrations(save, records[chosen[uid]], uid, membership.ClubByCode), club, membership.ClubByCode, Family);
            fill.SetClub(row, parent ?? club, Names);
            fill.Get("ClubSource").SetText(row, "save");
            if (parent is not null)
            {
                fill.Get("LoanClubId").SetInt(row, club);
                fill.Get("LoanClub").Set(row, Names(club).Item1);
                fill.Get("LoanClubName").Set(row, Names(club).Item2);
            }
        }
        foreach (var uid in membership.FreeAgentUids)
        {
            if (!rowOf.TryGetValue(uid, out var row))
                continue;
            fill.SetClub(row, 0, Names);
            fill.Get("ClubSource").SetText(row, "save");
        }
        return membership;
    }

    /// <summary>
    /// The save's current contract terms and wage (agreed-importance records) and joined date
    /// (contract records), with ContractSource saying which of the two each player got. Returns
    /// how many players got terms, a joined date and a wage.
    /// </summary>
    private static (int Terms, int Joins, int Wages, Dictionary<uint, long> Available) ApplyContracts(MappedFile save, PersonIndexTable index,
        IReadOnlyList<LiveRecord> records, IReadOnlyDictionary<uint, int> chosen, PlayerColumns fill,
        IReadOnlyDictionary<uint, int> rowOf)
    {
        var mine = chosen.Values.Select(at => records[at]).ToList();
        var joined = new Dictionary<uint, DateOnly>();
        foreach (var contract in SaveContractReader.Read(save, mine))
            joined[contract.Uid] = contract.JoinedClub;

        int terms = 0, joins = 0, wages = 0;
        // The team each player is made available for; 0 where his agreed importance names none.
        var available = new Dictionary<uint, long>();
        foreach (var record in mine)
        {
            var uid = record.Uid!.Value;
            var row = rowOf[uid];
            var hasTerms = false;
            if (AgreedImportanceReader.Read(save, record, index) is { } agreed)
            {
                hasTerms = true;
                terms++;
                available[uid] = agreed.AvailableForTeam ?? 0;
                fill.Get("ContractStartDate").Set(row, Iso(agreed.ContractStart));
                // An open-ended contract has no expiry.
                var expiry = agreed.OpenEnded ? null : agreed.ContractExpiry;
                fill.Get("ContractExpiryDate").Set(row, Iso(expiry));
                fill.Get("ContractExpiryYear").Set(row, expiry?.Year);
                fill.Get("SquadStatus").SetInt(row, agreed.Code);
                fill.Get("SquadStatusName").Set(row, agreed.Importance is { } named ? Words(named.ToString()) : null);
                if (agreed.WageGbpPerWeek is { } wage)
                {
                    wages++;
                    fill.Get("WageGbpPerWeek").SetInt(row, wage);
                    fill.Get("WageSource").SetText(row, WageSource.Save);
                }
            }

            var hasJoined = joined.TryGetValue(uid, out var date);
            if (hasJoined)
            {
                joins++;
                fill.Get("ContractJoinedDate").SetText(row, Iso(date)!);
            }

            if (hasTerms || hasJoined)
                fill.Get("ContractSource").SetText(row,
                    hasTerms && hasJoined ? ContractSource.Save : hasTerms ? ContractSource.SaveTerms : ContractSource.SaveJoined);
        }
        return (terms, joins, wages, available);
    }

    /// <summary>
    /// The loaded players' attributes at the save date, one row each, under the save's season.
    /// </summary>
    private static CareerTable Snapshot(CareerTable players, DateOnly gameDate)
    {
        var snapshot = CareerSchema.NewTable("player_season_attributes", players.Rows);
        var season = FmSeason.Label(gameDate);
        var date = gameDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var copied = snapshot.Columns
            .Select(to => (To: to, From: players.Column(to.Name)))
            .Where(pair => pair.From is not null && pair.From.Kind == pair.To.Kind
                && !pair.To.Name.Equals("HolderId", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var uniqueId = players.Column("UniqueId")!;

        for (var row = 0; row < players.Rows; row++)
        {
            snapshot.Column("PlayerUniqueId")!.SetInt(row, uniqueId.GetInt(row)!.Value);
            snapshot.Column("HolderId")!.SetInt(row, 0);
            snapshot.Column("Season")!.SetText(row, season);
            snapshot.Column("GameDate")!.SetText(row, date);
            foreach (var (to, from) in copied)
            {
                switch (to.Kind)
                {
                    case CareerColumnKind.Integer: to.Set(row, from!.GetInt(row)); break;
                    case CareerColumnKind.Real: to.Set(row, from!.GetReal(row)); break;
                    default: to.Set(row, from!.GetText(row)); break;
                }
            }
        }
        return snapshot;
    }

    /// <summary>
    /// The club the save's human manager runs, with its reputation, best wage and squad size
    /// read off the layer; null when no human manages a club.
    /// </summary>
    private static ManagedClub? FindManagedClub(SaveHeader header, CareerLayer layer, PlayerColumns fill)
    {
        var index = header.Humans.ToList().FindIndex(h => h.ClubId is not 0 and not ManagedClubResolver.Unemployed);
        if (index < 0)
            return null;
        var human = header.Humans[index];

        int? reputation = null;
        if (layer.Find("club_state") is { } state)
        {
            var clubId = state.Column("ClubId")!;
            for (var row = 0; row < state.Rows; row++)
                if (clubId.GetInt(row) == human.ClubId)
                {
                    reputation = (int?)state.Column("Reputation")!.GetInt(row);
                    break;
                }
        }

        var players = fill.Table;
        long? maxWage = null;
        var squad = 0;
        for (var row = 0; row < players.Rows; row++)
        {
            if (fill.Get("ClubId").GetInt(row) != human.ClubId)
                continue;
            squad++;
            if (fill.Get("WageGbpPerWeek").GetInt(row) is { } wage && (maxWage is null || wage > maxWage))
                maxWage = wage;
        }

        // A club in the extended pool has a reputation the database does not vouch for.
        return new ManagedClub(human.ClubId, human.Manager, human.Club, reputation,
            human.ClubId >= UidClock.SharedBandStart, (int?)maxWage, squad)
        {
            HumanManagerCount = header.Humans.Count,
            HumanManagerIndex = index,
        };
    }

    private static Dictionary<uint, (string? Short, string? Full)> ClubNames(CareerLayer layer)
    {
        var names = new Dictionary<uint, (string?, string?)>();
        if (layer.Find("clubs") is not { } clubs)
            return names;
        var id = clubs.Column("Id")!;
        var full = clubs.Column("Name")!;
        var shortName = clubs.Column("ShortName")!;
        for (var row = 0; row < clubs.Rows; row++)
            if (id.GetInt(row) is { } club)
                names[(uint)club] = (shortName.GetText(row), full.GetText(row));
        return names;
    }

    private static Dictionary<string, string> ReadMeta(CareerLayer layer)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        if (layer.Find("meta") is not { } table)
            return meta;
        var key = table.Column("Key")!;
        var value = table.Column("Value")!;
        for (var row = 0; row < table.Rows; row++)
            if (key.GetText(row) is { } k)
                meta[k] = value.GetText(row) ?? "";
        return meta;
    }

    private static DateOnly? ParseDate(string? text)
        => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static string? Iso(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>An enum name in words: StarPlayer reads "Star Player".</summary>
    private static string Words(string name) => CamelCase().Replace(name, " $1");

    [GeneratedRegex("(?<=[a-z])([A-Z])")]
    private static partial Regex CamelCase();
}
