/*
 * Reads staff data from a DuckDB career save over one connection: paged staff search with filters
 * and sorting, the managed club's staff planner with its squads and division-wide role holders,
 * search-context options, and per-staff projection points. Save metadata from
 * CareerReadSchema.ReadMeta supplies the game, date, managed club id and reputation. Staff queries
 * read from the source returned by DerivedStaff, which tries once to copy it into a temp table and
 * caches that table name for later calls. Missing tables are checked up front and give empty
 * results instead of query errors.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Staff;

namespace FMPlayerDb;

public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>
    /// Maps each SeasonStatColumns entry to its reader ordinal by position, so map[i] pairs with
    /// SeasonStatReaders[i]; GetOrdinal throws if a named column is absent from the result set.
    /// </summary>
    private static int[] BuildSeasonStatOrdinalMap(DbDataReader reader)
    {
        var map = new int[SeasonStatColumns.Length];
        for (var i = 0; i < SeasonStatColumns.Length; i++)
            map[i] = reader.GetOrdinal(SeasonStatColumns[i]);
        return map;
    }

    /// <summary>
    /// Needs a map built from the same reader, with at least as many entries as SeasonStatReaders,
    /// since each delegate reads at the ordinal of the same index.
    /// </summary>
    private static SeasonStatRow MaterialiseSeasonStat(DbDataReader reader, int[] map, bool averaged)
    {
        var row = new SeasonStatRow { IsAveraged = averaged };
        for (var i = 0; i < SeasonStatReaders.Length; i++)
            SeasonStatReaders[i](row, reader, map[i]);
        return row;
    }

    /// <summary>
    /// Builds the managed club's planner from metadata, that club's staff, its squads and, when
    /// club_state carries divisions, the best holder of each role at every club in the same
    /// division.
    /// </summary>
    public IxreVia.Contracts.Staff.StaffPlannerDto ReadStaffPlanner()
    {
        var meta = CareerReadSchema.ReadMeta(_connection);
        if (!DuckCareer.TableExists(_connection, "staff")) return IxreVia.Contracts.Staff.StaffPlannerDto.Empty;
        // Holds the parsed managed-club reputation; a missing, empty or non-numeric value gives
        // null.
        var clubId = int.TryParse(Value("SaveManagedClubReputation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var reputation) ? reputation : (int?)null;
        var game = StaffGameOf(meta);
        // A missing, non-numeric or non-positive managed club id still reports HasStaff with game
        // and date, but no staff or squads.
        if (!long.TryParse(Value("SaveManagedClubId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sqlClubId) || sqlClubId <= 0L)
            return IxreVia.Contracts.Staff.StaffPlannerDto.Empty with { HasStaff = true, Game = game, GameDate = Value("SaveGameDate") };
        // Club staff are capped at MaxClubStaff rows.
        var staff = QueryStaff(new StaffFilter { ClubId = sqlClubId }, [new SortSpec("JobRoleCa", true)], 0, MaxClubStaff).Rows;
        var teamCodes = DuckCareer.TableExists(_connection, "save_team_codes");
        long? mainCode = null;
        if (teamCodes)
        {
            using var select = _connection.CreateCommand();
            // The lowest team code below 65536 becomes mainCode; MIN over no rows yields NULL,
            // which maps to null.
            select.CommandText = "SELECT MIN(TeamCode) FROM save_team_codes WHERE ClubId = $club AND TeamCode < 65536;";
            DuckParameters.AddNamed(select.Parameters, "$club", sqlClubId);
            var value = select.ExecuteScalar();
            mainCode = value is null || value is DBNull ? null : DuckValues.Int64(value);
        }
        var squads = ReadStaffSquads(sqlClubId, staff, teamCodes);

        string? division = null;
        var divisionHead = 0;
        var leagueRoles = new List<IxreVia.Contracts.Staff.StaffLeagueRoleDto>();
        // Division data is skipped entirely unless club_state exists and has a DivisionId column.
        if (DuckCareer.TableExists(_connection, "club_state")
         && DuckCareer.Columns(_connection, "club_state").Contains("DivisionId"))
        {
            long? divisionId = null;
            using (var selectDivision = _connection.CreateCommand())
            {
                // Returns the club's division id, competition name (empty when no competition
                // matches) and the number of clubs in that division; only the first row is read.
                selectDivision.CommandText = "SELECT s.DivisionId, COALESCE(c.Name, ''),\n"
                    + "       (SELECT COUNT(*) FROM club_state x WHERE x.DivisionId = s.DivisionId)\n"
                    + "FROM club_state s LEFT JOIN competitions c ON c.Id = s.DivisionId\n"
                    + "WHERE s.ClubId = $club AND s.DivisionId IS NOT NULL;";
                DuckParameters.AddNamed(selectDivision.Parameters, "$club", sqlClubId);
                using var reader = selectDivision.ExecuteReader();
                if (reader.Read())
                {
                    divisionId = DuckValues.Int64(reader.GetValue(0));
                    division = DuckValues.String(reader.GetValue(1));
                    divisionHead = DuckValues.Int32(reader.GetValue(2));
                }
            }
            // The role query runs only when the club has a non-null division.
            if (divisionId is { } division_id)
            {
                var present = DuckCareer.Columns(_connection, "staff");
                var source = DerivedStaff(present);
                using var selectRoles = _connection.CreateCommand();
                // The sides CTE numbers each club's team codes from 0 in ascending order, so codes
                // 10 and 25 become sides 0 and 1; staff with no matching code fall to side 0
                // through COALESCE. Grouping by role, club, club name and side yields the top
                // JobRoleCa, the name of whoever holds it (arg_max), and the headcount, ordered by
                // role then best ability first.
                selectRoles.CommandText = $"WITH division AS (SELECT ClubId FROM club_state WHERE DivisionId = $division),\n"
                    + $"sides AS (\n"
                    + $"    SELECT ClubId, TeamCode, row_number() OVER (PARTITION BY ClubId ORDER BY TeamCode) - 1 AS Side\n"
                    + $"    FROM ({SideCodes(teamCodes)}) codes\n"
                    + $")\n"
                    + $"SELECT staff.JobRoleKey, staff.ClubId, COALESCE(NULLIF(c.ShortName, ''), c.Name, ''),\n"
                    + $"       MAX(staff.JobRoleCa), arg_max(staff.Name, staff.JobRoleCa), COUNT(*), COALESCE(sides.Side, 0)\n"
                    + $"FROM {source}\n"
                    + $"LEFT JOIN clubs c ON c.Id = staff.ClubId\n"
                    + $"LEFT JOIN sides ON sides.ClubId = staff.ClubId AND sides.TeamCode = staff.TeamCode\n"
                    + $"WHERE staff.JobRoleKey IS NOT NULL\n"
                    + $"  AND staff.ClubId IN (SELECT ClubId FROM division)\n"
                    + $"GROUP BY 1, 2, 3, 7\n"
                    + $"ORDER BY 1, 4 DESC;";
                DuckParameters.AddNamed(selectRoles.Parameters, "$division", division_id);
                using var reader = selectRoles.ExecuteReader();
                while (reader.Read())
                    leagueRoles.Add(new IxreVia.Contracts.Staff.StaffLeagueRoleDto(DuckValues.String(reader.GetValue(0)) ?? string.Empty, DuckValues.Int64(reader.GetValue(1)), DuckValues.String(reader.GetValue(2)) ?? string.Empty, DuckValues.Int32(reader.GetValue(3)), DuckValues.String(reader.GetValue(4)), DuckValues.Int32(reader.GetValue(5)), DuckValues.Int32(reader.GetValue(6))));
            }
        }
        return new IxreVia.Contracts.Staff.StaffPlannerDto(true, sqlClubId, Value("SaveManagedClub"), game, Value("SaveGameDate"), clubId, mainCode, division, divisionHead, staff, leagueRoles, squads);
        // Treats a missing or empty metadata value as null.
        string? Value(string key) => meta.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Only valid inside a query defining the division CTE; UNION removes duplicates, so a code in
    /// both save_team_codes and staff counts once.
    /// </summary>
    private static string SideCodes(bool hasTeamCodes)
        => (hasTeamCodes
                ? "SELECT ClubId, TeamCode FROM save_team_codes WHERE TeamCode < 65536 AND ClubId IN (SELECT ClubId FROM division) UNION "
                : string.Empty)
           + "SELECT ClubId, TeamCode FROM staff WHERE TeamCode IS NOT NULL AND TeamCode < 65536 AND ClubId IN (SELECT ClubId FROM division)";

    /// <summary>
    /// Side numbers are positions in the ascending code set. Side 0 is always kept; other codes are
    /// kept only when staffed or named. With codes {3, 7, 9}, staff only on 9 and no names, the
    /// result is 3 "First Team" side 0 and 9 "Side 3" side 2; 7 is dropped but still counted in
    /// numbering. No codes gives an empty list.
    /// </summary>
    private List<IxreVia.Contracts.Staff.StaffSquadDto> ReadStaffSquads(long clubId, IReadOnlyList<IxreVia.Contracts.Staff.StaffRow> staff, bool hasTeamCodes)
    {
        // SortedSet removes duplicates and keeps ascending order, which fixes the side numbering.
        var codes = new SortedSet<long>(staff.Select(s => s.TeamCode).OfType<long>().Where(c => c < 65_536L));
        var names = new Dictionary<long, string>();
        if (hasTeamCodes)
        {
            using var select = _connection.CreateCommand();
            select.CommandText = "SELECT TeamCode FROM save_team_codes WHERE ClubId = $club AND TeamCode < 65536;";
            DuckParameters.AddNamed(select.Parameters, "$club", clubId);
            using var reader = select.ExecuteReader();
            while (reader.Read()) codes.Add(DuckValues.Int64(reader.GetValue(0)));
        }
        if (DuckCareer.TableExists(_connection, "save_squads"))
        {
            using var squads = _connection.CreateCommand();
            squads.CommandText = "SELECT TeamCode, DisplayName FROM save_squads WHERE ManagedClubId = $club;";
            DuckParameters.AddNamed(squads.Parameters, "$club", clubId);
            using var reader = squads.ExecuteReader();
            while (reader.Read()) names[DuckValues.Int64(reader.GetValue(0))] = DuckValues.String(reader.GetValue(1)) ?? string.Empty;
        }
        var staffed = staff.Select(s => s.TeamCode).OfType<long>().ToHashSet();
        return codes.Select((code, side) => (code, side))
            .Where(x => x.side == 0 || staffed.Contains(x.code) || names.ContainsKey(x.code))
            .Select(x =>
            {
                var name = names.GetValueOrDefault(x.code);
                return new IxreVia.Contracts.Staff.StaffSquadDto(x.code, name is { Length: > 0 } ? name : x.side == 0 ? "First Team" : $"Side {x.side + 1}", x.side);
            })
            .ToList();
    }

    /// <summary>
    /// Maps each staff property to its quoted column, then adds CoachingAverage as the mean of the
    /// non-null coaching columns: Attacking 12, Defending 14 and the rest null gives 26 / 2 = 13.
    /// NULLIF turns the all-null case into NULL instead of dividing by zero.
    /// </summary>
    private static Dictionary<string, string> BuildStaffSql()
    {
        var sql = StaffProperties.ToDictionary(p => p.Name, p => $"\"{p.Name}\"", StringComparer.OrdinalIgnoreCase);
        var coaches = new[] { "CoachingAttacking", "CoachingDefending", "CoachingFitness", "CoachingPossession", "CoachingTactical", "CoachingTechnical" };
        var sum = string.Join(" + ", coaches.Select(c => $"COALESCE(\"{c}\", 0)"));
        var specified = string.Join(" + ", coaches.Select(c => $"(CASE WHEN \"{c}\" IS NULL THEN 0 ELSE 1 END)"));
        sql["CoachingAverage"] = $"(({sum}) / NULLIF({specified}, 0))";
        return sql;
    }

    public bool HasStaff() => DuckCareer.TableExists(_connection, "staff") && CountStaff() > 0;
    public bool HasStaffProjection() => CareerReadSchema.HasStaffProjection(_connection);

    /// <summary>
    /// Projection points come back ordered by Seasons; an id with no rows gives an empty point
    /// list.
    /// </summary>
    public StaffProjectionDto ReadStaffProjection(long staffId)
    {
        if (!DuckCareer.TableExists(_connection, "staff_projection"))
            return StaffProjectionDto.Empty;
        var meta = CareerReadSchema.ReadMeta(_connection);
        var points = new List<StaffProjectionModel.Point>();
        using (var select = _connection.CreateCommand())
        {
            var columns = string.Join(", ", StaffProjectionModel.Attributes.Select(a => $"\"{a}\""));
            select.CommandText = $"SELECT Seasons, CurrentAbility, {columns} FROM staff_projection WHERE StaffId = $id ORDER BY Seasons;";
            DuckParameters.AddNamed(select.Parameters, "$id", staffId);
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var attributes = new double?[StaffProjectionModel.Attributes.Count];
                for (var i = 0; i < attributes.Length; i++)
                    attributes[i] = reader.IsDBNull(i + 2) ? null : Convert.ToDouble(reader.GetValue(i + 2), CultureInfo.InvariantCulture);
                points.Add(new StaffProjectionModel.Point(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), reader.IsDBNull(1) ? null : Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture), attributes));
            }
        }
        // The as-of date is null when absent or empty.
        var current = meta.TryGetValue("StaffProjectionAsOfGameDate", out var text) && text.Length > 0 ? text : null;
        return new StaffProjectionDto(StaffGameOf(meta), points, current);
    }

    private long CountStaff()
    {
        using var count = _connection.CreateCommand();
        count.CommandText = """SELECT COUNT(*) FROM staff;""";
        // A null scalar is read as zero.
        return DuckValues.Int64(count.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Gathers job options ordered by frequency, distinct nation id and name pairs ordered by name,
    /// and metadata for the search screen.
    /// </summary>
    public StaffSearchContextDto ReadStaffContext(string? saveLabel)
    {
        if (!DuckCareer.TableExists(_connection, "staff"))
            return new StaffSearchContextDto(false, 0, Array.Empty<string>(), Array.Empty<NationOptionDto>(), saveLabel, StaffGame.None, null, null, null, false, null, false);
        var count = CountStaff();
        var jobs = new List<string>();
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = """SELECT Job, COUNT(*) FROM staff WHERE Job IS NOT NULL GROUP BY Job ORDER BY 2 DESC;""";
            using var reader = select.ExecuteReader();
            while (reader.Read()) jobs.Add(reader.GetString(0));
        }
        var nations = new List<NationOptionDto>();
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = """SELECT DISTINCT NationId, NationName FROM staff WHERE NationId IS NOT NULL AND NationName IS NOT NULL ORDER BY 2;""";
            using var reader = select.ExecuteReader();
            while (reader.Read()) nations.Add(new NationOptionDto(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), reader.GetString(1)));
        }
        var meta = CareerReadSchema.ReadMeta(_connection);
        string? Read(string key) => meta.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
        // A missing or non-numeric reputation stays null.
        int? reputation = int.TryParse(Read("SaveManagedClubReputation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedReputation) ? parsedReputation : null;
        return new StaffSearchContextDto(count > 0, count, jobs, nations, saveLabel, StaffGameOf(meta), Read("SaveGameDate"), Read("SaveManagedClub"), reputation, HasStaffProjection(), Read("StaffProjectionAsOfGameDate"), HasStaffInterest());
    }

    private bool HasStaffInterest() => DuckCareer.TableExists(_connection, "staff_interest");

    /// <summary>
    /// Passes null to StaffRoles.GameOf when GameDatabaseVersion is absent.
    /// </summary>
    private static StaffGame StaffGameOf(IReadOnlyDictionary<string, string> meta)
        => StaffRoles.GameOf(meta.TryGetValue("GameDatabaseVersion", out var value) ? value : null);

    /// <summary>
    /// Counts all matches, then returns one page of rows filled by reflection. Filter and sort only
    /// use expressions whose columns exist in this save.
    /// </summary>
    public StaffPage QueryStaff(StaffFilter filter, IReadOnlyList<SortSpec> sort, int skip, int take)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(sort);
        if (!DuckCareer.TableExists(_connection, "staff")) return new StaffPage([], 0, skip, take);
        var present = DuckCareer.Columns(_connection, "staff");
        // Available names are the physical staff columns plus the derived names in StaffDerived.
        var available = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        available.UnionWith(StaffDerived);
        // CoachingAverage is always kept because its expression tolerates absent inputs through
        // COALESCE.
        var sqlFor = StaffSql.Where(e => e.Key == "CoachingAverage" || available.Contains(e.Key))
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);
        // A RoleKey matching a known role sorts and projects on "Projected" plus that role's
        // column; otherwise ProjectedJobRoleCa is used.
        sqlFor["ProjectedRoleCa"] = StaffRoles.All.FirstOrDefault(r => r.Key == filter.RoleKey) is { } chosenRole
            ? "\"Projected" + chosenRole.Column + "\""
            : "\"ProjectedJobRoleCa\"";
        var columns = StaffProperties.Where(p => available.Contains(p.Name)).ToArray();
        var source = DerivedStaff(present);

        var parameters = new List<(string Name, object? Value)>();
        // The same parameter list is bound to both the count and the page query, so total and page
        // use identical filters.
        var where = BuildStaffWhere(filter, parameters, sqlFor, present, HasStaffInterest());
        long total;
        using (var count = _connection.CreateCommand())
        {
            count.CommandText = "SELECT COUNT(*) FROM " + source + where + ";";
            Bind(count, parameters);
            total = DuckValues.Int64(count.ExecuteScalar() ?? 0L);
        }

        var order = new StringBuilder();
        // Sort keys with no known expression are skipped. CurrentAbility descending then StaffId
        // are always appended, giving a total order so pages neither overlap nor skip rows.
        foreach (var key in sort)
            if (sqlFor.TryGetValue(key.Column, out var sql))
                order.Append(order.Length == 0 ? " ORDER BY " : ", ").Append(sql).Append(key.Descending ? " DESC NULLS LAST" : " ASC NULLS LAST");
        order.Append(order.Length == 0 ? " ORDER BY " : ", ").Append("\"CurrentAbility\" DESC NULLS LAST, \"StaffId\"");

        // Only ProjectedRoleCa is an aliased expression; every other column is selected by name.
        var projection = string.Join(", ", columns.Select(p => p.Name == "ProjectedRoleCa"
            ? sqlFor["ProjectedRoleCa"] + " AS \"ProjectedRoleCa\""
            : $"\"{p.Name}\""));
        // Capacity is capped at 4096 so a huge take does not preallocate.
        var rows = new List<StaffRow>(Math.Min(take, 4096));
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = $"SELECT {projection} FROM {source}{where}{order} LIMIT $take OFFSET $skip;";
            Bind(select, parameters);
            DuckParameters.AddNamed(select.Parameters, "$take", take);
            DuckParameters.AddNamed(select.Parameters, "$skip", skip);
            using var reader = select.ExecuteReader();
            // Ordinals are resolved once per query instead of per row.
            var ordinals = columns.Select(p => reader.GetOrdinal(p.Name)).ToArray();
            while (reader.Read())
            {
                var row = new StaffRow();
                for (var i = 0; i < columns.Length; i++)
                {
                    // A NULL leaves the property at its default.
                    if (reader.IsDBNull(ordinals[i])) continue;
                    var property = columns[i];
                    // Nullable properties are converted to their underlying type, since ChangeType
                    // cannot target Nullable<T> directly.
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(row, Convert.ChangeType(reader.GetValue(ordinals[i]), type, CultureInfo.InvariantCulture));
                }
                rows.Add(row);
            }
        }
        return new StaffPage(rows, total, skip, take);
    }

    /// <summary>
    /// The first call tries to materialise the staff source into temp table staff_derived and
    /// caches its name, aliased as staff so staff.Column references keep working. If that fails
    /// with a DuckDB or invalid-operation error, the inline source is returned, and later calls
    /// rebuild it without retrying. Once cached, the temp table is returned regardless of present,
    /// so later staff changes are not seen through it.
    /// </summary>
    private string DerivedStaff(IReadOnlySet<string> present)
    {
        if (_derivedStaff is { } memo) return memo;
        var source = StaffSource(StaffGameOf(CareerReadSchema.ReadMeta(_connection)), present, HasStaffProjection());
        if (_derivedStaffTried) return source;
        _derivedStaffTried = true;
        try
        {
            using var build = _connection.CreateCommand();
            build.CommandText = """CREATE OR REPLACE TEMP TABLE staff_derived AS SELECT * FROM """ + source + ";";
            build.ExecuteNonQuery();
            return _derivedStaff = "temp.staff_derived staff";
        }
        catch (Exception exception) when (exception is DuckDBException or InvalidOperationException)
        {
            return source;
        }
    }
}
