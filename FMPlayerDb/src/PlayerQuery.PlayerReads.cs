/*
 * Reads player data from a DuckDB career database over the partial class's open connection,
 * checking optional columns and tables against the column sets held in _playerColumns and
 * _filterColumns. The paged Query runs three statements in turn: a count over the filter, a sorted
 * page of ids bound with $skip and $take, then a fetch of full rows for those ids, which are put
 * back into page order. Query, QueryIds and Count each build a fresh parameter list and
 * FilterScope and pass the scope through BuildWhere before handing it to BuildFrom, so the filter
 * is built before any FROM clause. Chart points reuse Query by adding axis not-null conditions to
 * the filter for the call only. The remaining reads are single statements, several of which catch
 * DuckDBException and return an empty or cautious result when a table is absent.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>
/// Read queries over one career database.
/// </summary>
public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>
    /// True when the career holds a player its save's league database does not.
    /// <para>
    /// The signal is <c>IsInLoadedLeague</c> being <b>false</b> for at least one player.
    /// </para>
    /// </summary>
    public bool HasUnloadedPlayers()
    {
        // Any DuckDBException, such as a missing relation or column, takes the catch path and
        // answers true.
        try
        {
            using var command = _connection.CreateCommand();
            // EXISTS yields a boolean, which Convert.ToInt64 turns into 1 or 0, so "> 0" means at
            // least one row has the flag at zero.
            command.CommandText = $"SELECT EXISTS(SELECT 1 FROM {LoadedLeagueSource} " +
                                  "WHERE IsInLoadedLeague = 0)";
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
        catch (DuckDBException)
        {
            // A query that fails cannot prove the database holds no unloaded player.
            return true;
        }
    }

    /// <summary>The relation the loaded-league flag is read from.</summary>
    private string LoadedLeagueSource => _filterColumns.Contains("IsInLoadedLeague")
        ? "player_filter"
        : "players";

    /// <summary>
    /// The players table's column names, as DuckCareer.Columns reports them.
    /// </summary>
    private static HashSet<string> ReadPlayerColumns(DuckDBConnection connection) =>
        DuckCareer.Columns(connection, "players");

    /// <summary>
    /// Attribute names that have a "Max" column in player_projection, with the prefix removed and
    /// kept only when KnownColumns lists them. For example, "MaxPace" adds "Pace" when KnownColumns
    /// holds it, while "Pace" or "maxPace" is skipped because the prefix test is ordinal and
    /// case-sensitive, even though the result set ignores case.
    /// </summary>
    private static HashSet<string> ReadProjectedColumns(DuckDBConnection connection)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in DuckCareer.Columns(connection, "player_projection"))
        {
            if (!column.StartsWith("Max", StringComparison.Ordinal))
            {
                continue;
            }

            // The range slice drops the three-character prefix, so "MaxPace" becomes "Pace".
            var attribute = column["Max".Length..];
            if (KnownColumns.Contains(attribute))
            {
                names.Add(attribute);
            }
        }

        return names;
    }

    /// <summary>
    /// With stripMaxPrefix false every column of the table is kept as named. With it true, only
    /// "Max" columns are kept, with the prefix removed and no KnownColumns check: "MaxFinishing"
    /// gives "Finishing" and a plain "Finishing" is dropped. The set ignores case, so names that
    /// differ only in case collapse to one entry.
    /// </summary>
    private static HashSet<string> ReadFilterColumns(DuckDBConnection connection, string table, bool stripMaxPrefix)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in DuckCareer.Columns(connection, table))
        {
            if (!stripMaxPrefix)
            {
                names.Add(column);
            }
            else if (column.StartsWith("Max", StringComparison.Ordinal))
            {
                names.Add(column["Max".Length..]);
            }
        }

        return names;
    }

    /// <summary>
    /// The open connection, for the project's own read commands.
    /// </summary>
    internal DbConnection Connection => _connection;

    /// <summary>
    /// The decision is delegated to CareerReadSchema, using the players column set.
    /// </summary>
    public bool HasComputedColumns() => CareerReadSchema.HasComputedColumns(_playerColumns);

    /// <summary>
    /// Every meta row becomes an entry. Keys compare ordinally, so "SaveName" and "savename" are
    /// separate entries, and a repeated key keeps the last row read.
    /// </summary>
    public IReadOnlyDictionary<string, string> ReadMeta()
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT Key, Value FROM meta;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL value is stored as an empty string, so callers never see null values in
                // the map.
                meta[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            }
        }

        // The save identity, when known, overrides the stored meta.
        if (Save is { } save)
        {
            meta["SaveName"] = save.SaveName;
            // The "O" format writes a DateOnly as ISO yyyy-MM-dd. A save with no date writes an
            // empty string, which replaces any stored date.
            meta["SaveGameDate"] = save.SaveGameDate?.ToString("O") ?? "";
            // IncrementId is formatted with the current culture.
            meta["ServerIncrementId"] = save.IncrementId.ToString();
        }

        return meta;
    }

    /// <summary>
    /// A season label for the career save's date, or null when no date is known.
    /// </summary>
    public string? CurrentSeason
    {
        get
        {
            // Without a save identity date, the date stored in the meta is parsed instead.
            var date = Save?.SaveGameDate;
            // The stored meta date is parsed only when there is no save at all. If a save exists
            // with a null date, ReadMeta has already put an empty string under SaveGameDate, so
            // the parse fails and the result is null.
            if (date is null && ReadMeta().TryGetValue("SaveGameDate", out var stored)
                && DateOnly.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                date = parsed;
            }

            // The label text comes from FmSeason.Label.
            return date is { } value ? FmSeason.Label(value) : null;
        }
    }

    /// <summary>
    /// Query passes it the text of each of its three statements before running them. QueryIds,
    /// Count and the other reads here do not call it.
    /// </summary>
    internal Action<string>? StatementObserver { get; set; }

    public PlayerPage Query(
        PlayerFilter filter,
        IReadOnlyList<SortSpec> sort,
        int skip,
        int take,
        IReadOnlyCollection<string>? columns = null)
    {
        // Projected attributes are used only when the filter asks for them and the database
        // supports them. Otherwise the query quietly falls back to the plain columns.
        var useProjection = filter.UseProjectedAttributes && SupportsProjectedAttributes;
        var parameters = new List<(string Name, object? Value)>();
        var scope = new FilterScope();
        // The parameter list and scope are filled once and reused by both the count and the id
        // statement, so both see the same conditions.
        var whereSql = BuildWhere(filter, parameters, useProjection, scope);

        long totalCount;

        using (var command = _connection.CreateCommand())
        {
            var from = BuildFrom(scope, useProjection, wideRows: false);
            command.CommandText = $"SELECT COUNT(*){from.Sql}{whereSql};";
            StatementObserver?.Invoke(command.CommandText);
            Bind(command, parameters);
            // A null scalar counts as zero.
            totalCount = DuckValues.Int64(command.ExecuteScalar() ?? 0L);
        }

        // The capacity is capped at 4096 so that a very large take does not preallocate a huge
        // list.
        var ids = new List<long>(Math.Min(take, 4096));
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = BuildIdsSql(sort, useProjection, scope, whereSql);
            StatementObserver?.Invoke(command.CommandText);
            Bind(command, parameters);
            // $take and $skip are added after the filter's own parameters, and only the id
            // statement uses them.
            DuckParameters.AddNamed(command.Parameters, "$take", take);
            DuckParameters.AddNamed(command.Parameters, "$skip", skip);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ids.Add(DuckValues.Int64(reader.GetValue(0)));
            }
        }

        if (ids.Count == 0)
        {
            // An empty page still reports the full count, for example when skip is past the last
            // match.
            return new PlayerPage(Array.Empty<PlayerRow>(), totalCount, skip, take);
        }

        var rowsById = new Dictionary<long, PlayerRow>(ids.Count);
        using (var command = _connection.CreateCommand())
        {
            // This statement gets the id list but no Bind call, so the filter's parameters are not
            // attached to it.
            command.CommandText = BuildRowsSql(ids, useProjection, columns, scope.TacticalFitSql, scope.Pair);
            StatementObserver?.Invoke(command.CommandText);

            using var reader = command.ExecuteReader();
            // The column-to-ordinal map is built once from the reader's schema and reused for
            // every row.
            var ordinals = BuildOrdinalMap(reader, useProjection);
            while (reader.Read())
            {
                var row = Materialise(reader, ordinals);
                rowsById[row.UniqueId] = row;
            }
        }

        // Restore the paged order: SQL IN gives no ordering guarantee.
        var rows = new List<PlayerRow>(ids.Count);
        // An id the row fetch did not return is dropped, so the page can hold fewer rows than ids.
        foreach (var uniqueId in ids)
        {
            if (rowsById.TryGetValue(uniqueId, out var row))
            {
                rows.Add(row);
            }
        }

        return new PlayerPage(rows, totalCount, skip, take);
    }

    /// <summary>
    /// The given ids that exist in this database.
    /// </summary>
    public IReadOnlySet<long> KnownPlayerIds(IReadOnlyCollection<long> uniqueIds)
    {
        ArgumentNullException.ThrowIfNull(uniqueIds);
        var known = new HashSet<long>();
        // Returning early avoids running an IN clause with an empty list.
        if (uniqueIds.Count == 0)
        {
            return known;
        }

        using var command = _connection.CreateCommand();
        // The ids are longs written with the invariant culture, so each literal in the IN list is
        // a plain digit string with an optional minus sign. Repeated ids still collapse in the
        // result set.
        command.CommandText = "SELECT UniqueId FROM players WHERE UniqueId IN (" +
                              string.Join(", ", uniqueIds.Select(uid => uid.ToString(CultureInfo.InvariantCulture))) +
                              ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            known.Add(reader.GetInt64(0));
        }

        return known;
    }

    public IReadOnlyDictionary<long, PlayerRow> FindByIds(IReadOnlyCollection<long> uniqueIds)
    {
        ArgumentNullException.ThrowIfNull(uniqueIds);
        var result = new Dictionary<long, PlayerRow>(uniqueIds.Count);
        if (uniqueIds.Count == 0)
        {
            return result;
        }

        using var command = _connection.CreateCommand();
        // Distinct keeps the IN list short. The result is keyed by UniqueId, so ids with no player
        // are absent from it.
        command.CommandText = "SELECT * FROM players WHERE UniqueId IN (" +
                              string.Join(", ", uniqueIds.Distinct().Select(uid => uid.ToString(CultureInfo.InvariantCulture))) +
                              ");";
        using var reader = command.ExecuteReader();
        var ordinals = BuildOrdinalMap(reader, projected: false);
        while (reader.Read())
        {
            var row = Materialise(reader, ordinals);
            result[row.UniqueId] = row;
        }

        return result;
    }

    /// <summary>
    /// Holder ordinals above zero by player id; empty when the database has no
    /// HolderOrdinal column.
    /// </summary>
    public IReadOnlyDictionary<long, int> ReadLaterHolders()
    {
        var map = new Dictionary<long, int>();
        // Without the column, the query would fail, so an empty map is returned instead.
        if (!_playerColumns.Contains("HolderOrdinal"))
        {
            return map;
        }

        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT UniqueId, HolderOrdinal FROM players WHERE HolderOrdinal > 0;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Convert accepts whatever integer type the columns hold. A repeated UniqueId keeps
            // the last row read.
            map[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] =
                Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
        }

        return map;
    }

    public PlayerRow? FindById(long uniqueId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT * FROM players WHERE UniqueId = $id;";
        DuckParameters.AddNamed(command.Parameters, "$id", uniqueId);
        using var reader = command.ExecuteReader();
        // Only the first row is read. No row gives null.
        if (!reader.Read())
        {
            return null;
        }

        // The ordinal map can be built after Read because it depends only on the reader's schema.
        return Materialise(reader, BuildOrdinalMap(reader, false));
    }

    /// <summary>
    /// The UniqueIds of every player matching the filter, with no row materialisation.
    /// </summary>
    public HashSet<long> QueryIds(PlayerFilter filter)
    {
        // This follows the same filter path as Query, with no sort, no paging and no row fetch.
        var useProjection = filter.UseProjectedAttributes && SupportsProjectedAttributes;
        var parameters = new List<(string Name, object? Value)>();
        var scope = new FilterScope();
        var whereSql = BuildWhere(filter, parameters, useProjection, scope);
        var from = BuildFrom(scope, useProjection, wideRows: false);

        using var command = _connection.CreateCommand();
        // UniqueId is qualified with BuildFrom's lead relation. Repeated ids collapse in the
        // returned set.
        command.CommandText = $"SELECT {from.Lead}.UniqueId{from.Sql}{whereSql};";
        Bind(command, parameters);

        var ids = new HashSet<long>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    /// <summary>
    /// Chart points for the players matching the request's filter that have both axes,
    /// at most the request's point budget and in the request's sort order, with the
    /// filter's total and how many of its players lack an axis.
    /// </summary>
    public PlayerChartResponse ReadPlayerChartPoints(PlayerChartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // ChartColumn throws ArgumentException before any SQL runs when an axis is not chartable
        // or not known.
        var xColumn = ChartColumn(request.X, nameof(request.X));
        var yColumn = ChartColumn(request.Y, nameof(request.Y));
        var sizeColumn = request.Size is null ? null : ChartColumn(request.Size, nameof(request.Size));
        // A null filter means no projection, and the readability check follows that same choice.
        var useProjection = request.Filter?.UseProjectedAttributes == true && SupportsProjectedAttributes;
        foreach (var column in new[] { xColumn, yColumn, sizeColumn }.OfType<string>())
        {
            RequireReadable(column, useProjection);
        }

        // The budget is held to 1 through 5000: a request of 0 becomes 1, and 20000 becomes 5000.
        var maxPoints = Math.Clamp(request.MaxPoints, 1, 5000);
        var filter = request.Filter ?? new PlayerFilter();
        // The total is counted before the axis conditions are added, so it is the filter's own
        // match count.
        var totalPlayers = Count(filter);
        // Only axes the filter does not already require are added, and Distinct adds a shared X
        // and Y once. When Request.Filter is given, this changes the caller's object for the
        // duration of the query.
        var temporaryNotNull = new List<string>(
            new[] { xColumn, yColumn }.Distinct(StringComparer.Ordinal).Where(column => !filter.NotNullColumns.Contains(column)));
        foreach (var column in temporaryNotNull)
        {
            filter.NotNullColumns.Add(column);
        }

        PlayerPage page;
        try
        {
            // Besides the axes and size, the row fetch asks for Club, Age and PositionSummary,
            // which every point carries.
            page = Query(
                filter,
                request.Sort ?? Array.Empty<SortSpec>(),
                0,
                maxPoints,
                new[] { xColumn, yColumn, sizeColumn, "Club", "Age", "PositionSummary" }.OfType<string>().ToArray());
        }
        finally
        {
            // Removal happens in finally, so the caller's filter is restored even when Query
            // throws.
            foreach (var column in temporaryNotNull)
            {
                filter.NotNullColumns.Remove(column);
            }
        }

        var xValue = ChartReader(xColumn);
        var yValue = ChartReader(yColumn);
        var sizeValue = sizeColumn is null ? null : ChartReader(sizeColumn);
        var points = new List<PlayerChartPoint>(page.Rows.Count);
        foreach (var row in page.Rows)
        {
            // A row whose axis value reads as null gets no point.
            if (xValue(row) is not { } x || yValue(row) is not { } y)
            {
                continue;
            }

            points.Add(new PlayerChartPoint(
                row.UniqueId,
                row.Name,
                row.Club,
                row.Age,
                row.PositionSummary,
                x,
                y,
                sizeValue?.Invoke(row)));
        }

        // The lacking count is the filter total minus the axis-complete total. For example, 1200
        // matches with 1150 having both axes gives 50. The flag is true when those 1150 exceed the
        // rows returned, such as 1000 under a 1000-point budget.
        return new PlayerChartResponse(points, totalPlayers, totalPlayers - page.TotalCount, page.TotalCount > page.Rows.Count);
    }

    private static string ChartColumn(string name, string parameter)
    {
        if (!PlayerChart.IsChartable(name) || !KnownColumns.Contains(name))
        {
            throw new ArgumentException($"Unknown chart column '{name}'.", parameter);
        }

        return name;
    }

    private static Func<PlayerRow, double?> ChartReader(string column)
    {
        // The property name must match exactly. First throws InvalidOperationException when no
        // property matches.
        var property = Properties.First(p =>
            string.Equals(p.Name, column, StringComparison.Ordinal));

        // Any boxed numeric value is widened to double with the invariant culture, and a null
        // property reads as null.
        return row => property.GetValue(row) is { } value
            ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Builds the same count statement as Query's first step, without notifying StatementObserver.
    /// </summary>
    private long Count(PlayerFilter filter)
    {
        var useProjection = filter.UseProjectedAttributes && SupportsProjectedAttributes;
        var parameters = new List<(string Name, object? Value)>();
        var scope = new FilterScope();
        var whereSql = BuildWhere(filter, parameters, useProjection, scope);
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*)" + BuildFrom(scope, useProjection, wideRows: false).Sql + whereSql + ";";
        Bind(command, parameters);
        return DuckValues.Int64(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// This is an iterator, so nothing runs, not even the null check, until enumeration starts. The
    /// command and reader stay open until enumeration finishes or the enumerator is disposed.
    /// </summary>
    public IEnumerable<IntVectorRow> ReadIntVectors(IReadOnlyList<string> columns, bool projected)
    {
        ArgumentNullException.ThrowIfNull(columns);
        // The set of columns that pass DuckSql.SafeColumn ignores case.
        var safe = columns.Where(DuckSql.SafeColumn).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The player_filter join is added only for projected reads when it has tactical_fit. The
        // values are still read from p.
        var attrSource = projected && _filterColumns.Contains("tactical_fit")
            ? "players p\n        LEFT JOIN player_filter f USING (UniqueId)" : "players p";

        // A column that fails the safety check or is not an integer property becomes a NULL column
        // of the same name. This keeps one slot per requested column, in the requested order.
        var valuesSql = $"SELECT source.player_id, {string.Join(", ", columns.Select(c =>
            safe.Contains(c) && Properties.Any(p => p.Name == c && IsIntColumn(p.PropertyType))
                ? $"p.{DuckSql.Ident(c)}" : $"NULL AS {DuckSql.Ident(c)}"))}\nFROM";
        // valid_ids lists every player id and id_list joins them into one comma-separated string.
        // The final select splits that string back into ids and joins each to players and to
        // valid_ids for source.player_id.
        var parts = new List<string>
        {
            $"valid_ids AS (SELECT UniqueId AS player_id FROM players)",
            $"id_list AS (SELECT group_concat(CAST(player_id AS varchar), ',') AS ids FROM valid_ids)",
            $"{valuesSql}\n        id_list\n        JOIN UNNEST(string_split(id_list.ids, ',')) AS split(v) ON TRUE\n        JOIN {attrSource} ON p.UniqueId = CAST(split.v AS BIGINT)\n        JOIN valid_ids AS source ON p.UniqueId = source.player_id",
        };

        using var command = _connection.CreateCommand();
        // All parts except the last become the WITH definitions, and the last part is the main
        // select.
        command.CommandText = "WITH " + string.Join(",\n", parts.SkipLast(1)) + "\n" + parts[^1] + ";";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var values = new int?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                // Ordinal 0 is the player id, so requested column i is read at i + 1.
                var ordinal = i + 1;
                // Convert.ToInt32 throws OverflowException for a value outside the int range.
                values[i] = reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetInt64(ordinal), CultureInfo.InvariantCulture);
            }

            yield return new IntVectorRow(DuckValues.Int64(reader.GetValue(0)), values);
        }
    }

    public IReadOnlyList<ImportedSquadPlayer> ReadSquadPlayers()
    {
        using var command = _connection.CreateCommand();
        // Squad fields carry a Squad prefix so that they resolve by name apart from the player
        // columns. When _hasSquadAvailability is false, a typed NULL keeps the same column shape.
        // The inner joins drop squad rows whose squad or player is missing.
        command.CommandText =
            $"SELECT\n    {SelectList(false, SquadColumns, false)},\n    s.Id AS ImportedSquadId,\n    s.CareerId AS SquadCareerId,\n    s.ManagedClubId AS SquadManagedClubId,\n    s.ManagedClubName AS SquadManagedClubName,\n    s.ManagedClubShortName AS SquadManagedClubShortName,\n    s.TeamCode AS SquadTeamCode,\n    s.TeamOrder AS SquadTeamOrder,\n    s.BucketKey AS SquadBucketKey,\n    s.DisplayName AS SquadDisplayName,\n    {(_hasSquadAvailability ? "sp.AvailableForTeamCode" : "CAST(NULL AS BIGINT)")} AS SquadAvailableFor\nFROM save_squad_players sp\nJOIN save_squads s ON s.Id = sp.SquadId\nJOIN players p ON p.UniqueId = sp.UniqueId\nORDER BY s.ManagedClubId, s.TeamOrder, p.CurrentAbility DESC, p.UniqueId;";

        var result = new List<ImportedSquadPlayer>();
        using var reader = command.ExecuteReader();
        // The player ordinal map comes from the same reader, and the squad columns are then looked
        // up by their aliases.
        var ordinals = BuildOrdinalMap(reader, projected: false);
        var squadIdOrdinal = reader.GetOrdinal("ImportedSquadId");
        var careerIdOrdinal = reader.GetOrdinal("SquadCareerId");
        var managedClubIdOrdinal = reader.GetOrdinal("SquadManagedClubId");
        var managedClubNameOrdinal = reader.GetOrdinal("SquadManagedClubName");
        var managedClubShortNameOrdinal = reader.GetOrdinal("SquadManagedClubShortName");
        var teamCodeOrdinal = reader.GetOrdinal("SquadTeamCode");
        var teamOrderOrdinal = reader.GetOrdinal("SquadTeamOrder");
        var bucketKeyOrdinal = reader.GetOrdinal("SquadBucketKey");
        var displayNameOrdinal = reader.GetOrdinal("SquadDisplayName");
        var squadAvailableForOrdinal = reader.GetOrdinal("SquadAvailableFor");

        while (reader.Read())
        {
            result.Add(new ImportedSquadPlayer(
                Materialise(reader, ordinals),
                reader.GetInt64(squadIdOrdinal),
                reader.GetInt64(careerIdOrdinal),
                reader.GetInt64(managedClubIdOrdinal),
                reader.GetString(managedClubNameOrdinal),
                reader.GetString(managedClubShortNameOrdinal),
                reader.GetInt64(teamCodeOrdinal),
                (int)reader.GetInt64(teamOrderOrdinal),
                reader.GetString(bucketKeyOrdinal),
                reader.GetString(displayNameOrdinal),
                reader.IsDBNull(squadAvailableForOrdinal) ? null : reader.GetInt64(squadAvailableForOrdinal)));
        }

        return result;
    }


    /// <summary>
    /// Every newgen whose holder id is above <paramref name="afterHolderId"/>, each with the
    /// game date its holder was first seen in the career record, or null when unknown.
    /// </summary>
    public IReadOnlyList<NewRegenSighting> ReadNewRegens(long afterHolderId)
    {
        var sightings = new List<NewRegenSighting>();
        // Without HolderId the query cannot run, so there are no sightings.
        if (!_playerColumns.Contains("HolderId"))
        {
            return sightings;
        }

        try
        {
            using var command = _connection.CreateCommand();
            // afterHolderId is a long written straight into the text. The LEFT JOIN keeps players
            // with no player_holders row, and their first-seen date is null.
            command.CommandText =
                $"SELECT {"p"}.UniqueId, {"p"}.HolderId, CAST(h.FirstSeenGameDate AS VARCHAR)\n" +
                $"FROM players {"p"}\n" +
                $"LEFT JOIN player_holders h ON h.HolderId = {"p"}.HolderId\n" +
                $"WHERE {NewgenSql} AND {ConfirmedNewgenSql} AND {"p"}.HolderId > {afterHolderId};";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                sightings.Add(new NewRegenSighting(
                    Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                    Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture),
                    reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
        }
        catch (DuckDBException)
        {
            // A database the query cannot run against reports no sightings.
            sightings.Clear();
        }

        return sightings;
    }

    public IReadOnlyList<PlayerRow> ReadLoanedOut(long clubId)
    {
        var rows = new List<PlayerRow>();
        // Both columns are needed by the WHERE clause, so if either is missing the result is
        // empty.
        if (!_playerColumns.Contains("LoanClubId") || !_playerColumns.Contains("ClubId"))
        {
            return rows;
        }

        using var command = _connection.CreateCommand();
        // The result holds players owned by the club whose loan club is set and differs from the
        // club, in UniqueId order. The single bound $club value serves both comparisons.
        command.CommandText =
            $"SELECT {SelectList(false, LoanColumns, false)}\n" +
            $"FROM players {"p"}\n" +
            $"WHERE {"p"}.ClubId = $club\n" +
            $"  AND {"p"}.LoanClubId IS NOT NULL\n" +
            $"  AND {"p"}.LoanClubId <> $club\n" +
            $"ORDER BY {"p"}.UniqueId;";
        command.Parameters.Add(new DuckDBParameter("club", clubId));
        using var reader = command.ExecuteReader();
        var ordinals = BuildOrdinalMap(reader, projected: false);
        while (reader.Read())
        {
            rows.Add(Materialise(reader, ordinals));
        }

        return rows;
    }

    /// <summary>The save's team codes mapped to their club ids, or empty when the table is absent.</summary>
    public IReadOnlyDictionary<uint, long> ReadTeamClubs()
    {
        var map = new Dictionary<uint, long>();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT TeamCode, ClubId FROM save_team_codes;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A repeated TeamCode keeps the last row read. Only DuckDBException is caught, so
                // a value Convert.ToUInt32 rejects, such as a negative code, still throws.
                map[Convert.ToUInt32(reader.GetValue(0), CultureInfo.InvariantCulture)] =
                    Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
            }
        }
        catch (DuckDBException)
        {
            // An absent table reads as an empty map.
        }

        return map;
    }

    /// <summary>Each career club's country and division.</summary>
    public IReadOnlyDictionary<long, (string? Country, string? Division)> ReadClubPlaces()
    {
        var map = new Dictionary<long, (string? Country, string? Division)>();
        try
        {
            using var command = _connection.CreateCommand();
            // The LEFT JOINs keep every club, and a missing nation, state or division gives null
            // for that part. A club with several club_state rows keeps the last row read.
            command.CommandText =
                "SELECT c.Id, n.Name, d.Name\n" +
                "FROM clubs c\n" +
                "LEFT JOIN nations n ON n.Id = c.NationId\n" +
                "LEFT JOIN club_state cs ON cs.ClubId = c.Id\n" +
                "LEFT JOIN competitions d ON d.Id = cs.DivisionId;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                map[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] = (
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2));
            }
        }
        catch (DuckDBException)
        {
            // An absent table reads as an empty map rather than a failed query.
        }

        return map;
    }

    /// <summary>The save's team-code resolution table (code to the club's current name), or empty when the table is absent.</summary>
    public IReadOnlyDictionary<uint, string> ReadTeamCodes()
    {
        var map = new Dictionary<uint, string>();
        try
        {
            using var command = _connection.CreateCommand();
            // COALESCE prefers Club, then ClubName, then an empty string, so GetString never sees
            // NULL. A missing Club or ClubName column also lands in the catch.
            command.CommandText = "SELECT TeamCode, COALESCE(Club, ClubName, '') FROM save_team_codes;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                map[Convert.ToUInt32(reader.GetValue(0), CultureInfo.InvariantCulture)] =
                    reader.GetString(1);
            }
        }
        catch (DuckDBException)
        {
            // An absent table reads as an empty map.
        }

        return map;
    }

}
