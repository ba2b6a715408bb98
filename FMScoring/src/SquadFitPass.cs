using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using DuckDB.NET.Data;
using FMPlayerDb;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;

namespace FMScoring;

/// <summary>
/// The Squad Fit pass: forms the managed club's first-team groups - the save's own where it holds them, otherwise
/// by the model over the save's squad rows and relationship grids - and scores every player in the database
/// against them. Every scored player gets a verdict, group, score, role and the groups' basis ("Save" or
/// "Estimate"), and the run's summary is written to the database's meta.
/// </summary>
public sealed class SquadFitPass
{
    /// <summary>
    /// Bounds how many player rows are held in memory per page.
    /// </summary>
    const int PageSize = 20000;

    public bool PartOfRun { get; init; }

    internal WriteTurn Turn { get; init; }

    /// <summary>What this run wrote - cleared first, so a club change leaves no stale group, member, or hierarchy on
    /// a player the new selection does not decide.</summary>
    static readonly string[] Cleared = IxreVia.Contracts.SquadFitColumns.All.Select(c => c.Name).ToArray();

    /// <summary>The names of the first three groups; a verdict in any other group gets none.</summary>
    static readonly string[] GroupNames = ["Core", "A", "B"];

    /// <summary>A person's language knowledge: their first language as the save holds it, each nation's most
    /// common language, who is familiar with the home nation, the knowledge marks per person and language where
    /// the save carries them (save_person_language_level) - else null - and the home nation's language.</summary>
    sealed record Languages(
        Dictionary<uint, int> First,
        Dictionary<int, int> NationLanguage,
        HashSet<uint> KnowsHome,
        Dictionary<uint, Dictionary<int, int>>? Levels = null,
        int? Home = null);

    /// <summary>
    /// Shared by every person with no marks, so it must never be written to.
    /// </summary>
    static readonly Dictionary<int, int> NoOtherLanguages = [];

    sealed record Relationships(
        Dictionary<(uint, uint), int> Likes,
        Dictionary<(uint, uint), int> Dislikes,
        Dictionary<uint, List<int>> Nations);

    /// <summary>The prepared inputs - the model, the club's groups and who fills them.</summary>
    sealed record Setup(
        SquadFit Model,
        IReadOnlyList<IReadOnlyList<SquadFitPerson>> Groups,
        List<SquadFitPerson> Members,
        // The groups' basis, stated where they are made: Save, or Estimate for a save that holds none - stored so the screen never has to rebuild them to say which it is.
        string Basis,
        // The decoded grids and languages the context is built from, kept so the detail view can read a target the same way.
        Relationships Relationships,
        Languages Languages,
        DateOnly GameDate);

    /// <summary>
    /// The token also reaches Task.Run, so a cancellation before the work starts cancels the task.
    /// </summary>
    public Task<SquadFitResult> RunAsync(string databasePath, CancellationToken cancellationToken = default)
        => Task.Run(() => Run(databasePath, cancellationToken), cancellationToken);

    SquadFitResult Run(string databasePath, CancellationToken cancellationToken)
    {
        // Checked first so a missing path fails with the path rather than an open error.
        if (!File.Exists(databasePath))
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);

        var stopwatch = Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);
        DuckSchema.EnsureSquadFitColumns(connection);
        // Dropped before the clear so the rebuild after Finish works from the new values.
        if (!PartOfRun) DuckSchema.DropFilterTables(connection);   // the character table is rebuilt under the new SquadFitFormed / SquadFitGroup
        PassWrites.Clear(connection, PartOfRun, Cleared);           // cleared first, so nothing stale survives

        var meta = DuckBuild.ReadMeta(connection);
        var club = ManagedClubResolver.FromMeta(meta);
        // The game date is parsed invariantly; an unparseable one counts as absent and skips the
        // run.
        var gameDate = meta.TryGetValue("SaveGameDate", out var iso)
                       && DateOnly.TryParse(iso, CultureInfo.InvariantCulture, out var parsedDate)
            ? parsedDate
            : (DateOnly?)null;

        string? skippedBecause = null;
        if (club is null) skippedBecause = "no managed club in this database - Squad Fit needs an 'us'";
        else if (gameDate is null) skippedBecause = "no game date in this database";
        else if (!DuckBuild.TableExists(connection, "save_squads")) skippedBecause = "no squads were read from the save";

        var members = skippedBecause is null ? ReadFirstTeam(connection, club!.ClubId) : [];
        // Six is the least first team this pass forms groups from. Explain checks the same floor
        // against the members that have a player row.
        if (skippedBecause is null && members.Count < 6)
            skippedBecause = $"the managed club's first team has {members.Count} players - too few to form groups";

        // A skipped run still goes through Finish, so the clearing is committed and the meta
        // records the reason and a zero score count.
        if (skippedBecause is not null)
            return Finish(connection, writer: null, databasePath, scored: 0, squad: members.Count, sizes: null, club, skippedBecause, stopwatch, cancellationToken);

        var shape = Prepare(connection, club!, gameDate!.Value, cancellationToken);
        var (model, groups, first, basis, relationships, languages, gameDateValue) = shape;
        var club1Ids = first.Select(m => m.Uid).ToHashSet();
        // Empty groups are left out, e.g. sizes 8, 7, 0, 5 give "8/7/5".
        var sizes = string.Join('/', groups.Where(g => g.Count > 0).Select(g => g.Count));
        long scored = 0;
        // Keyset paging starts below every id, so the first page begins at the smallest UniqueId.
        long after = long.MinValue;
        DuckRowWriter? writer = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = ReadPage(connection, gameDateValue, relationships.Nations, languages, after);
            if (page.Count is 0) break;
            // Pages come in UniqueId order, so the last id is the lower bound for the next page.
            after = page[^1].Uid;

            // The writer is opened only once a page holds rows. An empty players table passes a
            // null writer to Finish.
            writer ??= PassWrites.Staged(DuckRowWriter.Update(connection, "players", "UniqueId",
                ["SquadFit", "SquadFitGroup", "SquadFitScore", "SquadFitRank", "SquadFitRole", "SquadFitBasis", "SquadFitClub"]),
                PartOfRun);
            var row = writer;
            foreach (var (uid, person) in page)
            {
                // A row that does not make a person gets no write. Its cleared columns stay empty
                // and it is not counted in scored.
                if (person is null) continue;
                var atClub = club1Ids.Contains(uid);
                // First cannot miss here: club1Ids is built from the same list.
                var verdict = atClub ? model.ForMember(groups, first.First(m => m.Uid == uid)) : model.ForTarget(groups, person);
                var code = (int)verdict.Label;
                row.SetKey(uid);
                row.Set(0, SquadFitColumns.Wording(code));
                // Only groups 0-2 have names. Group 3 and beyond are written as null.
                row.Set(1, verdict.Group < 3 ? GroupNames[verdict.Group] : null);
                row.Set(2, verdict.Value);
                row.Set(3, code);
                row.Set(4, atClub ? "Member" : "Target");
                row.Set(5, basis);
                row.Set(6, club.ClubName);
                row.Execute();
                scored++;
            }
        }

        // The squad size recorded is the members that made it into the fit, not the raw first-team
        // count.
        return Finish(connection, writer, databasePath, scored, first.Count, sizes, club, skipped: null, stopwatch, cancellationToken, basis);
    }

    SquadFitResult Finish(DuckDBConnection connection, DuckRowWriter? writer, string databasePath, long scored, int squad,
                          string? sizes, ManagedClub? club, string? skipped, Stopwatch stopwatch, CancellationToken cancellationToken, string? basis = null)
    {
        // The writes are finished before the filter tables are rebuilt, which read the new values.
        PassWrites.Finish(connection, writer, PartOfRun, Cleared, Turn, cancellationToken);
        if (!PartOfRun) DuckSchema.RebuildFilterTables(connection);   // SquadFitFormed / SquadFitGroup are now true

        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["SquadFitScoredUtc"] = DateTime.UtcNow.ToString("O"),
            ["SquadFitClubId"] = club?.ClubId.ToString(CultureInfo.InvariantCulture) ?? "",
            ["SquadFitClub"] = club?.ClubName ?? "",
            ["SquadFitScored"] = scored.ToString(CultureInfo.InvariantCulture),
            ["SquadFitSquad"] = squad.ToString(CultureInfo.InvariantCulture),
            ["SquadFitGroups"] = sizes ?? "",
            ["SquadFitSkipped"] = skipped ?? "",
            ["SquadFitBasis"] = basis ?? "",
            ["SquadFitModel"] = "FM's dynamics Squad Fit recomputed from the decoded rules: the managed club's own groups and hierarchy as the save holds them (Basis 'Save'; formed from the save with an estimated hierarchy when it holds none, 'Estimate'), every player scored against them. plans/SQUAD_FIT.md 6",
        });

        return new SquadFitResult(databasePath, scored, squad, sizes, club?.ClubName, skipped, stopwatch.Elapsed);
    }

    /// <summary>The model over the club and its first team: the hierarchy estimated, with the save's stored
    /// influence where it has one, and the groups the save's own or formed by the model. Used by the run and by
    /// the explanation view.</summary>
    static Setup Prepare(DuckDBConnection connection, ManagedClub club, DateOnly gameDate, CancellationToken cancellationToken)
    {
        var members = ReadFirstTeam(connection, club.ClubId);
        var relationships = ReadRelationships(connection);
        var regions = ReadRegions(connection);
        var home = HomeNation(connection, club.ClubId);
        var languages = ReadLanguages(connection, home);
        var context = new SquadFitContext(home, nation => regions.GetValueOrDefault(nation, -1),
            (from, to) => relationships.Likes.GetValueOrDefault((from, to)),
            (from, to) => relationships.Dislikes.GetValueOrDefault((from, to)),
            languages.Home);
        var model = new SquadFit(context);
        var squadRows = ReadPlayers(connection, gameDate, relationships.Nations, languages, members, cancellationToken);
        // Members without a players row drop out here, keeping save order. From this point the fit
        // counts only these, which can be fewer than the raw first-team list.
        var inputs = members.Where(squadRows.ContainsKey).Select(uid => squadRows[uid]).ToList();
        // The save's own hierarchy figures, where it decoded them (save_squad_dynamics): a stored influence
        // replaces the estimate; an absent one keeps it.
        var storedDynamics = ReadStoredDynamics(connection);
        var influence = SquadFitHierarchy.Influence(inputs, context).ToArray();
        for (var i = 0; i < inputs.Count; i++)
        {
            // The influence array lines up with inputs by index. Only a non-null stored influence
            // replaces the estimate.
            if (storedDynamics.TryGetValue(inputs[i].Person.Uid, out var entry) && entry.Influence is { } recomputed)
                influence[i] = recomputed;
        }
        // Tiers are taken after the stored figures are swapped in, so a stored influence also
        // moves the person's tier.
        var tiers = SquadFitHierarchy.Tiers(influence);
        var ready = inputs.Select((h, i) => h.Person with { Tier = tiers[i], Influence = influence[i] }).ToList();
        // The save's own groups and positions where it holds them, else formed here by the model.
        var stored = StoredGroups(storedDynamics, ready);
        var groups = stored ?? model.Groups(ready);
        return new Setup(
            model,
            groups,
            ready,
            // The groups' basis: the save's own structure ("Save"), or formed by the model ("Estimate").
            stored is null ? "Estimate" : "Save",
            relationships,
            languages,
            gameDate);
    }

    /// <summary>Explain one person's Squad Fit: the model's terms per factor against the club's groups (model
    /// names only). The target is matched into the club's fit; a club member is matched as themselves. Null when
    /// there is nothing to explain - no managed club, no game date, no squad to fit to, or no such person.</summary>
    public static SquadFitBreakdown? Explain(string databasePath, uint uniqueId, CancellationToken cancellationToken = default)
    {
        using var connection = DuckCareer.Open(databasePath);
        var meta = DuckBuild.ReadMeta(connection);
        var club = ManagedClubResolver.FromMeta(meta);
        if (club is null || !meta.TryGetValue("SaveGameDate", out var iso)
                         || !DateOnly.TryParse(iso, CultureInfo.InvariantCulture, out var gameDate)
            || !DuckBuild.TableExists(connection, "save_squads")) return null;
        var shape = Prepare(connection, club, gameDate, cancellationToken);
        if (shape.Members.Count < 6) return null;
        // The viewed person: a member as they stand in the fit, else read from the save as a target.
        var (model, groups, first, _, relationships, languages, date) = shape;
        var member = first.FirstOrDefault(m => m.Uid == uniqueId);
        var viewedPerson = member ?? ReadOne(connection, date, relationships.Nations, languages, uniqueId);
        if (viewedPerson is null) return null;
        // A member is explained as themselves, anyone else as a target against the same groups.
        var explanationDetails = member is not null
            ? model.ExplainMember(groups, member)
            : model.ExplainTarget(groups, viewedPerson);
        // The viewed person comes last and DistinctBy keeps the first occurrence, so a member
        // appears as they stand in the fit.
        var people = first.Append(viewedPerson).DistinctBy(p => p.Uid).ToDictionary(p => p.Uid);
        return new SquadFitBreakdown(explanationDetails, viewedPerson, people, ReadNames(connection, people.Keys), club.ClubName, shape.Basis, languages.Home);
    }

    /// <summary>One person from the save by id - the detail view's target or member, scored against the club's groups.</summary>
    static SquadFitPerson? ReadOne(DuckDBConnection connection, DateOnly gameDate,
                                   Dictionary<uint, List<int>> nations, Languages languages, uint uid)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UniqueId, Adaptability, Ambition, Loyalty, Pressure, Professionalism, Sportsmanship, Temperament, Controversy, Determination, Leadership, DateOfBirth, NationId, ContractJoinedDate, InternationalCaps, SquadStatus, CurrentAbility, CurrentReputation FROM players WHERE UniqueId = $uid;";
        command.Parameters.Add(new DuckDBParameter("uid", (long)uid));
        using var reader = command.ExecuteReader();
        // Read as a target, since the detail view calls this only for someone not in the fit.
        return reader.Read() ? Person(reader, gameDate, nations, languages, false) : null;
    }

    static Dictionary<uint, string> ReadNames(DuckDBConnection connection, IEnumerable<uint> uids)
    {
        var names = new Dictionary<uint, string>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UniqueId, Name FROM players WHERE UniqueId IN (" + string.Join(", ", uids) + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(1)) names[(uint)reader.GetInt64(0)] = reader.GetString(1);
        return names;
    }

    /// <summary>Per member the save's social group, group position and influence (save_squad_dynamics); a NULL
    /// reads as absent and keeps that person's estimate.</summary>
    readonly record struct StoredDynamics(int? Group, int? Position, int? Influence);

    static Dictionary<uint, StoredDynamics> ReadStoredDynamics(DuckDBConnection connection)
    {
        var dynamics = new Dictionary<uint, StoredDynamics>();
        if (!DuckBuild.TableExists(connection, "save_squad_dynamics")) return dynamics;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UniqueId, SocialGroup, GroupPosition, Influence FROM save_squad_dynamics;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            dynamics[(uint)reader.GetInt64(0)] = new(Int(reader, 1), Int(reader, 2), Int(reader, 3));
        return dynamics;
    }

    /// <summary>The save's own groups, or null where it holds too few (fewer than half the members carry a
    /// stored group - then the groups are estimated): four series by stored group, an unknown group in the last,
    /// each ordered by stored position, an unknown position last.</summary>
    static IReadOnlyList<IReadOnlyList<SquadFitPerson>>? StoredGroups(
        Dictionary<uint, StoredDynamics> stored,
        List<SquadFitPerson> members)
    {
        // The save's groups are used only when at least half the members carry a stored group.
        // With 9 members, 4 stored gives 8 < 9 and the groups are estimated; 5 stored gives 10 >=
        // 9 and the save's groups are read.
        if (members.Count(m => stored.TryGetValue(m.Uid, out var s) && s.Group is not null) * 2 < members.Count)
            return null;   // no structure worth reading - estimate
        var bySeries = Enumerable.Range(0, 4).Select(_ => new List<(int Position, SquadFitPerson Person)>()).ToList();
        foreach (var member in members)
        {
            var entry = stored.GetValueOrDefault(member.Uid);
            // A null group, or one outside 0..3, goes into the last series, so every member lands
            // in exactly one of the four.
            var series = entry.Group is >= 0 and <= 3 ? entry.Group.Value : 3;
            // A missing position sorts as int.MaxValue, so it comes last. OrderBy is stable, so
            // equal positions keep the members' save order.
            bySeries[series].Add((entry.Position ?? int.MaxValue, member));
        }
        List<IReadOnlyList<SquadFitPerson>> groups = [];
        groups.AddRange(bySeries.Select(g => (IReadOnlyList<SquadFitPerson>)g.OrderBy(x => x.Position).Select(x => x.Person).ToList()));
        return groups;
    }

    /// <summary>The managed club's first-team members in save order.</summary>
    static List<uint> ReadFirstTeam(DuckDBConnection connection, uint clubId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT p.UniqueId FROM save_squad_players p JOIN save_squads s ON s.Id = p.SquadId
            WHERE s.ManagedClubId = $club AND s.BucketKey = 'FirstTeam' ORDER BY p.rowid;
            """;
        command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
        var ids = new List<uint>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) ids.Add((uint)reader.GetInt64(0));
        return ids;
    }

    /// <summary>The decoded relationship grids (save_person_relationship): the people each person likes (type 1)
    /// or dislikes (type 2) with the level, and the nations they are tied to. A pair the grid repeats keeps its
    /// higher level.</summary>
    static Relationships ReadRelationships(DuckDBConnection connection)
    {
        var likes = new Dictionary<(uint, uint), int>();
        var dislikes = new Dictionary<(uint, uint), int>();
        var nations = new Dictionary<uint, List<int>>();
        if (!DuckBuild.TableExists(connection, "save_person_relationship")) return new(likes, dislikes, nations);
        using var command = connection.CreateCommand();
        // Kind 3 holds the person relationships, kind 8 type 9 the nations - in the grid's own order.
        command.CommandText = """
            SELECT UniqueId, Kind, Type, TargetUid, TargetNationId, Level FROM save_person_relationship
            WHERE (Kind = 3 AND Type IN (1, 2) AND TargetUid IS NOT NULL)
               OR (Kind = 8 AND Type = 9 AND TargetNationId IS NOT NULL)
            ORDER BY UniqueId, Position;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var from = (uint)reader.GetInt64(0);
            // The query returns only kind 3 or kind 8, so the else branch holds the type 9 nation
            // rows.
            if (reader.GetInt32(1) == 3)
            {
                var pair = (from, (uint)reader.GetInt64(3));
                var grid = reader.GetInt32(2) == 1 ? likes : dislikes;
                // A repeated pair keeps the higher level, e.g. 3 then 5 gives 5. A pair that is
                // never listed reads 0 through the context's lookups.
                grid[pair] = Math.Max(grid.GetValueOrDefault(pair), reader.GetInt32(5));
            }
            else
            {
                if (!nations.TryGetValue(from, out var nationList)) nations[from] = nationList = [];
                nationList.Add(reader.GetInt32(4));
            }
        }
        return new(likes, dislikes, nations);
    }

    static Languages ReadLanguages(DuckDBConnection connection, int homeNation)
    {
        var first = new Dictionary<uint, int>();
        var nationLanguage = new Dictionary<int, int>();
        if (DuckBuild.TableExists(connection, "save_person_language"))
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT UniqueId, LanguageId FROM save_person_language;";
                using var reader = command.ExecuteReader();
                while (reader.Read()) first[(uint)reader.GetInt64(0)] = reader.GetInt32(1);
            }
            using (var command = connection.CreateCommand())
            {
                // Ordered by count, highest first, with the lower language id next, so TryAdd
                // keeps each nation's top language and drops the rest.
                command.CommandText = "SELECT p.NationId, l.LanguageId, count(*) AS n FROM save_person_language l JOIN players p ON p.UniqueId = l.UniqueId WHERE p.NationId > 0 GROUP BY p.NationId, l.LanguageId ORDER BY p.NationId, n DESC, l.LanguageId;";
                using var reader = command.ExecuteReader();
                // The first row per nation is its most common language, a tie going to the lower id.
                while (reader.Read()) nationLanguage.TryAdd(reader.GetInt32(0), reader.GetInt32(1));
            }
        }
        // The knowledge detail: every person's mark per language held, where the save carries it.
        Dictionary<uint, Dictionary<int, int>>? levels = null;
        if (DuckBuild.TableExists(connection, "save_person_language_level"))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT UniqueId, LanguageId, Level FROM save_person_language_level;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The dictionary is made only when a row exists. A table that is present but empty
                // leaves Levels null, and the familiarity fallback applies.
                levels ??= [];
                var uid = (uint)reader.GetInt64(0);
                if (!levels.TryGetValue(uid, out var marks)) levels[uid] = marks = [];
                marks[reader.GetInt32(1)] = reader.GetInt32(2);
            }
        }
        var knowsHome = new HashSet<uint>();
        // The record holds this same set, which is filled below, so the additions are visible
        // through it. Home is null when no language was counted for the home nation.
        Languages languages = new(first, nationLanguage, knowsHome, levels, nationLanguage.TryGetValue(homeNation, out var home) ? home : null);
        if (DuckBuild.TableExists(connection, "save_person_nation_familiarity"))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT UniqueId FROM save_person_nation_familiarity WHERE NationId = $home AND Level > 0;";
            command.Parameters.Add(new DuckDBParameter("home", homeNation));
            using var reader = command.ExecuteReader();
            while (reader.Read()) knowsHome.Add((uint)reader.GetInt64(0));
        }
        return languages;
    }

    static Dictionary<int, int> ReadRegions(DuckDBConnection connection)
    {
        var regions = new Dictionary<int, int>();
        if (!DuckBuild.TableExists(connection, "nations")) return regions;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, RegionId FROM nations WHERE RegionId IS NOT NULL;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) regions[reader.GetInt32(0)] = reader.GetInt32(1);
        return regions;
    }

    static int HomeNation(DuckDBConnection connection, uint clubId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT NationId FROM clubs WHERE Id = $club;";
        command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
        var value = command.ExecuteScalar();
        // No clubs row or a null nation gives 0, which matches no nation language and no
        // familiarity rows.
        return value is null or DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>The player columns the model reads, in reader order.</summary>
    const string PlayerColumns = "UniqueId, Adaptability, Ambition, Loyalty, Pressure, Professionalism, Sportsmanship, Temperament, Controversy, Determination, Leadership, DateOfBirth, NationId, ContractJoinedDate, InternationalCaps, SquadStatus, CurrentAbility, CurrentReputation";

    /// <summary>These members' hierarchy inputs - the person, squad status, ability and reputation - absent where
    /// a row does not make a person.</summary>
    static Dictionary<uint, HierarchyInputs> ReadPlayers(DuckDBConnection connection, DateOnly gameDate,
        Dictionary<uint, List<int>> nations, Languages languages, List<uint> uids, CancellationToken cancellationToken)
    {
        var rows = new Dictionary<uint, HierarchyInputs>();
        if (uids.Count == 0) return rows;
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {PlayerColumns} FROM players WHERE UniqueId IN ({string.Join(", ", uids)});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var person = Person(reader, gameDate, nations, languages, true);
            if (person is not null)
                // Squad status as read; a missing ability or reputation counts as 0.
                rows[person.Uid] = new(person, Int(reader, 15), Int(reader, 16) ?? 0, Int(reader, 17) ?? 0);
        }
        return rows;
    }

    /// <summary>One page of players after the given id, in id order, each as the model's input - null where the
    /// row does not make a person (the run skips it).</summary>
    static List<(uint Uid, SquadFitPerson?)> ReadPage(DuckDBConnection connection, DateOnly gameDate,
                                                      Dictionary<uint, List<int>> nations, Languages languages, long after)
    {
        var page = new List<(uint Uid, SquadFitPerson?)>(PageSize);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {PlayerColumns} FROM players WHERE UniqueId > $after ORDER BY UniqueId LIMIT $limit;";
        command.Parameters.Add(new DuckDBParameter("after", after));
        command.Parameters.Add(new DuckDBParameter("limit", PageSize));
        using var reader = command.ExecuteReader();
        while (reader.Read())
            page.Add(((uint)reader.GetInt64(0), Person(reader, gameDate, nations, languages, false)));
        return page;
    }

    /// <summary>A players-shaped reader row as the model's input - null where an attribute is out of range or a
    /// core figure is missing. The club and the joined date count only for a member (atClub).</summary>
    static SquadFitPerson? Person(DbDataReader reader, DateOnly gameDate,
                                  Dictionary<uint, List<int>> nations, Languages languages, bool atClub)
    {
        var attributes = new int[8];
        for (var i = 0; i < 8; i++)
        {
            var attribute = Int(reader, 1 + i);
            // Each of the eight attributes must be 1-20. A null or out-of-range value rejects the
            // whole row.
            if (attribute is not (>= 1 and <= 20)) return null;
            attributes[i] = attribute.Value;
        }
        // Temperament, controversy and birth date are required but not range-checked.
        if (Int(reader, 9) is not { } temperament || Int(reader, 10) is not { } controversy || Date(reader, 11) is not { } birth) return null;
        var uid = (uint)reader.GetInt64(0);
        // Whole years, one fewer while this year's birthday is still ahead. Born 2000-08-15 with a
        // game date of 2024-06-01 gives 2024 - 2000 = 24, minus 1 = 23.
        var age = gameDate.Year - birth.Year - (gameDate < birth.AddYears(gameDate.Year - birth.Year) ? 1 : 0);
        // Nationality: the player's own nation first, then the nations the relationship grid lists.
        List<int> personNations = [];
        // A nation id of 0 or less is not taken as a nationality, so personNations[0] may come
        // from the grid instead.
        if (Int(reader, 12) is { } nation && nation > 0) personNations.Add(nation);
        if (nations.TryGetValue(uid, out var listed)) personNations.AddRange(listed);
        // Only a member's contract date counts toward time at the club.
        var contractSince = atClub ? Date(reader, 13) : null;
        // The day count is divided by 360.0, so 720 days since the joined date reads 2.0. A joined
        // date after the game date is clamped to 0, and so is a target, whose joined date is never
        // read.
        var daysAtClub = contractSince is { } joined ? Math.Max(0, gameDate.DayNumber - joined.DayNumber) / 360.0 : 0.0;
        // The first language: the save's own, else the most common one of the person's first nation.
        var language = languages.First.TryGetValue(uid, out var known) ? known
            : personNations.Count > 0 && languages.NationLanguage.TryGetValue(personNations[0], out var inherited) ? inherited
            : (int?)null;
        // The home language's mark: the save's detail where it carries marks (none held reads 0), else a held
        // level of 10 for whoever is familiar with the home nation.
        var detail = languages.Levels is { } levels ? levels.GetValueOrDefault(uid) ?? NoOtherLanguages : null;
        // Without per-language marks, familiarity with the home nation counts as 10 and anything
        // else as 0. With marks, a person holding none of the home language, or a save with no
        // home language, reads 0.
        var sharedLanguage = detail is null
            ? (languages.KnowsHome.Contains(uid) ? 10 : 0)
            : languages.Home is { } home ? detail.GetValueOrDefault(home) : 0;
        return new SquadFitPerson(
            uid,
            age,
            attributes,
            temperament,
            controversy,
            personNations,
            daysAtClub,
            atClub ? 3 : null,
            0,
            Int(reader, 14) ?? 0,
            language,
            sharedLanguage,
            detail);
    }

    /// <summary>
    /// Any numeric column type is narrowed to int. A database NULL reads null.
    /// </summary>
    static int? Int(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Only DateOnly, DateTime or a parseable string count as a date. Anything else reads null,
    /// which rejects a birth date.
    /// </summary>
    static DateOnly? Date(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal)
        ? null
        : reader.GetValue(ordinal) switch
        {
            DateOnly d => d,
            DateTime t => DateOnly.FromDateTime(t),
            string s when DateOnly.TryParse(s, CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
}
