/*
 * Builds DuckDB SQL text for player queries and reads the competition and nation reference lists.
 * Column, PeakSql, NewgenSql and PairAverage turn a requested column name into an SQL expression
 * over fixed table aliases. FilterSource does the same for filtering and sorting, and records in a
 * shared FilterScope which tables each expression needs. BuildFrom turns that scope into a FROM
 * clause whose tables are all joined on UniqueId. BuildIdsSql builds a paged query for the
 * matching ids, and BuildRowsSql builds a separate query that fetches the chosen columns for a
 * given id list.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Text;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Auth;

namespace FMPlayerDb;

public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>
    /// Returns every competition with its count of manager trophies and latest win date, sorted by
    /// wins descending and then by ordinal. The nations CTE groups by NationId, so the join adds at
    /// most one row per competition and does not inflate COUNT(t.Id). MAX picks a non-empty
    /// NationName over Nation. The LEFT JOINs keep competitions with no trophies, which get Wins 0
    /// and a NULL date.
    /// </summary>
    public IReadOnlyList<ImportedCompetition> ReadCompetitions()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            WITH nations AS (
                SELECT NationId, MAX(COALESCE(NULLIF(NationName, ''), Nation)) AS NationName
                FROM players
                WHERE NationId > 0
                GROUP BY NationId
            )
            SELECT
                c.Id,
                c.Ordinal,
                c.Name,
                c.ShortName,
                c.Code,
                c.Reputation,
                c.Tier,
                c.NationId,
                COUNT(t.Id) AS Wins,
                MAX(t.WonDate) AS LatestWinDate,
                ANY_VALUE(n.NationName) AS NationName
            FROM competitions c
            LEFT JOIN manager_trophies t ON t.CompetitionId = c.Id
            LEFT JOIN nations n ON n.NationId = c.NationId
            GROUP BY c.Id, c.Ordinal, c.Name, c.ShortName, c.Code, c.Reputation, c.Tier, c.NationId
            ORDER BY Wins DESC, c.Ordinal;
            """;
        var competitions = new List<ImportedCompetition>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // WonDate is read as text. A NULL value, or text that DateOnly.TryParse cannot read in
            // the current culture, leaves LatestWinDate null.
            var latestWinDateText = reader.IsDBNull(9) ? null : reader.GetString(9);
            DateOnly? latestWinDate = latestWinDateText != null && DateOnly.TryParse(latestWinDateText, out var date)
                ? date
                : null;

            // Column indices follow the SELECT order. Integers arrive as Int64 and are narrowed by
            // casts. A competition whose nation no player carries gets an empty NationName.
            competitions.Add(new ImportedCompetition(
                Id: (uint)reader.GetInt64(0),
                Ordinal: (int)reader.GetInt64(1),
                Name: reader.GetString(2),
                ShortName: reader.GetString(3),
                Code: reader.GetString(4),
                Reputation: (int)reader.GetInt64(5),
                Tier: (int)reader.GetInt64(6),
                NationId: (int)reader.GetInt64(7),
                Wins: (int)reader.GetInt64(8),
                LatestWinDate: latestWinDate,
                NationName: reader.IsDBNull(10) ? "" : reader.GetString(10)));
        }
        return competitions;
    }

    /// <summary>
    /// DISTINCT applies to the (id, name) pair, so one NationId stored with two different names
    /// yields two entries. The list is ordered by name. Unlike the competition query, an empty
    /// NationName is kept here rather than falling back to Nation.
    /// </summary>
    public IReadOnlyList<(int Id, string Name)> ReadNations()
    {
        var nations = new List<(int Id, string Name)>();
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT DISTINCT NationId, COALESCE(NationName, Nation, '') FROM players WHERE NationId > 0 ORDER BY 2;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            nations.Add((reader.GetInt32(0), reader.GetString(1)));
        }
        return nations;
    }

    /// <summary>
    /// True when the column exists in either the players table or the narrow filter table.
    /// </summary>
    private bool HasStoredColumn(string column)
        => _playerColumns.Contains(column) || _filterColumns.Contains(column);

    /// <summary>SQL for one player column: the newgen rule, a Peak column,
    /// the projection's max when the projection is joined, the player's own
    /// column, or NULL when none of them holds it.</summary>
    /// <param name="projected">Whether the projection table is joined as j.</param>
    /// <param name="peakJoin">When non-null, the alias whose Peak columns are
    /// read directly instead of through a correlated subquery.</param>
    private string Column(string column, bool projected, string? peakJoin = null)
    {
        if (column == "IsNewgen")
        {
            return NewgenSql;
        }

        var peak = PeakSql(column, peakJoin);
        if (peak != null)
        {
            return peak;
        }

        // The order of checks is the precedence. For example, a column present in both the
        // projection and players is read as the projection's max when projected is true, and as
        // p.column otherwise.
        if (projected && _projectedColumns.Contains(column))
        {
            return "j." + PlayerProjectionColumns.Max(column);
        }

        return _playerColumns.Contains(column) ? "p." + column : "NULL";
    }

    /// <summary>SQL for a Peak column, read from player_projection's max
    /// columns.</summary>
    private string? PeakSql(string column, string? joined = null)
    {
        // A null source means the name is not a Peak column, so Column and FilterSource move on to
        // their other rules.
        string source = MatchEngineScoreColumns.PeakSource(column);
        if (source == null)
        {
            return null;
        }

        // The Peak column's source is not in the projection, so a literal NULL keeps the
        // surrounding SQL valid.
        if (!_projectedColumns.Contains(source))
        {
            return "NULL";
        }

        // Without a join alias, the value comes from a correlated subquery keyed on p.UniqueId, so
        // the players alias must be in the FROM clause.
        var raw = joined != null
            ? joined + "." + PlayerProjectionColumns.Max(source)
            : $"(SELECT pk.{PlayerProjectionColumns.Max(source)} FROM player_projection pk " +
              $"WHERE pk.UniqueId = p.UniqueId)";

        // Without the ProjectAnyPlayer entitlement, only players in SquadIdList get a Peak value.
        // The CASE has no ELSE, so every other player reads NULL.
        return Entitlements.ProjectAnyPlayer
            ? raw
            : $"(CASE WHEN p.UniqueId IN ({SquadIdList()}) THEN {raw} END)";
    }

    /// <summary>Newgen expression over the players alias.</summary>
    private string NewgenSql
    {
        get
        {
            // With no stored IsNewgen column, the legacy rule from CareerReadSchema decides, told
            // whether PersonFlags exists.
            if (!_playerColumns.Contains("IsNewgen"))
            {
                return CareerReadSchema.LegacyNewgenRule(_playerColumns.Contains("PersonFlags"), "p");
            }

            // A stored flag or an id at or above 2002000000 each count.
            return "(p.IsNewgen = 1 OR p.UniqueId >= 2002000000)";
        }
    }

    /// <summary>Newgen expression that counts only certain creations: an id
    /// at or above the new-gen origin, or a set generation word whose
    /// creation bit is set. Falls back to <see cref="NewgenSql"/> when no
    /// person flags are stored.
    /// </summary>
    private string ConfirmedNewgenSql
    {
        get
        {
            if (!_playerColumns.Contains("PersonFlags"))
            {
                return NewgenSql;
            }

            // Unlike NewgenSql, this ignores any stored IsNewgen column.
            return "(p.UniqueId >= 2002000000 OR " +
                   "(p.PersonFlags >= 1048576 AND " +
                   "(p.PersonFlags & 8) <> 0))";
        }
    }

    /// <summary>
    /// This is the in-memory counterpart for an already-read row. With the column, an id such as
    /// 2002000005 turns a false IsNewgen to true. Without the column, IsCreated decides from the
    /// flags, and only when it returns null does the id threshold alone decide.
    /// </summary>
    private static void ApplyNewgenBands(PlayerRow row, bool hasColumn)
    {
        row.IsNewgen = hasColumn
            ? row.IsNewgen || row.UniqueId >= 2002000000
            : CareerReadSchema.IsCreated(row.PersonFlags)
                ?? row.UniqueId >= 2002000000;
    }

    /// <summary>SQL for one pair-formula column, with source replacing how a
    /// single player's own values are fetched (the filter and result SELECT
    /// lists each have a different source). Returns null when column is not
    /// a pair-formula name at all, so the caller falls back to its normal
    /// per-column logic. Returns "NULL" for an empty term list, or for an
    /// average of fewer than two terms.</summary>
    private static string? PairAverage(string column, PairAverageSpec? pair, Func<string, string> source)
    {
        // Formula names are matched case-insensitively.
        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        IReadOnlyList<AveragedColumn>? columns;
        var asString = false;
        if (Is(column, "PairRoleFit"))
        {
            columns = pair?.RoleFit;
        }
        else if (Is(column, "PairEffectiveCa"))
        {
            columns = pair?.EffectiveCa;
        }
        else if (Is(column, "PeakPairEffectiveCa"))
        {
            columns = PeakColumns(pair?.EffectiveCa);
        }
        else if (Is(column, "PairEffectiveCaIfFamiliar"))
        {
            columns = pair?.EffectiveCaIfFamiliar;
        }
        else if (Is(column, "PeakPairEffectiveCaIfFamiliar"))
        {
            columns = PeakColumns(pair?.EffectiveCaIfFamiliar);
        }
        else if (Is(column, "PairRoleFitWithFamiliarity"))
        {
            columns = pair?.RoleFitWithFamiliarity;
        }
        else if (Is(column, "RoleFitWithFamiliarity1") || Is(column, "RoleFitWithFamiliarity2"))
        {
            // The two numbered names each take one term alone: slot 0 or 1 of
            // RoleFitWithFamiliarity. If that slot is missing, the result is NULL.
            var slot = Is(column, "RoleFitWithFamiliarity1") ? 0 : 1;
            var parts = pair?.RoleFitWithFamiliarity;
            columns = parts != null && parts.Count > slot ? [parts[slot]] : null;
            // asString lets a single term pass the two-term minimum checked below.
            asString = true;
        }
        else
        {
            return null;
        }

        // For example, PairEffectiveCa with one configured term yields "NULL" rather than a
        // one-term average.
        if (columns == null || columns.Count == 0 || (!asString && columns.Count < 2))
        {
            return "NULL";
        }

        var terms = string.Join(" + ", columns.Select(t =>
        {
            // Scale uses the "R" format with the invariant culture, so the SQL always gets a '.'
            // decimal point.
            var score = source(t.Column) + " * " + t.Scale.ToString("R", CultureInfo.InvariantCulture);
            // A familiarity term is scaled by adjusted/raw. The CAST to DOUBLE avoids integer
            // division, and NULLIF turns a zero raw value into NULL, which makes that term and the
            // whole sum NULL.
            return t.FamiliarityAt == null
                ? score
                : score + " * (CAST(" + source(MatchEngineScoreColumns.Adjusted(t.FamiliarityAt)) +
                  " AS DOUBLE) / NULLIF(" + source(MatchEngineScoreColumns.Raw(t.FamiliarityAt)) + ", 0))";
        }));

        // Adding ".0" forces floating division. For example, terms a*0.5 and b*1 give ((a * 0.5 +
        // b * 1) / 2.0).
        return $"(({terms}) / {columns.Count.ToString(CultureInfo.InvariantCulture)}.0)";
    }

    /// <summary>
    /// A spec is kept only when all four term lists pass AreProjectedColumns. The null RoleFit and
    /// EffectiveCa lists become empty, while the familiarity lists pass through unchanged.
    /// </summary>
    private PairAverageSpec? ValidPairAverage(PairAverageSpec? pair)
    {
        if (pair == null)
        {
            return null;
        }

        if (!AreProjectedColumns(pair.RoleFit) || !AreProjectedColumns(pair.EffectiveCa) ||
            !AreProjectedColumns(pair.RoleFitWithFamiliarity) || !AreProjectedColumns(pair.EffectiveCaIfFamiliar))
        {
            return null;
        }

        return new PairAverageSpec(
            pair.RoleFit ?? [], pair.EffectiveCa ?? [], pair.RoleFitWithFamiliarity, pair.EffectiveCaIfFamiliar);
    }

    /// <summary>
    /// BuildRowsSql uses this to decide whether a projection join is needed for Peak values.
    /// </summary>
    private static bool IsPeakColumn(string column)
        => MatchEngineScoreColumns.PeakSource(column) != null ||
           string.Equals(column, "PeakPairEffectiveCa", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(column, "PeakPairEffectiveCaIfFamiliar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves a column for WHERE or ORDER BY and flags in scope each table the expression reads.
    /// Pair terms recurse through this method, so their tables get flagged too.
    /// </summary>
    private string FilterSource(string column, bool projected, FilterScope scope)
    {
        var pairExpression = PairAverage(column, scope.Pair, term => FilterSource(term, projected, scope));
        if (pairExpression != null)
        {
            return pairExpression;
        }

        if (TacticalFitSql.Columns.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            // Without tactical-fit SQL the column becomes NULL and nothing is flagged.
            if (scope.TacticalFitSql == null)
            {
                return "NULL";
            }

            scope.TacticalFit = true;
            scope.Player = true;
            return TacticalFitAlias + "." + column;
        }

        if (column == "IsNewgen")
        {
            scope.Player = true;
            return NewgenSql;
        }

        // No join alias is passed, so Peak values use the correlated subquery on p, which requires
        // the players table.
        var peakSource = PeakSql(column);
        if (peakSource != null)
        {
            scope.Player = true;
            return peakSource;
        }

        if (projected && _projectedColumns.Contains(column))
        {
            // A projected column that also lives in the narrower projection filter table is read
            // from there instead of player_projection.
            if (_projectedFilterColumns.Contains(column))
            {
                scope.ProjectionFilter = true;
                return ProjectionFilterAlias + "." + PlayerProjectionColumns.Max(column);
            }

            scope.Projection = true;
            return "j." + PlayerProjectionColumns.Max(column);
        }

        if (_filterColumns.Contains(column))
        {
            scope.Filter = true;
            return "f." + column;
        }

        scope.Player = true;
        return "p." + column;
    }

    private FromClause BuildFrom(FilterScope scope, bool projected, bool wideRows)
    {
        // Wide rows always need players, plus the projection when the query is projected.
        var usePlayers = scope.Player || wideRows;
        var useProjection = scope.Projection || (projected && wideRows);
        var useProjectionFilter = scope.ProjectionFilter;
        // Every join below is an inner join, so joining one projection table keeps a projected
        // query to players that have projection rows. The filter variant is preferred when it
        // holds any columns.
        if (projected && !useProjection && !useProjectionFilter)
        {
            if (_projectedFilterColumns.Count > 0)
            {
                useProjectionFilter = true;
            }
            else
            {
                useProjection = true;
            }
        }

        var tables = new List<(string Alias, string Relation)>(4);
        if (scope.Filter)
        {
            tables.Add(("f", "player_filter"));
        }

        if (useProjectionFilter)
        {
            tables.Add((ProjectionFilterAlias, "player_projection_filter"));
        }

        if (usePlayers)
        {
            tables.Add(("p", "players"));
        }

        if (useProjection)
        {
            tables.Add(("j", "player_projection"));
        }

        if (scope.TacticalFit && scope.TacticalFitSql != null)
        {
            tables.Add((TacticalFitAlias, scope.TacticalFitSql));
        }

        // When nothing is referenced, the query is led by the filter table if one exists, and
        // otherwise by players.
        if (tables.Count == 0)
        {
            tables.Add(_filterColumns.Count > 0 ? ("f", "player_filter") : ("p", "players"));
        }

        if (scope.SeeksPlayers)
        {
            // SeeksPlayers moves players to the front, so it becomes the lead that every other
            // table joins to.
            var players = tables.FindIndex(table => table.Alias == "p");
            if (players > 0)
            {
                var found = tables[players];
                tables.RemoveAt(players);
                tables.Insert(0, found);
            }
        }

        // For example, a scope flagging Filter and Player gives " FROM player_filter f JOIN
        // players p ON p.UniqueId = f.UniqueId". Lead tells the caller which alias's UniqueId to
        // select.
        var sql = new StringBuilder(" FROM ")
            .Append(tables[0].Relation).Append(' ').Append(tables[0].Alias);
        for (var i = 1; i < tables.Count; i++)
        {
            sql.Append(" JOIN ").Append(tables[i].Relation).Append(' ').Append(tables[i].Alias)
               .Append(" ON ").Append(tables[i].Alias).Append(".UniqueId = ").Append(tables[0].Alias).Append(".UniqueId");
        }

        return new FromClause(sql.ToString(), tables[0].Alias);
    }

    private string BuildIdsSql(
        IReadOnlyList<SortSpec> sort, bool projected, FilterScope scope, string where)
    {
        // Only a sort the narrow filter table serves on its own is led by
        // that table; every other sort or filter takes one pass over the
        // wide player rows.
        var sortScope = new FilterScope
        {
            TacticalFitSql = scope.TacticalFitSql,
            Pair = scope.Pair,
        };
        // The sort is resolved into its own scope, so its table needs are known before choosing
        // between the narrow and wide plans.
        var orderBy = BuildOrderBy(sort, projected, sortScope);
        if (sortScope.TacticalFit)
        {
            scope.TacticalFit = true;
            scope.Player = true;
        }
        // The narrow plan runs only when the filter table exists and the sort can be served by
        // narrow tables alone. The sort's flags are merged in and the filter table is forced.
        if (_filterColumns.Count > 0 && sortScope.NarrowOnly)
        {
            scope.Filter = scope.Filter || sortScope.Filter;
            scope.ProjectionFilter = scope.ProjectionFilter || sortScope.ProjectionFilter;
            scope.Filter = true;
        }
        else
        {
            // On the wide plan, the ORDER BY is rebuilt over the p and j aliases, and the where
            // text is reused unchanged. $take and $skip are named parameters that the caller binds
            // for paging.
            var wideFrom = BuildFrom(scope, projected, wideRows: true);
            return $"SELECT p.UniqueId{wideFrom.Sql}{where}" +
                   $"{BuildWideOrderBy(sort, projected, scope)} LIMIT $take OFFSET $skip;";
        }

        var from = BuildFrom(scope.LedByFilter(), projected, wideRows: false);
        return $"SELECT {from.Lead}.UniqueId{from.Sql}{where}{orderBy}" +
               " LIMIT $take OFFSET $skip;";
    }

    private string BuildRowsSql(
        IReadOnlyList<long> uids, bool projected, IReadOnlyCollection<string>? columns,
        string? tacticalFitSql = null, PairAverageSpec? pair = null)
    {
        // Rows always come from players, with projection values from an inner join when projected
        // is true.
        var from = new StringBuilder(" FROM players p");
        if (projected)
        {
            from.Append(" JOIN player_projection j ON j.UniqueId = p.UniqueId");
        }

        // The tactical join is a LEFT JOIN so players without a tactical row stay in the result.
        // It is added only when all columns are requested or at least one tactical column is.
        var joinTactical = tacticalFitSql != null && (columns == null || columns.Any(c => TacticalFitSql.Columns.Contains(c, StringComparer.OrdinalIgnoreCase)));
        if (joinTactical)
        {
            from.Append(" LEFT JOIN ").Append(tacticalFitSql).Append(' ').Append(TacticalFitAlias)
                .Append(" ON ").Append(TacticalFitAlias).Append(".UniqueId = p.UniqueId");
        }
        string? peakJoined = null;
        // When projected is true, Peak columns reuse j. Otherwise, a LEFT JOIN under PeakJoinAlias
        // lets SelectList read them directly instead of through a per-row subquery.
        if (SupportsProjectedAttributes && (columns == null || columns.Any(IsPeakColumn)))
        {
            if (projected)
            {
                peakJoined = "j";
            }
            else
            {
                peakJoined = PeakJoinAlias;
                from.Append(" LEFT JOIN player_projection ").Append(PeakJoinAlias)
                    .Append(" ON ").Append(PeakJoinAlias).Append(".UniqueId = p.UniqueId");
            }
        }

        // Ids are inlined as invariant-culture integer literals.
        return $"SELECT {SelectList(projected, columns, joinTactical, pair, peakJoined)}" +
               $"{from} WHERE p.UniqueId IN " +
               $"({string.Join(", ", uids.Select(uid => uid.ToString(CultureInfo.InvariantCulture)))});";
    }

    private string BuildWideOrderBy(IReadOnlyList<SortSpec> sort, bool projected, FilterScope scope)
    {
        if (sort.Count == 0)
        {
            // With no sort given, the highest CurrentAbility comes first.
            return " ORDER BY p.CurrentAbility DESC, p.UniqueId";
        }

        var orderBy = new StringBuilder(" ORDER BY ");
        for (var i = 0; i < sort.Count; i++)
        {
            if (i > 0)
            {
                orderBy.Append(", ");
            }

            // A tactical column sorts by a constant NULL when the tactical relation is not joined.
            // Pair formulas resolve their terms through Column, and any other name resolves
            // directly through Column.
            var source = TacticalFitSql.Columns.Contains(sort[i].Column, StringComparer.OrdinalIgnoreCase)
                ? (scope.TacticalFit ? "tf." + sort[i].Column : "NULL")
                : (PairAverage(sort[i].Column, scope.Pair, c => Column(c, projected)) ?? Column(sort[i].Column, projected));
            orderBy.Append(source)
                .Append(sort[i].Descending ? " DESC" : " ASC");
        }
        // UniqueId is always the final key, so rows with equal sort values keep a stable order
        // across LIMIT/OFFSET pages.
        return orderBy.Append(", p.UniqueId").ToString();
    }
}
