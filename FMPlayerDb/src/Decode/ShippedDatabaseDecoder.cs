using System.Diagnostics;
using System.Globalization;
using FMDatabase;
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Decode;

/// <summary>
/// Turns a game's installed database into a <see cref="CareerLayer"/>: the players of the people
/// database, the clubs and their state, rivalries, the competitions, nations and the nations'
/// transfer value ladders, and the meta naming where they came from.
/// </summary>
/// <remarks>
/// The files are read with FMDatabase's readers over decompressed copies kept in the cache
/// folder, so each version is decompressed once. Progress is reported under the stage names
/// the build's progress bar knows.
/// </remarks>
public sealed class ShippedDatabaseDecoder
{
    /// <summary>
    /// The decoder's own version, stamped on every cached layer. Raising it makes every cache
    /// stale, so a change to what a decode writes reaches files already cached.
    /// </summary>
    public const int LayerVersion = 2;

    /// <summary>How many people pass between two progress reports while the players decode.</summary>
    private const int ReportEvery = 10_000;

    private readonly Action<ImportProgress>? _progress;
    private readonly Stopwatch _clock = new();

    public ShippedDatabaseDecoder(Action<ImportProgress>? progress) => _progress = progress;

    public ShippedDecode Decode(FmDatabaseVersion source, string cacheFolder, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheFolder);
        _clock.Restart();

        Report("decompress");
        Directory.CreateDirectory(cacheFolder);
        var version = source.Version;
        var peoplePath = ZstdContainer.EnsureDecompressed(source.PeopleDb, Path.Combine(cacheFolder, "people_db_" + version + ".bin"));
        var clientPath = ZstdContainer.EnsureDecompressed(source.ClientDb, Path.Combine(cacheFolder, ClientDbCache.FileName(version)));
        var serverPath = source.HasServerDb
            ? ZstdContainer.EnsureDecompressed(source.ServerDb, Path.Combine(cacheFolder, "server_db_" + version + ".bin"))
            : null;
        cancellationToken.ThrowIfCancellationRequested();

        Report("nation table");
        var nations = NationTable.Load();

        Report("reading the database tables");
        using var client = new MappedFile(clientPath);
        using var server = serverPath is null ? null : new MappedFile(serverPath);
        var names = NameTables.Build(client);
        var clubs = ClubTable.Build(client, server, source.HasPlHistDt ? source.PlHistDt : null);
        var competitions = CompetitionTable.Read(client, server);
        cancellationToken.ThrowIfCancellationRequested();

        Report("building the reference tables");
        var layer = new CareerLayer([]);
        layer.Put(ClubTables(clubs, out var clubState, out var rivalries));
        layer.Put(clubState);
        layer.Put(rivalries);
        layer.Put(CompetitionTables(competitions));
        layer.Put(NationTables(nations, server, out var ladders));
        layer.Put(ladders);
        cancellationToken.ThrowIfCancellationRequested();

        Report("choosing the players");
        using var people = PeopleDatabase.Open(peoplePath, PersonRecordLayout.ForDatabaseVersion(version));
        var on = ReferenceDate(version);

        Report("decoding the players");
        var players = CareerSchema.NewTable("players", extra: CareerSchema.ImportedPlayerColumns);
        var fill = new PlayerColumns(players);
        var seen = new HashSet<uint>();
        long read = 0, skipped = 0, duplicates = 0, nonPlayers = 0;
        foreach (var person in people.EnumeratePeople())
        {
            if (++read % ReportEvery == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report("import", read);
            }

            if (!person.IsPlayer)
            {
                nonPlayers++;
                continue;
            }
            if (!person.Validate(out _))
            {
                skipped++;
                continue;
            }
            // The first record of a uid is the person; a later one under the same uid is left out.
            if (!seen.Add(person.UniqueId))
            {
                duplicates++;
                continue;
            }

            AddPlayer(fill, person, names, nations, clubs, on);
        }
        cancellationToken.ThrowIfCancellationRequested();

        layer.Put(Meta(new Dictionary<string, string>
        {
            ["GameDatabaseVersion"] = version,
            ["SourceFolder"] = source.Folder,
            ["Layer"] = "1 (shipped database)",
            ["ShippedPlayers"] = players.Rows.ToString(CultureInfo.InvariantCulture),
            ["ShippedLayerVersion"] = LayerVersion.ToString(CultureInfo.InvariantCulture),
            ["PeopleLayoutScore"] = people.LayoutScore.ToString("F3", CultureInfo.InvariantCulture),
        }));
        layer.Put(players);

        Report("import", read);
        return new ShippedDecode(layer, players.Rows, skipped, duplicates, nonPlayers);
    }

    /// <summary>The meta table holding these keys and values.</summary>
    internal static CareerTable Meta(IReadOnlyDictionary<string, string> values)
    {
        var meta = CareerSchema.NewTable("meta", values.Count);
        var key = meta.Column("Key")!;
        var value = meta.Column("Value")!;
        var row = 0;
        foreach (var (k, v) in values)
        {
            key.SetText(row, k);
            value.SetText(row, v);
            row++;
        }
        return meta;
    }

    /// <summary>
    /// The day the shipped database stands on: 1 July of its season's starting year, the game's
    /// number less one (a version 2600 database is the 2025/26 season). Today when the version does
    /// not name a game.
    /// </summary>
    private static DateOnly ReferenceDate(string version)
        => PersonRecordLayout.GameOfDatabaseVersion(version) is { } game and > 0 and < 100
            ? new DateOnly(2000 + game - 1, 7, 1)
            : DateOnly.FromDateTime(DateTime.Today);

    private static void AddPlayer(PlayerColumns fill, PersonRecord person, NameTables names, NationTable nations,
        ClubTable clubs, DateOnly on)
    {
        var row = fill.Table.AddRow();
        fill.Get("UniqueId").SetInt(row, person.UniqueId);

        var name = person.Name!.Value;
        fill.SetNames(row, in name, names, "Player " + person.UniqueId.ToString(CultureInfo.InvariantCulture));
        fill.SetBirth(row, person.DateOfBirth, on);
        // The shipped record always says; 1 male, 2 female, 0 where the flag byte lies out of reach.
        fill.Get("Gender").SetInt(row, person.IsFemale switch { true => 2, false => 1, null => 0 });
        fill.SetNation(row, person.NationId, nations);
        fill.SetClub(row, person.CurrentClubId, id => (clubs.ShortName(id), clubs.Name(id)));

        // Positions: GK, the sweeper's unread slot, then the thirteen outfield slots.
        var positions = person.Positions();
        var slots = new int[15];
        slots[0] = positions["GK"];
        for (var i = 0; i < PersonRecord.PositionSlots.Length; i++)
            slots[2 + i] = positions[PersonRecord.PositionSlots[i]];
        fill.SetPositions(row, slots);

        for (var offset = 0; offset < PersonRecord.AttributeOffsets.Count; offset++)
            fill.SetAttribute(row, offset, person.Attribute(offset));
        var hidden = person.Hidden();
        fill.SetPersonality(row, [person.Adaptability, .. PersonRecord.HiddenAttributes.Select(h => hidden[h])]);

        var (low, high, stars) = person.PotentialAbility;
        fill.SetAbility(row, person.CurrentAbility, low, high, stars);
        fill.Get("HomeReputation").SetInt(row, person.HomeReputation);
        fill.Get("CurrentReputation").SetInt(row, person.CurrentReputation);
        fill.Get("WorldReputation").SetInt(row, person.WorldReputation);
        fill.Get("HeightCm").SetInt(row, person.HeightCm);
        fill.SetTraits(row, person.TraitMaskBytes);

        fill.Get("WageGbpPerWeek").Set(row, person.WageGbpPerWeek);
        fill.Get("MinimumFeeReleaseClauseGbp").Set(row, person.MinimumFeeReleaseClauseGbp);
        if (person.Contract is { } contract)
        {
            fill.Get("ContractJoinedDate").Set(row, Iso(contract.JoinedDate));
            fill.Get("ContractStartDate").Set(row, Iso(contract.StartDate));
            fill.Get("ContractExpiryDate").Set(row, Iso(contract.ExpiryDate));
            fill.Get("ContractExpiryYear").Set(row, contract.ExpiryDate?.Year);
            fill.Get("ContractSource").SetText(row, ContractSource.Import);
        }

        fill.Get("IsInLoadedLeague").SetInt(row, 0);
        fill.Get("SaveBioLocated").SetInt(row, 0);
        fill.Get("IsNewgen").SetInt(row, 0);
        fill.FillRequired(row);
    }

    private static string? Iso(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The club table, each club's state as the shipped database gives it, and its rivalries.</summary>
    private static CareerTable ClubTables(ClubTable clubs, out CareerTable state, out CareerTable rivalries)
    {
        var all = clubs.All.OrderBy(club => club.Id).ToList();
        var table = CareerSchema.NewTable("clubs", all.Count);
        state = CareerSchema.NewTable("club_state", all.Count);
        rivalries = CareerSchema.NewTable("club_rivalry");

        var id = table.Column("Id")!;
        var name = table.Column("Name")!;
        var shortName = table.Column("ShortName")!;
        var nation = table.Column("NationId")!;
        var city = table.Column("CityId")!;
        var latitude = table.Column("Latitude")!;
        var longitude = table.Column("Longitude")!;

        var clubId = state.Column("ClubId")!;
        var division = state.Column("DivisionId")!;
        var season = state.Column("DivisionSeason")!;
        var divisionSource = state.Column("DivisionSource")!;
        var reputation = state.Column("Reputation")!;
        var balance = state.Column("BalanceGbp")!;
        var stateSource = state.Column("StateSource")!;

        var rivalClub = rivalries.Column("ClubId")!;
        var rival = rivalries.Column("RivalClubId")!;
        var level = rivalries.Column("Level")!;
        var rivalClass = rivalries.Column("Class")!;
        var fierce = rivalries.Column("Fierce")!;

        for (var row = 0; row < all.Count; row++)
        {
            var club = all[row];
            id.SetInt(row, club.Id);
            name.SetText(row, club.Name);
            shortName.SetText(row, club.ShortName);
            // A nation of 0 is no nation.
            nation.Set(row, club.NationId == 0 ? null : club.NationId);
            city.Set(row, club.City?.Id);
            latitude.Set(row, club.City is { } home ? home.Latitude : null);
            longitude.Set(row, club.City is { } place ? place.Longitude : null);

            clubId.SetInt(row, club.Id);
            division.Set(row, club.Division?.CompetitionId);
            season.Set(row, club.Division?.Season);
            divisionSource.Set(row, club.Division is null ? null : "pl_hist_dt.dat");
            reputation.Set(row, club.Reputation);
            balance.Set(row, club.BalanceGbp);
            stateSource.SetText(row, "shipped");

            // A club names a rival once; a repeat of the same rival is the same rivalry.
            foreach (var entry in (club.Rivals ?? []).DistinctBy(r => r.RivalClubId))
            {
                var at = rivalries.AddRow();
                rivalClub.SetInt(at, club.Id);
                rival.SetInt(at, entry.RivalClubId);
                level.SetInt(at, entry.Level);
                rivalClass.SetInt(at, entry.Class);
                fierce.SetInt(at, entry.Fierce ? 1 : 0);
            }
        }
        return table;
    }

    /// <summary>The competitions, in record order.</summary>
    private static CareerTable CompetitionTables(IReadOnlyList<Competition> competitions)
    {
        var table = CareerSchema.NewTable("competitions");
        foreach (var c in competitions)
            table.Append(("Id", c.Id), ("Ordinal", c.Ordinal), ("Name", c.Name), ("ShortName", c.ShortName), ("Code", c.Code),
                ("Reputation", c.Reputation), ("Tier", c.Tier), ("NationId", c.NationId));
        return table;
    }

    /// <summary>
    /// The nations, with their ranking points and the rank those give where the server database
    /// is at hand, and each nation's transfer value ladder.
    /// </summary>
    private static CareerTable NationTables(NationTable nations, MappedFile? server, out CareerTable ladders)
    {
        var known = nations.All.Select(n => n.Id).ToHashSet();
        var points = server is null
            ? new Dictionary<int, double>()
            : NationRankingPoints.Read(server, known.Contains);
        // Our rank, by the points FM ships: the most points rank 1.
        var rank = points.OrderByDescending(p => p.Value).ThenBy(p => p.Key)
            .Select((p, i) => (p.Key, Rank: i + 1))
            .ToDictionary(p => p.Key, p => p.Rank);

        var all = nations.All.OrderBy(n => n.Id).ToList();
        var table = CareerSchema.NewTable("nations", all.Count);
        var id = table.Column("Id")!;
        var name = table.Column("Name")!;
        var rankingPoints = table.Column("RankingPoints")!;
        var worldRank = table.Column("WorldRank")!;
        for (var row = 0; row < all.Count; row++)
        {
            id.SetInt(row, all[row].Id);
            name.SetText(row, all[row].Name);
            rankingPoints.Set(row, points.TryGetValue(all[row].Id, out var p) ? p : null);
            worldRank.Set(row, rank.TryGetValue(all[row].Id, out var r) ? r : null);
        }

        ladders = CareerSchema.NewTable("nation_transfer_value_band");
        if (server is not null)
        {
            var nation = ladders.Column("NationId")!;
            var band = ladders.Column("BandIndex")!;
            var amount = ladders.Column("AmountGbp")!;
            foreach (var ladder in NationTransferValueBands.Read(server, known.Contains).Values.OrderBy(l => l.NationId))
            {
                for (var index = 0; index < ladder.AmountsGbp.Count; index++)
                {
                    var row = ladders.AddRow();
                    nation.SetInt(row, ladder.NationId);
                    band.SetInt(row, ladder.BandAt(index));
                    amount.SetInt(row, ladder.AmountsGbp[index]);
                }
            }
        }
        return table;
    }

    private void Report(string stage, long done = 0)
        => _progress?.Invoke(new ImportProgress(stage, done, 0, _clock.Elapsed));
}
