/*
 * Turns a PlayerFilter into a parameterised DuckDB WHERE clause and an ORDER BY, binds the
 * collected parameters to a command, and maps reader rows back onto PlayerRow. BuildWhere appends
 * named values to a caller-owned parameter list. It also records on a shared FilterScope which
 * sources the query needs (p, f, tactical fit, pair average). BuildOrderBy and Key receive that
 * same scope object. BuildOrdinalMap is built once per reader and Materialise uses it for every
 * row. The season-review readers run their own aggregate queries on the career tables and return
 * an empty list when the inputs are empty or a required column is absent.
 */
using System.Data.Common;
using System.Text;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Auth;
using IxreVia.Contracts.SeasonReview;

namespace FMPlayerDb;

/// <summary>Reads players out of the DuckDB file.</summary>
public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>
    /// Returns either an empty string or " WHERE " followed by predicates joined with AND. Caller
    /// text and numbers go into parameters as named pairs; unique ids and trait masks are numeric
    /// and written inline. The scope is mutated as a side effect: Filter, Player and SeeksPlayers
    /// flags plus TacticalFitSql and Pair tell the caller what to join. Column-driven filters
    /// forward projected to FilterSource and RequireReadable, while most fixed filters pass false.
    /// </summary>
    private string BuildWhere(
        PlayerFilter filter,
        List<(string Name, object? Value)> parameters,
        bool projected,
        FilterScope scope)
    {
        // Each entry is one complete predicate; they are only combined at the return.
        var clauses = new List<string>();

        var tacticalFit = filter.TacticalFit;
        // Tactical-fit SQL is built only for position keys TacticalFitSql supports. Otherwise
        // scope.TacticalFitSql is not set here, and the MinTacticalFit clause at the end, which
        // requires it, is skipped.
        if (tacticalFit is not null && TacticalFitSql.Supports(tacticalFit.PositionKey))
        {
            scope.TacticalFitSql = TacticalFitSql.Build(
                tacticalFit, _hasRoleRatings, _hasMatchExposure,
                tacticalFit.TacticIndex is { } tacticIndex ? ReadTactic(tacticIndex) : null,
                _hasTrainingRecords);
        }
        // Stored on the scope whether or not any other filter is present.
        scope.Pair = ValidPairAverage(filter.PairAverage);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Escapes the LIKE wildcards so a typed "%" or "_" matches itself, pairing with ESCAPE
            // '\' in the clauses. For example "O_Neil" becomes "O\_Neil", so $search is "O\_Neil%"
            // and $searchAny is "%O\_Neil%".
            var escapedSearch = filter.Search.Trim()
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            // Name and Surname are prefix matches; FullBirthName uses the substring form.
            parameters.Add(("$search", escapedSearch + "%"));
            parameters.Add(("$searchAny", $"%{escapedSearch}%"));
            if (_hasNamesTable)
            {
                // When filter columns exist the UniqueId test is written against f, otherwise
                // against p, and the matching scope flag marks which source the query must
                // include.
                var alias = _filterColumns.Count > 0 ? "f" : "p";
                if (alias == "f")
                {
                    scope.Filter = true;
                }
                else
                {
                    scope.Player = true;
                }
                clauses.Add($"{alias}.UniqueId IN (SELECT UniqueId FROM player_names WHERE Name LIKE $search ESCAPE '\\' OR Surname LIKE $search ESCAPE '\\' OR FullBirthName LIKE $searchAny ESCAPE '\\')");
            }
            else
            {
                // Without a names table the name columns are read straight from p, so SeeksPlayers
                // is raised along with Player.
                scope.SeeksPlayers = scope.Player = true;
                clauses.Add("(p.Name LIKE $search ESCAPE '\\' OR p.Surname LIKE $search ESCAPE '\\' " +
                            "OR p.FullBirthName LIKE $searchAny ESCAPE '\\')");
            }
        }

        if (!string.IsNullOrWhiteSpace(filter.Club))
        {
            var escapedClub = filter.Club.Trim()
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            parameters.Add(("$club", escapedClub + "%"));
            parameters.Add(("$clubAny", $"%{escapedClub}%"));
            // Club code is a prefix match and ClubName a substring match, both on p.
            scope.SeeksPlayers = scope.Player = true;
            clauses.Add("(p.Club LIKE $club ESCAPE '\\' OR p.ClubName LIKE $clubAny ESCAPE '\\')");
        }

        // Name or club search. Always on p: the club name only lives in the players file.
        if (!string.IsNullOrWhiteSpace(filter.NameOrClub))
        {
            // Same wildcard escaping as the name search, giving "$quick" (prefix) and "$quickAny"
            // (substring).
            var quick = filter.NameOrClub.Trim().Replace("%", "\\%").Replace("_", "\\_");
            parameters.Add(("$quick", quick + "%"));
            parameters.Add(("$quickAny", $"%{quick}%"));
            scope.Player = true;
            var nameMatch = _hasNamesTable
                ? "p.UniqueId IN (SELECT UniqueId FROM player_names WHERE Name LIKE $quick ESCAPE '\\' " +
                  "OR Surname LIKE $quick ESCAPE '\\' OR FullBirthName LIKE $quickAny ESCAPE '\\')"
                : "p.Name LIKE $quick ESCAPE '\\' OR p.Surname LIKE $quick ESCAPE '\\' OR p.FullBirthName LIKE $quickAny ESCAPE '\\'";
            clauses.Add($"({nameMatch} OR p.Club LIKE $quick ESCAPE '\\' OR p.ClubName LIKE $quickAny ESCAPE '\\')");
        }

        // Both clauses must hold. ClubId = 0 is required, and the row must also either carry a
        // ClubSource or lie outside a loaded league.
        if (filter.HasNoClub)
        {
            clauses.Add($"{FilterSource("ClubId", false, scope)} = 0");
            clauses.Add($"({FilterSource("ClubSource", false, scope)} IS NOT NULL" +
                        $" OR {FilterSource("IsInLoadedLeague", false, scope)} = 0)");
        }

        // AddRange derives parameter names from the column, such as $AgeMin and $AgeMax. Each
        // column appears once here, so the names cannot clash; only Height forwards projected.
        AddRange(clauses, parameters, scope, "Age", filter.Age);
        AddRange(clauses, parameters, scope, nameof(PlayerRow.CurrentAbility), filter.CurrentAbility);
        AddRange(clauses, parameters, scope, nameof(PlayerRow.PotentialAbility), filter.PotentialAbility);
        AddRange(clauses, parameters, scope, "HeightCm", filter.Height, projected);
        AddRange(clauses, parameters, scope, "WageGbpPerWeek", filter.Wage);
        AddRange(clauses, parameters, scope, nameof(PlayerRow.AskingPriceGbp), filter.AskingPrice);
        AddRange(clauses, parameters, scope, "CurrentReputation", filter.CurrentReputation);
        AddRange(clauses, parameters, scope, "WorldReputation", filter.WorldReputation);
        if (filter.NationId.HasValue)
        {
            parameters.Add(("$nation", filter.NationId.Value));
            clauses.Add($"{FilterSource(nameof(PlayerRow.NationId), false, scope)} = $nation");
        }
        if (filter.IsGoalkeeper.HasValue)
        {
            // Booleans are compared as 0/1 integers, not SQL booleans.
            parameters.Add(("$gk", filter.IsGoalkeeper.Value ? 1 : 0));
            clauses.Add($"{FilterSource(nameof(PlayerRow.IsGoalkeeper), false, scope)} = $gk");
        }
        // True selects NewgenSql, false its negation. ConfirmedNewgensOnly adds its clause only
        // when IsNewgen is true and is otherwise ignored.
        if (filter.IsNewgen.HasValue)
        {
            scope.Player = true;
            clauses.Add(filter.IsNewgen.Value
                ? NewgenSql
                : $"NOT {NewgenSql}");
            if (filter.IsNewgen.Value && filter.ConfirmedNewgensOnly)
            {
                clauses.Add(ConfirmedNewgenSql);
            }
        }
        // The ids travel as one comma-joined string parameter that SQL splits and casts back to
        // BIGINT, so the parameter count does not grow with the list. For example {5, 9} becomes
        // "5,9". The filter is skipped when the players table has no HolderId.
        if (filter.SeenHolderIds is { Count: > 0 } && _playerColumns.Contains("HolderId"))
        {
            scope.Player = true;
            parameters.Add(("$seenHolders", string.Join(',', filter.SeenHolderIds)));
            clauses.Add("p.HolderId NOT IN (SELECT CAST(unnest(string_split($seenHolders, ',')) AS BIGINT))");
        }
        // Keeps only holders whose id is above the watermark. Like the seen-holders filter, it is
        // dropped when HolderId is absent.
        if (filter.NewAfterHolderId is { } holderWatermark && _playerColumns.Contains("HolderId"))
        {
            scope.Player = true;
            parameters.Add(("$afterHolder", holderWatermark));
            clauses.Add("p.HolderId > $afterHolder");
        }
        if (filter.Gender.HasValue)
        {
            parameters.Add(("$gender", filter.Gender.Value));
            clauses.Add($"{FilterSource(nameof(PlayerRow.Gender), false, scope)} = $gender");
        }
        if (filter.IsInLoadedLeague.HasValue)
        {
            parameters.Add(("$loaded", filter.IsInLoadedLeague.Value ? 1 : 0));
            clauses.Add($"{FilterSource(nameof(PlayerRow.IsInLoadedLeague), false, scope)} = $loaded");
        }
        // A null list adds no clause. A non-empty list is written inline, for example [3, 7] gives
        // "UniqueId IN (3, 7)" on the chosen alias.
        if (filter.UniqueIds is { } matchedIds)
        {
            // Empty list: the text search hit nobody, so force a zero-row result, not an
            // unfiltered page.
            var alias = _filterColumns.Count > 0 ? "f" : "p";
            if (alias == "f")
            {
                scope.Filter = true;
            }
            else
            {
                scope.Player = true;
            }
            clauses.Add(
                matchedIds.Count == 0
                    ? "0"
                    : $"{alias}.UniqueId IN ({string.Join(", ", matchedIds)})");
        }
        // The Scouted set — every player any scout has reported on.
        if (filter.ScoutedOnly)
        {
            // Uses the same f-or-p alias choice as the other UniqueId filters, with ScoutedIdsSql
            // supplying the subquery.
            var alias = _filterColumns.Count > 0 ? "f" : "p";
            if (alias == "f")
            {
                scope.Filter = true;
            }
            else
            {
                scope.Player = true;
            }
            clauses.Add($"{alias}.UniqueId IN ({ScoutedIdsSql()})");
        }
        // A caller who may not project any player is limited to its own squad.
        if (projected && !Entitlements.ProjectAnyPlayer)
        {
            // Applies only when projected is true; unprojected queries are not narrowed to the
            // squad here.
            var alias = _filterColumns.Count > 0 ? "f" : "p";
            if (alias == "f")
            {
                scope.Filter = true;
            }
            else
            {
                scope.Player = true;
            }
            clauses.Add($"{alias}.UniqueId IN ({SquadIdList()})");
        }

        // One counter serves every column-driven loop below, so generated names stay unique across
        // prefixes. For example, two MinPositions then one AnyPositions give $min0, $min1, $any2.
        var parameterIndex = 0;
        foreach (var (column, minimum) in filter.MinPositions.Concat(filter.MinAttributes))
        {
            // The column name is spliced into SQL through FilterSource, so it must appear in
            // KnownColumns first. An unknown name throws before any clause for it is added.
            if (!KnownColumns.Contains(column))
            {
                throw new ArgumentException($"Unknown filter column '{column}'.", nameof(filter));
            }
            RequireReadable(column, projected);
            var parameterName = $"$min{parameterIndex++}";
            parameters.Add((parameterName, minimum));
            clauses.Add($"{FilterSource(column, projected, scope)} >= {parameterName}");
        }

        // At least one listed position must reach its minimum. The OR group is parenthesised so it
        // ANDs with the rest as one predicate. An empty list adds nothing.
        if (filter.AnyPositions.Count > 0)
        {
            var positionClauses = new List<string>(filter.AnyPositions.Count);
            foreach (var (column, minimum) in filter.AnyPositions)
            {
                if (!KnownColumns.Contains(column))
                {
                    throw new ArgumentException($"Unknown filter column '{column}'.", nameof(filter));
                }
                RequireReadable(column, projected);
                var parameterName = $"$any{parameterIndex++}";
                parameters.Add((parameterName, minimum));
                positionClauses.Add($"{FilterSource(column, projected, scope)} >= {parameterName}");
            }
            clauses.Add($"({string.Join(" OR ", positionClauses)})");
        }

        // Either bound may be absent. Both bounds give two clauses with consecutive names, for
        // example $range4 for >= and $range5 for <=.
        foreach (var (column, range) in filter.AttributeRanges)
        {
            if (!KnownColumns.Contains(column))
            {
                throw new ArgumentException($"Unknown filter column '{column}'.", nameof(filter));
            }
            RequireReadable(column, projected);
            if (range.Min is { } minimum)
            {
                var parameterName = $"$range{parameterIndex++}";
                parameters.Add((parameterName, minimum));
                clauses.Add($"{FilterSource(column, projected, scope)} >= {parameterName}");
            }
            if (range.Max is { } maximum)
            {
                var parameterName = $"$range{parameterIndex++}";
                parameters.Add((parameterName, maximum));
                clauses.Add($"{FilterSource(column, projected, scope)} <= {parameterName}");
            }
        }

        // Same OR-group shape as AnyPositions, for any known column.
        if (filter.AnyColumnMinimums.Count > 0)
        {
            var columnClauses = new List<string>(filter.AnyColumnMinimums.Count);
            foreach (var (column, minimum) in filter.AnyColumnMinimums)
            {
                if (!KnownColumns.Contains(column))
                {
                    throw new ArgumentException($"Unknown filter column '{column}'.", nameof(filter));
                }
                RequireReadable(column, projected);
                var parameterName = $"$anyMin{parameterIndex++}";
                parameters.Add((parameterName, minimum));
                columnClauses.Add($"{FilterSource(column, projected, scope)} >= {parameterName}");
            }
            clauses.Add($"({string.Join(" OR ", columnClauses)})");
        }

        // Each listed column must be non-null; the columns are validated the same way as the
        // minimum filters.
        foreach (var column in filter.NotNullColumns)
        {
            if (!KnownColumns.Contains(column))
            {
                throw new ArgumentException($"Unknown filter column '{column}'.", nameof(filter));
            }
            RequireReadable(column, projected);
            clauses.Add($"{FilterSource(column, projected, scope)} IS NOT NULL");
        }

        foreach (var bit in filter.RequiredTraitBits)
        {
            // TraitMask is tested against a 64-bit literal, so bits outside 0–63 are rejected. Bit
            // 3 writes "& 8". Bit 63 writes long.MinValue, -9223372036854775808. Each bit is its
            // own clause, so every required bit must be set.
            if (bit is < 0 or > 63)
            {
                throw new ArgumentOutOfRangeException(nameof(filter), $"Trait bit {bit} is out of range.");
            }
            clauses.Add($"({FilterSource("TraitMask", false, scope)} & {1L << bit}) <> 0");
        }

        // A rank at or below the limit passes. When the column is not stored, the literal FALSE
        // empties the result.
        if (filter.MaxSquadFitRank is { } maxSquadFitRank)
        {
            if (HasStoredColumn(nameof(PlayerRow.SquadFitRank)))
            {
                parameters.Add(("$squadFitRank", maxSquadFitRank));
                clauses.Add($"{FilterSource(nameof(PlayerRow.SquadFitRank), false, scope)} <= $squadFitRank");
            }
            else
            {
                // No squad rank means no selected-team source to rank against.
                clauses.Add("FALSE");
            }
        }

        if (filter.JoinLikelihoodBands.Count > 0)
        {
            // No precomputed column means nothing to rank against: zero rows,
            // not every player — same rule as an empty unique ids list.
            var bandColumn = JoinLikelihoodColumns.BandFor(filter.JoinLikelihoodKind);
            // BandFor picks the stored column for the kind. StoredValuesFor expands each requested
            // band into its stored spellings. Duplicates are dropped case-insensitively, and both
            // sides are lowered, so matching ignores case.
            if (HasStoredColumn(bandColumn))
            {
                var bandNames = new List<string>(filter.JoinLikelihoodBands.Count);
                foreach (var band in filter.JoinLikelihoodBands.SelectMany(JoinLikelihoodColumns.StoredValuesFor).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var parameterName = $"$band{parameterIndex++}";
                    parameters.Add((parameterName, band.ToLowerInvariant()));
                    bandNames.Add(parameterName);
                }
                clauses.Add($"lower({FilterSource(bandColumn, false, scope)}) IN ({string.Join(", ", bandNames)})");
            }
            else
            {
                clauses.Add("FALSE");
            }
        }

        if (filter.WorkPermitStatuses.Count > 0)
        {
            // Same shape as the band filter: values are de-duplicated, lowered and matched against
            // lower(column).
            if (HasStoredColumn("WorkPermitStatus"))
            {
                var statusNames = new List<string>(filter.WorkPermitStatuses.Count);
                foreach (var status in filter.WorkPermitStatuses.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var parameterName = $"$permit{parameterIndex++}";
                    parameters.Add((parameterName, status.ToLowerInvariant()));
                    statusNames.Add(parameterName);
                }
                clauses.Add($"lower({FilterSource("WorkPermitStatus", false, scope)}) IN ({string.Join(", ", statusNames)})");
            }
            else
            {
                // No status means no permit facts to match: zero rows, not every player.
                clauses.Add("FALSE");
            }
        }

        // Unlike squad rank, band and permit, a missing tactical-fit source makes this filter a
        // no-op rather than FALSE.
        if (filter.MinTacticalFit is { } minTacticalFit && scope.TacticalFitSql is { })
        {
            parameters.Add(("$minTacticalFit", minTacticalFit));
            clauses.Add($"{FilterSource(nameof(PlayerRow.TacticalFitHigh), false, scope)} >= $minTacticalFit");
        }

        // The leading space lets the result be appended directly to the query text, for example "
        // WHERE a AND b".
        return clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses);
    }

    /// <summary>
    /// Does nothing when both bounds are null, so FilterSource is not called and the scope is
    /// untouched. For column "Age" with Min 18, it adds $AgeMin = 18 and "… &gt;= $AgeMin".
    /// </summary>
    private void AddRange(
        List<string> clauses,
        List<(string Name, object? Value)> parameters,
        FilterScope scope,
        string column,
        ValueRange range,
        bool projected = false)
    {
        if (range.Min is null && range.Max is null)
        {
            return;
        }
        var expression = FilterSource(column, projected, scope);
        if (range.Min is { } minimum)
        {
            var parameterName = $"${column}Min";
            parameters.Add((parameterName, minimum));
            clauses.Add($"{expression} >= {parameterName}");
        }
        if (range.Max is { } maximum)
        {
            var parameterName = $"${column}Max";
            parameters.Add((parameterName, maximum));
            clauses.Add($"{expression} <= {parameterName}");
        }
    }

    /// <summary>
    /// With no sort specs it orders by CurrentAbility descending. Every order ends with UniqueId on
    /// the Key alias, so rows with equal sort values always come back in a fixed order. Sort
    /// columns pass the same KnownColumns and RequireReadable checks as filters.
    /// </summary>
    private string BuildOrderBy(IReadOnlyList<SortSpec> sort, bool projected, FilterScope scope)
    {
        if (sort.Count == 0)
        {
            var defaultSource = FilterSource(nameof(PlayerRow.CurrentAbility), false, scope);
            return $" ORDER BY {defaultSource} DESC, {Key(scope)}.UniqueId";
        }
        var builder = new StringBuilder(" ORDER BY ");
        for (var index = 0; index < sort.Count; index++)
        {
            if (!KnownColumns.Contains(sort[index].Column))
            {
                throw new ArgumentException($"Unknown sort column '{sort[index].Column}'.", nameof(sort));
            }
            RequireReadable(sort[index].Column, projected);
            if (index > 0)
            {
                builder.Append(", ");
            }
            builder.Append(FilterSource(sort[index].Column, projected, scope));
            builder.Append(sort[index].Descending ? " DESC" : " ASC");
        }
        return builder.Append(", ").Append(Key(scope)).Append(".UniqueId").ToString();
    }

    /// <summary>
    /// Picks f only when the scope is NarrowOnly and filter columns exist; otherwise p.
    /// </summary>
    private string Key(FilterScope scope) =>
        scope.NarrowOnly && _filterColumns.Count > 0 ? "f" : "p";

    /// <summary>
    /// Names keep the "$" prefix exactly as written in the SQL, since DuckParameters.AddNamed
    /// receives them unchanged.
    /// </summary>
    private static void Bind(DbCommand command, List<(string Name, object? Value)> parameters)
    {
        foreach (var (name, value) in parameters)
        {
            DuckParameters.AddNamed(command.Parameters, name, value);
        }
    }

    /// <summary>
    /// Builds an array aligned with Properties that gives each property's reader ordinal, matched
    /// by name ignoring case. If two fields share a name, the later ordinal wins.
    /// </summary>
    private int[] BuildOrdinalMap(DbDataReader reader, bool projected = false)
    {
        var fields = new Dictionary<string, int>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            fields[reader.GetName(ordinal)] = ordinal;
        }
        // When WithholdsValueRank(projected) is true, value-rank columns are forced to -1 even if
        // the reader has them, so Materialise leaves those properties at their defaults.
        var withholdValueRank = WithholdsValueRank(projected);
        // A column with no such field becomes -1, which Materialise treats as "skip, leave default".
        var map = new int[Properties.Length];
        for (var index = 0; index < Properties.Length; index++)
        {
            var propertyName = Properties[index].Name;
            if (withholdValueRank && MatchEngineScoreColumns.ValueRankColumns.Contains(propertyName))
            {
                map[index] = -1;
                continue;
            }

            map[index] = fields.TryGetValue(propertyName, out var ordinal) ? ordinal : -1;
        }
        return map;
    }

    /// <summary>
    /// A fresh PlayerRow is filled property by property, using the ordinal map; -1 entries are
    /// skipped.
    /// </summary>
    private static PlayerRow Materialise(DbDataReader reader, int[] map)
    {
        var row = new PlayerRow();
        for (var index = 0; index < Properties.Length; index++)
        {
            var ordinal = map[index];
            if (ordinal < 0)
            {
                continue;
            }
            var property = Properties[index];
            if (reader.IsDBNull(ordinal))
            {
                // Null-mapping value types into a non-nullable property would throw; leave the default.
                if (Nullable.GetUnderlyingType(property.PropertyType) is not null
                    || !property.PropertyType.IsValueType)
                {
                    // Only Nullable<T> and reference-type properties get an explicit null. Plain
                    // value types keep their default, for example 0 for an int.
                    property.SetValue(row, null);
                }
                continue;
            }
            var underlying = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var raw = reader.GetValue(ordinal);
            // DuckDB numeric types can come back as differing integer/float widths;
            // normalise through DuckValues.
            object? value;
            if (underlying == typeof(string))
            {
                value = DuckValues.String(raw);
            }
            else if (underlying == typeof(bool))
            {
                value = DuckValues.Boolean(raw);
            }
            else if (underlying == typeof(long))
            {
                value = DuckValues.Int64(raw);
            }
            else if (underlying == typeof(int))
            {
                value = DuckValues.Int32(raw);
            }
            else if (underlying == typeof(double))
            {
                value = DuckValues.Double(raw);
            }
            else if (underlying == typeof(float))
            {
                // Floats are read as doubles and then narrowed.
                value = (float)DuckValues.Double(raw);
            }
            else
            {
                // Other types are assigned unconverted, so the reader's value must already fit the
                // property type or SetValue throws.
                value = raw;
            }
            property.SetValue(row, value);
        }
        // Runs after every property is set. The flag says whether the newgen column was in the
        // result.
        ApplyNewgenBands(row, map[NewgenProperty] >= 0);
        return row;
    }

    /// <summary>
    /// The class owns the connection, and disposing it closes the connection.
    /// </summary>
    public void Dispose() => _connection.Dispose();

    // ---------------------------------------------------------------------
    // Season review reads from the open career file.
    // ---------------------------------------------------------------------

    /// <summary>Per-season workload for the given players, from <c>player_season_stats</c>.</summary>
    /// <remarks>
    /// Aggregated to one row per player-season: a transferring player appears under both clubs and the
    /// page reads them as one season. The club is taken from wherever the most minutes were played.
    /// </remarks>
    public IReadOnlyList<SeasonStatLine> ReadSeasonLines(
        IReadOnlyCollection<long> uniqueIds, IReadOnlyCollection<string> seasons)
    {
        // Returns an empty list when no ids, no seasons, or no Minutes column exists.
        var columns = DuckCareer.Columns(_connection, "player_season_stats");
        if (uniqueIds.Count == 0 || seasons.Count == 0 || !columns.Contains("Minutes"))
        {
            return Array.Empty<SeasonStatLine>();
        }
        // Minutes-weighted, counting only the minutes of rows that carry a rating.
        var rating = columns.Contains("AverageRatingX100")
            ? "CAST(ROUND(SUM(s.AverageRatingX100 * s.Minutes) / NULLIF(SUM(CASE WHEN s.AverageRatingX100 IS NOT NULL THEN s.Minutes END), 0)) AS INTEGER)"
            : "NULL";
        // The division name comes from the competitions table, when the file has one.
        var hasDivisions = columns.Contains("DivisionId") && DuckCareer.TableExists(_connection, "competitions");
        // arg_max takes the value from the row with the most minutes. The typed NULL keeps the
        // column BIGINT when there are no divisions.
        var division = hasDivisions ? "arg_max(s.DivisionId, s.Minutes)" : "CAST(NULL AS BIGINT)";
        var divisionName = hasDivisions
            ? "(SELECT c.Name FROM competitions c WHERE c.Id = t.DivisionId)"
            : "NULL";

        using var command = _connection.CreateCommand();
        // Only ScopeKey 'overall' rows count. Grouping by player and season sums counts across
        // clubs. For example, 10 apps and 900 minutes at A plus 5 apps and 400 minutes at B give
        // 15 apps and 1300 minutes, with A as the club. For the rating, 700 over 90 minutes and
        // 650 over 30 minutes give (63000 + 19500) / 120 = 687.5, rounded to 688. NULLIF yields a
        // null rating when no minutes carry a rating.
        command.CommandText = $@"WITH t AS (
    SELECT s.PlayerUniqueId, s.Season,
           arg_max(s.ClubId, s.Minutes) AS ClubId, arg_max(s.ClubName, s.Minutes) AS ClubName, {division} AS DivisionId,
           SUM(COALESCE(s.Starts, 0) + COALESCE(s.SubAppearances, 0)) AS Apps, SUM(COALESCE(s.Minutes, 0)) AS Minutes,
           SUM(COALESCE(s.Goals, 0)) AS Goals, SUM(COALESCE(s.Assists, 0)) AS Assists, {rating} AS Rating
    FROM player_season_stats s
    WHERE s.ScopeKey = 'overall' AND s.PlayerUniqueId IN ({Ids(uniqueIds)}) AND s.Season IN ({Labels(seasons)})
    GROUP BY s.PlayerUniqueId, s.Season)
SELECT t.PlayerUniqueId, t.Season, t.ClubId, t.ClubName, {divisionName}, t.Apps, t.Minutes, t.Goals, t.Assists, t.Rating
FROM t;";
        var lines = new List<SeasonStatLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals follow the SELECT order, so reordering the SQL columns must be matched
            // here. Only club id, club name, division name and rating may be null.
            lines.Add(new SeasonStatLine(
                DuckValues.Int64(reader.GetValue(0)),
                DuckValues.String(reader.GetValue(1)),
                reader.IsDBNull(2) ? null : DuckValues.Int64(reader.GetValue(2)),
                reader.IsDBNull(3) ? null : DuckValues.String(reader.GetValue(3)),
                reader.IsDBNull(4) ? null : DuckValues.String(reader.GetValue(4)),
                DuckValues.Int32(reader.GetValue(5)),
                DuckValues.Int32(reader.GetValue(6)),
                DuckValues.Int32(reader.GetValue(7)),
                DuckValues.Int32(reader.GetValue(8)),
                reader.IsDBNull(9) ? null : DuckValues.Int32(reader.GetValue(9))));
        }
        return lines;
    }

    /// <summary>
    /// Per-season ability for the given players, from <c>player_season_attributes</c>.
    /// </summary>
    /// <remarks>One row per player-season; the highest current ability recorded in the season is the
    /// figure.</remarks>
    public IReadOnlyList<SeasonAbilityLine> ReadSeasonAbility(
        IReadOnlyCollection<long> uniqueIds, IReadOnlyCollection<string> seasons)
    {
        // Returns empty when no ids, no seasons, or no CurrentAbility column exists. Rows with
        // null ability are dropped before grouping. Age is the season's maximum, or null when
        // there is no Age column.
        var columns = DuckCareer.Columns(_connection, "player_season_attributes");
        if (uniqueIds.Count == 0 || seasons.Count == 0 || !columns.Contains("CurrentAbility"))
        {
            return Array.Empty<SeasonAbilityLine>();
        }
        var age = columns.Contains("Age") ? "MAX(a.Age)" : "NULL";
        using var command = _connection.CreateCommand();
        command.CommandText = $@"SELECT a.PlayerUniqueId, a.Season, MAX(a.CurrentAbility), {age}
FROM player_season_attributes a
WHERE a.CurrentAbility IS NOT NULL AND a.PlayerUniqueId IN ({Ids(uniqueIds)}) AND a.Season IN ({Labels(seasons)})
GROUP BY a.PlayerUniqueId, a.Season;";
        var lines = new List<SeasonAbilityLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lines.Add(new SeasonAbilityLine(
                DuckValues.Int64(reader.GetValue(0)),
                DuckValues.String(reader.GetValue(1)),
                DuckValues.Int32(reader.GetValue(2)),
                reader.IsDBNull(3) ? null : DuckValues.Int32(reader.GetValue(3))));
        }
        return lines;
    }

    /// <summary>Each player's starting current ability and the first game date they were seen.</summary>
    public IReadOnlyList<StartingAbilityLine> ReadStartingAbility(IReadOnlyCollection<long> uniqueIds)
    {
        var playerColumns = DuckCareer.Columns(_connection, "players");
        var holderColumns = DuckCareer.Columns(_connection, "player_holders");
        if (uniqueIds.Count == 0 || !playerColumns.Contains("StartingCurrentAbility")
            || !holderColumns.Contains("FirstSeenGameDate"))
        {
            return Array.Empty<StartingAbilityLine>();
        }
        // When both tables have HolderId, only the holder row matching the player's HolderId
        // joins. Otherwise every holder row for that UniqueId joins, and the earliest
        // FirstSeenGameDate is taken.
        var joinHolder = playerColumns.Contains("HolderId") && holderColumns.Contains("HolderId")
            ? "AND h.HolderId = p.HolderId" : "";
        using var command = _connection.CreateCommand();
        command.CommandText = $@"SELECT p.UniqueId, p.StartingCurrentAbility, MIN(h.FirstSeenGameDate)
FROM players p
JOIN player_holders h ON h.UniqueId = p.UniqueId {joinHolder}
WHERE p.StartingCurrentAbility IS NOT NULL AND p.UniqueId IN ({Ids(uniqueIds)})
GROUP BY p.UniqueId, p.StartingCurrentAbility;";
        var lines = new List<StartingAbilityLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // MIN over all-null dates yields null, and such players are left out of the result.
            if (reader.IsDBNull(2))
            {
                continue;
            }
            lines.Add(new StartingAbilityLine(
                DuckValues.Int64(reader.GetValue(0)),
                DuckValues.Int32(reader.GetValue(1)),
                reader.GetValue(2) switch
                {
                    DateOnly date => date,
                    DateTime dateTime => DateOnly.FromDateTime(dateTime),
                    var other => DateOnly.Parse(Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture)!,
                        System.Globalization.CultureInfo.InvariantCulture),
                }));
        }
        return lines;
    }
}
