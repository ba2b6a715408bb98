namespace FMPlayerDb;

public sealed partial class PlayerQuery : IDisposable {

    sealed partial record Schema;

    readonly record struct SchemaKey(string CareerAlias, string SaveAlias);

    readonly record struct FromClause(string Sql, string Lead);

    sealed class FilterScope {
        // Which columns a filter may reference.
        public bool Player;
        public bool Projection;
        public bool Filter;
        public bool ProjectionFilter;

        public bool SeeksPlayers;

        public bool NarrowOnly => !Player && !Projection && !SeeksPlayers;
        public FilterScope LedByFilter() => new() {
            Player = Player, Projection = Projection, Filter = true,
            ProjectionFilter = ProjectionFilter,
            TacticalFitSql = TacticalFitSql, TacticalFit = TacticalFit, Pair = Pair,
        };

        public string? TacticalFitSql;
        public bool TacticalFit;
        public IxreVia.Contracts.PairAverageSpec? Pair;
    }

    /// <summary>
    /// One row of integers per player, keyed by UniqueId, in the order the columns were given.
    /// Exposed through <see cref="RowsInt"/>.
    /// </summary>
    public readonly record struct IntVectorRow(long UniqueId, long[] Values)
    {
        /// <summary>A row read as nullable integers, NULL carried as 0.</summary>
        public IntVectorRow(long uniqueId, int?[] values) : this(uniqueId, Array.ConvertAll(values, v => (long)(v ?? 0))) { }
    }

    /// <summary>
    /// Streams one row per player: its UniqueId and each requested column as an integer
    /// (NULL becomes 0). When projected values are asked for and not every player may be
    /// projected, only the squad's players are returned. The point is the transport: one
    /// round trip, integers, and a stream the server can produce without materializing
    /// anything - which is why only integer columns exist here.
    /// </summary>
    public IEnumerable<IntVectorRow> RowsInt(IReadOnlyList<string> columns, bool projected) {
        // Because this is an iterator, these checks run only when enumeration starts, not at the
        // call.
        ArgumentNullException.ThrowIfNull(columns);
        if (columns.Count == 0)
            throw new ArgumentException("At least one column is required.", nameof(columns));
        // Without projection support the request falls back to unprojected columns instead of
        // failing.
        projected = projected && SupportsProjectedAttributes;

        var sql = new System.Text.StringBuilder("SELECT p.UniqueId");
        foreach (var column in columns) {
            // Column names go into the SQL text as written, so only names in KnownColumns are
            // accepted.
            if (!KnownColumns.Contains(column))
                throw new ArgumentException($"Unknown column '{column}'.", nameof(columns));
            RequireReadable(column, projected);
            // Under projection, CurrentAbility comes from j.ToAbility rather than through Column.
            var value = projected && string.Equals(column, "CurrentAbility", StringComparison.OrdinalIgnoreCase)
                ? "j.ToAbility"
                : Column(column, projected, null);
            sql.Append(", ").Append(value);
        }
        var scope = new FilterScope { Player = true, Projection = projected };
        // Only the squad's players are returned when projection is on and entitlements don't allow
        // projecting any player.
        var clause = projected && !Entitlements.ProjectAnyPlayer
            ? $" WHERE p.UniqueId IN ({SquadIdList()})"
            : "";

        using var command = _connection.CreateCommand();
        command.CommandText = $"{sql}{BuildFrom(scope, projected, true).Sql}{clause};";
        using var reader = command.ExecuteReader();
        while (reader.Read()) {
            // Each yielded row keeps its own array.
            var values = new long[columns.Count];
            for (var i = 0; i < values.Length; i++)
                values[i] = reader.IsDBNull(i + 1) ? 0 : reader.GetInt64(i + 1);
            yield return new IntVectorRow(reader.GetInt64(0), values);
        }
    }
}
