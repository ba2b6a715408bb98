/*
 * Reads the tables a save holds besides its player records and puts each into the career layer as
 * a whole CareerTable made from its CareerSchema definition, mostly by appending one row per
 * record a FMDatabase.Save reader yields. Several helpers depend on each other's output. PutSquads
 * returns the managed squads, and SeasonStats uses them to map team codes to clubs. ApplyClubState
 * hands back the clubs' save state. SeasonStats, Staff and ApplyAppearance read the players table
 * through PlayerColumns, so they need its UniqueId, club, nation, birth date and SaveBioLocated
 * columns filled first. Registrations works on raw save bytes and only reads.
 */
using FMDatabase;
using FMDatabase.Save;
using FMPlugin.Contracts;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Decode;

/// <summary>
/// The tables a save gives beside its players, each read with FMDatabase.Save's readers and put
/// into the layer whole; the squads and statistics as the SQLite pipeline's appliers write them
/// (<see cref="SaveSquadApplier"/>, <see cref="DetailedStatsApplier"/>, <see cref="PositionsBackfill"/>).
/// </summary>
public static partial class SaveDecoder
{
    /// <summary>
    /// The teams his registration entries name: his row, a team the save knows, a zero, between
    /// his team key and his person row (where <see cref="SavePlayerSwap"/> finds them).
    /// </summary>
    private static List<uint> Registrations(MappedFile save, LiveRecord record, uint uid, IReadOnlyDictionary<uint, uint> clubByCode)
    {
        // Registration entries refer to a person by his record index plus one, so a record at
        // index 41 is looked for as 42.
        var row = record.RecIndex + 1;
        var teams = new List<uint>();
        // Without a person row there is no end to the scan, and the result is an empty list.
        if (SavePlayerSwap.PersonRow(save, record.Offset, row, uid) is not { } person)
            return teams;
        // The scan steps one byte at a time from 24 bytes past the record's start. At each offset
        // it reads three 32-bit words at c, c+4 and c+8, and it stops once the third of them would
        // begin past the person row.
        for (var c = record.Offset + 24; c + 8 <= person; c++)
            if (save.U32(c) == row && save.U32(c + 8) == 0 && clubByCode.ContainsKey(save.U32(c + 4)))
                teams.Add(save.U32(c + 4));
        // A team code found at more than one offset is listed once per match, in scan order.
        return teams;
    }

    /// <summary>The club each of the save's team codes belongs to, and each club's parent club.</summary>
    private static void PutTeamCodes(CareerLayer layer, SaveClubMembership membership, SaveClubRecords clubRecords,
        IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames)
    {
        // Both tables are built whole before either is put into the layer.
        var codes = CareerSchema.NewTable("save_team_codes");
        foreach (var (code, club) in membership.ClubByCode)
        {
            // A club missing from clubNames yields (null, null), so its Club and ClubName stay
            // null. The row is still written.
            var (shortName, fullName) = clubNames.GetValueOrDefault(club);
            // Append converts each value to the column's kind, so the uint code and club id land
            // in integer columns.
            codes.Append(("TeamCode", code), ("ClubId", club), ("Club", shortName), ("ClubName", fullName));
        }
        var parents = CareerSchema.NewTable("save_club_parents");
        foreach (var (club, parent) in clubRecords.ParentByClub)
            parents.Append(("ClubId", club), ("ParentClubId", parent));
        layer.Put(codes);
        layer.Put(parents);
    }

    /// <summary>
    /// Each club's reputation and balance from its club record, and its division from the save's
    /// league tables, stamped 'save' where the save gave them; the shipped values stand elsewhere.
    /// Returns the clubs' state as the save gave it, budgets included.
    /// </summary>
    private static IReadOnlyDictionary<uint, SaveClubState> ApplyClubState(CareerLayer layer, MappedFile save, IReadOnlySet<uint> known, SaveHeader header)
    {
        // States are read before the layer is checked, so a layer without club_state still gets
        // the full state map back. A build FmGame does not recognise passes a null edition.
        var states = SaveClubStateReader.Read(save, known, FmGame.FromBuild(header.Build)?.Edition);
        // Only clubs already in club_state are touched. A club the save knows but the table lacks
        // gets no new row.
        if (layer.Find("club_state") is not { } table)
            return states;
        var divisions = SaveClubDivisions.ToClubDivisions(SaveClubDivisions.Read(save, known));
        // Every club_state row must carry a ClubId, because the value is unwrapped with ! below.
        var clubId = table.Column("ClubId")!;
        for (var row = 0; row < table.Rows; row++)
        {
            var id = (uint)clubId.GetInt(row)!.Value;
            // The state and the division are applied separately, so a club can take its reputation
            // from the save and keep its shipped division, or the other way round.
            if (states.TryGetValue(id, out var state))
            {
                table.Column("Reputation")!.SetInt(row, state.Reputation);
                table.Column("BalanceGbp")!.SetInt(row, state.BalanceGbp);
                table.Column("StateSource")!.SetText(row, "save");
            }
            if (divisions.TryGetValue(id, out var division))
            {
                table.Column("DivisionId")!.SetInt(row, division);
                // The division is stamped with the start year of the season the save's game date
                // falls in.
                table.Column("DivisionSeason")!.SetInt(row, FmSeason.StartYear(header.GameDate));
                table.Column("DivisionSource")!.SetText(row, "save");
            }
        }
        return states;
    }

    /// <summary>The human managers' trophies, with their clubs' names and seasons as <see cref="SaveManagerTrophyApplier"/> writes them.</summary>
    private static void PutTrophies(CareerLayer layer, MappedFile save, SaveHeader header,
        IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames)
    {
        // Id is Rows + 1 taken before Append adds the row, so ids run 1, 2, 3 in reader order.
        var table = CareerSchema.NewTable("manager_trophies");
        foreach (var trophy in SaveManagerTrophyReader.Read(save, header))
        {
            // An unnamed club leaves both name columns null.
            var (shortName, fullName) = clubNames.GetValueOrDefault(trophy.ClubId);
            // WonDate uses the round-trip "O" format. The season columns are both derived from the
            // same win date.
            table.Append(("Id", table.Rows + 1), ("CareerId", trophy.CareerId), ("ManagerName", trophy.ManagerName),
                ("ClubId", trophy.ClubId), ("ClubName", fullName), ("ClubShortName", shortName), ("CompetitionId", trophy.CompetitionId),
                ("WonDate", trophy.WonDate.ToString("O")), ("SeasonStartYear", FmSeason.StartYear(trophy.WonDate)),
                ("Season", FmSeason.Label(trophy.WonDate)), ("GroupIndex", trophy.GroupIndex), ("WinIndex", trophy.WinIndex));
        }
        layer.Put(table);
    }

    /// <summary>
    /// The human managers' squads, each squad player with the team he is made available for, and
    /// the managed clubs' tactics and squad dynamics. Returns the squads.
    /// </summary>
    private static IReadOnlyList<SaveClubSquads> PutSquads(CareerLayer layer, MappedFile save, SaveHeader header,
        PersonIndexTable index, IReadOnlyList<LiveRecord> records, SaveClubMembership membership,
        IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames, IReadOnlyDictionary<uint, long> available)
    {
        // Loanees count for the club they play for, which is where the membership places them.
        var squads = SaveSquadReader.Read(save, header, null, membership.ClubByUid, index,
            SaveSquadReader.Scan(save, records.Where(record => record.Uid is not null)));
        // The squad table and its member table are filled together, because each member row
        // carries the id of the team row it belongs to.
        var table = CareerSchema.NewTable("save_squads");
        var members = CareerSchema.NewTable("save_squad_players");
        foreach (var club in squads)
        {
            // The club-table names come first. Without them the squad's own names are used, and
            // the short name falls back further to the squad's full club name.
            var (shortName, fullName) = clubNames.GetValueOrDefault(club.ManagedClubId);
            foreach (var team in club.Teams)
            {
                // The id is taken before Append, so the team row and its member rows share the
                // same 1-based value.
                var id = table.Rows + 1;
                // PlayerCount counts the team's uid list as read, duplicates included, while the
                // member rows below are one per distinct uid.
                table.Append(("Id", id), ("CareerId", club.CareerId), ("ManagerName", club.ManagerName),
                    ("ManagedClubId", club.ManagedClubId), ("ManagedClubName", fullName ?? club.ManagedClubName),
                    ("ManagedClubShortName", shortName ?? club.ManagedClubShortName ?? club.ManagedClubName),
                    ("TeamCode", team.TeamCode), ("TeamOrder", team.TeamOrder), ("BucketKey", team.BucketKey),
                    ("DisplayName", team.DisplayName), ("PlayerCount", team.PlayerUids.Count));
                // NULL: no agreed importance of his was read; 0: one was, naming no team.
                foreach (var uid in team.PlayerUids.Distinct())
                    members.Append(("SquadId", id), ("UniqueId", uid), ("TeamCode", team.TeamCode), ("BucketKey", team.BucketKey),
                        ("AvailableForTeamCode", available.TryGetValue(uid, out var code) ? code : (long?)null));
            }
        }

        // Tactics and their slots share TacticIndex, which links each slot row to its tactic.
        var tactics = CareerSchema.NewTable("save_tactics");
        var slots = CareerSchema.NewTable("save_tactic_slots");
        foreach (var tactic in SaveTacticReader.ReadManaged(save, squads, index))
        {
            // The unchecked casts keep all 64 bits of the unsigned words in a signed column. A
            // word with its top bit set is stored as a negative number.
            tactics.Append(("TacticIndex", tactic.Index), ("Name", tactic.Name),
                ("TeamInstructionsLow", unchecked((long)tactic.TeamInstructionsLow)),
                ("TeamInstructionsHigh", unchecked((long)tactic.TeamInstructionsHigh)));
            // The slot number is the 0-based place in the tactic's slot list.
            for (var s = 0; s < tactic.Slots.Count; s++)
            {
                var slot = tactic.Slots[s];
                slots.Append(("TacticIndex", tactic.Index), ("Slot", s),
                    ("InPossessionPosition", slot.InPossessionPosition), ("InPossessionRole", unchecked((long)slot.InPossessionRole)),
                    ("InPossessionInstructions", unchecked((long)slot.InPossessionInstructions)),
                    ("OutOfPossessionPosition", slot.OutOfPossessionPosition), ("OutOfPossessionRole", unchecked((long)slot.OutOfPossessionRole)),
                    ("OutOfPossessionInstructions", unchecked((long)slot.OutOfPossessionInstructions)),
                    ("OutOfPossessionSlot", slot.OutOfPossessionSlot));
            }
        }

        // Factors and ComputedOn are stored as the text the dynamics reader renders them to.
        var dynamics = CareerSchema.NewTable("save_squad_dynamics");
        foreach (var row in SaveSquadDynamicsReader.ReadManaged(save, squads, index))
            dynamics.Append(("UniqueId", row.UniqueId), ("TeamCode", row.TeamCode), ("SocialGroup", row.SocialGroup),
                ("GroupPosition", row.GroupPosition), ("Influence", row.Influence),
                ("Factors", SaveSquadDynamicsReader.FactorText(row.Factors)), ("ComputedOn", SaveSquadDynamicsReader.DateText(row.ComputedOn)));

        // The five tables are put in this order, squads first and dynamics last.
        foreach (var put in new[] { table, members, tactics, slots, dynamics })
            layer.Put(put);
        // The squads are returned for SeasonStats, which maps their team codes to managed clubs.
        return squads;
    }

    /// <summary>
    /// The season's detailed statistics of the loaded players, as <see cref="DetailedStatsApplier"/>
    /// writes them, and each stint's positions played, as <see cref="PositionsBackfill"/> writes them.
    /// </summary>
    private static void SeasonStats(CareerLayer layer, MappedFile save, PersonIndexTable index, DateOnly gameDate, PlayerColumns fill,
        IReadOnlyList<SaveClubSquads> squads, CancellationToken cancellationToken)
    {
        // The stats applier gets each player's club and nation as the players table holds them,
        // keyed by unique id. A uid on two rows keeps the later row's values.
        var players = new Dictionary<uint, DetailedStatsApplier.PlayerClub>();
        for (var row = 0; row < fill.Table.Rows; row++)
        {
            var nationId = fill.Get("NationId").GetInt(row);
            // Every players row must carry a UniqueId, because the value is unwrapped with !.
            players[(uint)fill.Get("UniqueId").GetInt(row)!.Value] = new(fill.Get("ClubId").GetInt(row),
                fill.Get("Club").GetText(row), fill.Get("ClubName").GetText(row), nationId,
                fill.Get("Nation").GetText(row), fill.Get("NationName").GetText(row), fill.Get("NationCode").GetText(row));
        }
        // Team code to managed club. A team code listed under two squads keeps the club seen last.
        var squadClubs = new Dictionary<uint, long>();
        foreach (var club in squads)
            foreach (var team in club.Teams)
                squadClubs[team.TeamCode] = club.ManagedClubId;

        var stats = CareerSchema.NewTable("player_season_stats");
        var tally = new DetailedStatsApplier.Tally();
        // Each yielded value list is paired with DetailedStatsApplier.Columns in order, and Zip
        // stops at the shorter of the two.
        foreach (var values in DetailedStatsApplier.Rows(save, index, gameDate, players, squadClubs, tally, cancellationToken))
            stats.Append([.. DetailedStatsApplier.Columns.Zip(values)]);
        // The tally handed to Rows is read only here, after the stats loop has run Rows to its
        // end.
        var positions = CareerSchema.NewTable("player_season_positions");
        // Each position row is one player's stint at one slot. HolderId is 0, and Season and
        // GameDate both come from the game date.
        foreach (var (uid, stint, list) in tally.Positions)
            foreach (var p in list)
                positions.Append(("PlayerUniqueId", uid), ("HolderId", 0), ("Season", FmSeason.Label(gameDate)), ("Stint", stint),
                    ("Slot", p.Slot), ("Position", p.Position), ("GameDate", Iso(gameDate)), ("Games", p.Games), ("Goals", p.Goals),
                    ("Assists", p.Assists), ("CleanSheets", p.CleanSheets), ("AdditiveStat", p.AdditiveStat));
        layer.Put(stats);
        layer.Put(positions);
    }

    /// <summary>
    /// The save's staff: its staff rows with the human manager, and the players who carry a staff
    /// block, each once, with the club the contract's team belongs to. Returns the staff, and who
    /// provides <paramref name="managedClub"/>'s player reports where the save's responsibility
    /// tables name one of its staff (a member is referred to by his row plus one).
    /// </summary>
    private static (CareerTable Staff, long? Reporter) Staff(MappedFile save, NameTables names, PersonRecordLayout layout, SaveHeader header,
        SaveClubMembership membership, IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames,
        NationTable nations, NationIndex nationIndex, IReadOnlyList<(LiveRecord, LiveBio?)> players,
        PlayerColumns fill, IReadOnlyDictionary<uint, int> rowOf, uint? managedClub, CancellationToken cancellationToken)
    {
        // Staff rows plus the human manager come first and player-staff rows after, so DistinctBy
        // on Key keeps the staff reader's entry when a person appears in both.
        var staff = CareerSchema.NewTable("staff");
        var members = SaveStaffReader.WithHuman(SaveStaffReader.Read(save, names, layout, membership.ClubByCode, cancellationToken), save, header, layout)
            .Concat(SavePlayerStaffReader.Read(save, players))
            .DistinctBy(member => member.Key)
            .ToList();
        // The managed club's staff are keyed by row plus one, the form the responsibility tables
        // use. A key shared by two members is dropped, so no report holder can point to the wrong
        // person. With no managed club nobody matches, and the reporter stays null.
        var ours = members.Where(member => member.EmployerClubId == managedClub).GroupBy(member => member.Row + 1)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single().Key);
        // The responsibility tables are read only when the managed club has staff to match. A
        // holder outside those keys gives no reporter.
        long? reporter = ours.Count > 0 && SaveResponsibilityReader.Holder(SaveResponsibilityReader.Tables(save, cancellationToken),
            ours.Keys.ToHashSet(), SaveResponsibilityReader.ProvidesPlayerReports) is { } holder && ours.TryGetValue(holder, out var id)
            ? id : null;
        // Every merged member becomes a row, whatever club employs him, including those of no
        // club.
        foreach (var member in members)
        {
            var name = member.Name;
            var nationId = nationIndex.LiveNationId(member.NationCode);
            var (low, high, range) = SaveStaffReader.DecodePotential(member.PotentialAbilityRaw);
            // An employer id of 0 or uint.MaxValue is stored as no club.
            uint? club = member.EmployerClubId is 0 or uint.MaxValue ? null : member.EmployerClubId;
            var preferred = SaveStaffReader.TopPreferenceJob(member.JobPreferences);
            // A staff member who is also a loaded player takes PlayerClubId from that player's
            // ClubId in the players table.
            long? playerClub = member.PlayerUid is { } uid && rowOf.TryGetValue(uid, out var row) ? fill.Get("ClubId").GetInt(row) : null;
            // A member with no personality values gets nulls in those columns. A short array fills
            // only its first columns.
            var personality = member.Personality ?? [];
            staff.Append([
                ("StaffId", member.Key),
                ("Name", name is { } block ? names.DisplayName(in block) : null),
                ("FirstName", name is { } first ? names.FirstName(first.FirstNameId) : null),
                ("Surname", name is { } last ? names.Surname(last.SurnameId) : null),
                ("CommonName", name is { } common ? names.CommonName(in common) : null),
                ("DateOfBirth", Iso(member.DateOfBirth)),
                ("Age", member.DateOfBirth is { } born ? PlayerColumns.AgeOn(born, header.GameDate) : null),
                // 0 is no nation the save names, as on players.
                ("NationId", nationId), ("NationName", nations.Find(nationId)?.Name),
                ("ClubId", club), ("ClubName", club is { } employer ? clubNames.GetValueOrDefault(employer).Full : null),
                ("TeamCode", member.TeamCode == 0 ? null : member.TeamCode),
                ("JobCode", member.Job), ("Job", SaveStaffReader.JobLabel(member.Job)), ("JobTitleCode", member.JobTitle),
                ("CoachingSpecialism", SaveStaffReader.SpecialismLabel(member.CoachingSpecialism)),
                ("PreferredJobCode", preferred), ("PreferredJob", preferred is null ? null : SaveStaffReader.JobLabel(preferred)),
                ("WageGbpPerWeek", member.Wage), ("ContractStartDate", Iso(member.ContractStart)),
                ("ContractExpiryDate", Iso(member.ContractExpiry)), ("ContractJoinedDate", Iso(member.JoinedClub)),
                ("JobPreferences", member.JobPreferences is { } bytes ? Convert.ToHexString(bytes) : null),
                ("FootballGame", member.FootballGame), ("PlayerUid", member.PlayerUid), ("PlayerClubId", playerClub),
                ("CurrentAbility", member.CurrentAbility), ("PotentialAbility", range ? null : high),
                ("PotentialAbilityMin", low), ("PotentialAbilityMax", high), ("PotentialAbilityIsRange", range ? 1 : 0),
                ("HomeReputation", member.HomeReputation), ("CurrentReputation", member.CurrentReputation),
                ("WorldReputation", member.WorldReputation),
                .. SaveStaffReader.Named.Select(a => (a.Name, (object?)SaveStaffReader.Value(member, a.Offset))),
                .. SaveStaffReader.FormationOffsets.Select(f => (f.Name, (object?)SaveStaffReader.Formation(member, f.Offset))),
                .. PlayerColumns.PersonalityColumnNames.Select((column, i) => (column, i < personality.Length ? (object?)personality[i] : null)),
            ]);
        }
        // The staff table goes back to the caller unput, together with the reporter's key.
        return (staff, reporter);
    }
    /// <summary>
    /// The loaded players' faces: each player's appearance from the save (its name tails, live
    /// record and appearance block), and whether FM's person flag marks him created.
    /// </summary>
    private static void ApplyAppearance(MappedFile save, PersonIndexTable index, IReadOnlyList<LiveRecord> records,
        PlayerColumns fill, DateOnly gameDate)
    {
        // Each loaded player's row is indexed by uid. A date of birth is passed to the reader only
        // where the bio was located in the save and the stored text parses as a date.
        var rowOf = new Dictionary<uint, int>();
        var born = new Dictionary<uint, DateOnly>();
        for (var row = 0; row < fill.Table.Rows; row++)
        {
            var uid = (uint)fill.Get("UniqueId").GetInt(row)!.Value;
            rowOf[uid] = row;
            if (fill.Get("SaveBioLocated").GetInt(row) == 1 && ParseDate(fill.Get("DateOfBirth").GetText(row)) is { } date)
                born[uid] = date;
        }
        // Entries whose uid is not a loaded player are skipped.
        foreach (var (uid, look) in AppearanceReader.Read(save, index, records, datesOfBirth: born, gameDate: gameDate, isFemale: index.IsFemale))
        {
            if (!rowOf.TryGetValue(uid, out var row))
                continue;
            // Only values the save gave overwrite a column. A null keeps what the row already
            // held. AppearanceGenerated maps true to 1, false to 0 and unknown to null.
            foreach (var (column, value) in new (string, long?)[]
            {
                ("Ethnicity", look.Ethnicity), ("HairColour", look.HairColour), ("HairLength", look.HairLength),
                ("SkinTone", look.SkinTone), ("BodyType", look.BodyType), ("WeightKg", look.WeightKg),
                ("AppearanceFlags", look.Flags), ("AppearanceGenerated", look.AppearanceGenerated is { } rolled ? rolled ? 1 : 0 : null),
                ("EyeColour", look.EyeColour), ("FacialHairLength", look.FacialHairLength),
                ("FacialHairColour", look.FacialHairColour), ("FaceDetail", look.FaceDetail),
                ("HairColourGroup", look.HairColourGroup), ("PersonFlags", look.PersonFlags),
            })
                if (value is not null)
                    fill.Get(column).SetInt(row, value.Value);
            // FM's own mark of a created person comes first, wherever the save gave a flag word.
            if (FmPersonFlags.IsCreated(look.PersonFlags) is { } created)
                fill.Get("IsNewgen").SetInt(row, created ? 1 : 0);
        }
    }

    /// <summary>
    /// What the save records of each loaded person beside his record: role ratings, match and
    /// training exposure, languages, nation familiarity and relationships, the teams' interest in
    /// him, an agreed move, and his appearance log with his clubs' results and his caps.
    /// </summary>
    private static void PutPersonTables(CareerLayer layer, MappedFile save, PersonIndexTable index,
        IReadOnlyList<LiveRecord> records, IReadOnlyList<LiveBio?> bios, PersonRecordLayout layout, NationIndex nations,
        SaveClubMembership membership, SaveClubRecords clubRecords, IReadOnlyDictionary<uint, (string? Short, string? Full)> clubNames,
        DateOnly gameDate, Func<uint, bool> keep)
    {
        // Creates the named table, appends every row, puts it into the layer and returns it, so
        // each table below is put in the order it is built.
        CareerTable Table(string name, IEnumerable<(string, object?)[]> rows)
        {
            var table = CareerSchema.NewTable(name);
            foreach (var row in rows)
                table.Append(row);
            layer.Put(table);
            return table;
        }

        // Every person table is filtered by keep on the person's uid, so only players the caller
        // keeps get rows.
        Table("save_role_ratings", SaveMatchExposureReader.RoleRatingRows(records, keep)
            .Select(r => new (string, object?)[] { ("UniqueId", r.PersonUid), ("BestInPossession", r.InPossession), ("BestOutOfPossession", r.OutOfPossession) }));
        Table("save_match_exposure", SaveMatchExposureReader.Rows(save, records, keep)
            .Select(r => new (string, object?)[] { ("UniqueId", r.UniqueId), ("Area", r.Area), ("Setting", r.Setting), ("Value", r.Value), ("LastUpdate", Iso(r.LastUpdate)) }));
        Table("save_training_records", SaveTrainingRecordReader.Rows(save, records, keep, gameDate)
            .Select(r => new (string, object?)[]
            {
                ("UniqueId", r.UniqueId), ("Seq", r.Seq), ("Day", r.Record.Day), ("DaysAgo", r.DaysAgo), ("ShapeKey", r.Record.ShapeKey),
                ("Area", r.Record.Area), ("SessionType", r.Record.SessionType), ("Setting", r.Record.Setting), ("National", r.Record.National),
                ("IsShape", r.Record.IsShape), ("CoachQuality", r.Record.CoachQuality), ("LearningMedian", r.Record.LearningMedian),
                ("WeeksAtTeam", r.Record.WeeksAtTeam),
            }));
        // Languages, their levels and nation familiarity are read with the bios as well as the
        // records.
        Table("save_person_language", SavePersonLanguageReader.Languages(save, records, bios, keep)
            .Select(r => new (string, object?)[] { ("UniqueId", r.UniqueId), ("LanguageId", r.LanguageId) }));
        Table("save_person_language_level", SavePersonLanguageReader.LanguageLevels(save, records, bios, keep)
            .Select(r => new (string, object?)[] { ("UniqueId", r.UniqueId), ("LanguageId", r.LanguageId), ("Level", r.Level) }));
        Table("save_person_nation_familiarity", SavePersonLanguageReader.NationFamiliarity(save, records, bios, nations, layout, keep)
            .Select(r => new (string, object?)[] { ("UniqueId", r.UniqueId), ("Position", r.Position), ("NationId", r.NationId), ("Level", r.Level), ("Flag", r.Flag) }));
        // Relationship targets are resolved to uids through the index's ResolveRow.
        Table("save_person_relationship", SavePersonRelationshipReader.Rows(save, records, bios, index.ResolveRow, nations, layout, keep)
            .Select(r => new (string, object?)[]
            {
                ("UniqueId", r.UniqueId), ("Position", r.Position), ("Kind", r.Kind), ("Type", r.Type), ("TargetUid", r.TargetUid),
                ("TargetNationId", r.TargetNationId), ("Level", r.Level), ("Level2", r.Level2), ("Payload", r.Payload),
            }));

        // A team's report on a player it knows; the first of a team's reports on him stands.
        Table("save_interest", SaveInterestReader.Read(save, membership.ClubByCode.ContainsKey)
            .Select(e => (Entry: e, Uid: index.ResolveRow(e.PersonRow)))
            .Where(e => e.Uid is { } uid && keep(uid))
            .DistinctBy(e => (e.Entry.TeamKey, e.Uid))
            .Select(e => new (string, object?)[]
            {
                ("TeamCode", e.Entry.TeamKey), ("UniqueId", e.Uid), ("Interest", e.Entry.Interest), ("ReportDate", Iso(e.Entry.ReportDate)),
                ("SourceId", e.Entry.SourceId), ("SourceKind", e.Entry.SourceKind),
            }));
        // At most one agreed move per player, the first his records give. Only clubs in clubNames
        // count as a move's destination.
        Table("save_future_transfers", records
            .Where(r => r.Uid is { } uid && keep(uid))
            .Select(r => SaveFutureTransferReader.Read(save, r, index, clubNames.ContainsKey))
            .OfType<SaveFutureTransfer>()
            .DistinctBy(t => t.Uid)
            .Select(t => new (string, object?)[]
            {
                ("UniqueId", t.Uid), ("ClubId", t.ClubId), ("Club", clubNames.GetValueOrDefault(t.ClubId).Short),
                ("ClubName", clubNames.GetValueOrDefault(t.ClubId).Full), ("TransferDate", Iso(t.TransferDate)),
                ("AgreedDate", Iso(t.AgreedOn)), ("ContractExpiry", Iso(t.ContractExpiry)),
            }));

        // The appearance log: the last year's matches per player, club, band and kind; each
        // player's first game at each club over the whole log; his clubs' results and his caps.
        if (SaveAppearanceLogReader.ReadEntry(save, gameDate: gameDate) is not { } log)
            return;
        // Unknown team codes map to no club.
        uint? ClubOf(uint code) => membership.ClubByCode.TryGetValue(code, out var club) ? club : null;
        // The first summary is bounded by the game date. The second, built with no date, covers
        // the whole log and feeds the club starts, club results and caps below.
        Table("save_player_appearances", SaveAppearanceLogReader.Summarise(log.Appearances, index.ResolveRow, ClubOf, gameDate)
            .Where(a => keep(a.Uid))
            .Select(a => new (string, object?)[]
            {
                ("UniqueId", a.Uid), ("ClubId", a.ClubId), ("Band", a.Band), ("Kind", a.Kind), ("Matches", a.Matches),
                ("Played", a.Played), ("MinutesAvailable", a.MinutesAvailable), ("MinutesPlayed", a.MinutesPlayed),
            }));
        // When the save has no appearance log, the method returns above and none of these four
        // tables is put, not even empty.
        var used = UsedPlayerDataRows.From(log, SaveAppearanceLogReader.Summarise(log.Appearances, index.ResolveRow, ClubOf, null),
            index.ResolveRow, clubRecords.OrdinalByClub);
        Table("save_player_club_starts", used.Starts.Where(s => keep(s.Uid)).Select(s => new (string, object?)[]
            { ("UniqueId", s.Uid), ("ClubId", s.ClubId), ("FirstPlayed", Iso(s.FirstPlayed)), ("FirstKind", s.FirstKind) }));
        // Club results are not filtered by keep, because they belong to clubs rather than players.
        Table("save_club_results", used.ClubResults.Select(r => new (string, object?)[]
            { ("ClubId", r.ClubId), ("Seq", r.Seq), ("ResultDate", Iso(r.Entry.Date)), ("Kind", r.Entry.Kind), ("Bucket", r.Entry.Bucket) }));
        // Caps carry year and month only, along with flags for played, friendly and tournament.
        Table("save_player_internationals", used.Internationals.Where(i => keep(i.Uid)).Select(i => new (string, object?)[]
        {
            ("UniqueId", i.Uid), ("Team", i.Team), ("Seq", i.Seq), ("Year", i.Match.Year), ("Month", i.Match.Month),
            ("Played", i.Match.Played), ("Friendly", i.Match.Friendly), ("Tournament", i.Match.Tournament),
        }));
    }
}
