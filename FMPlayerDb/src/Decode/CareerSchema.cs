using System.Text;

namespace FMPlayerDb.Decode;

/// <summary>
/// The career file's tables as the decoders see them: each table's CREATE statement, the
/// columns it declares, and the column lists the season tables and the imported player
/// columns add.
/// </summary>
/// <remarks>
/// The statements are <see cref="PlayerDbSchema"/>'s own, read out of its DDL text, so a table
/// the layer makes and a table the SQLite pipeline makes are the same table.
/// </remarks>
public static class CareerSchema
{
    /// <summary>The recent-match ring of a season run, written by <see cref="RingBackfill"/>.</summary>
    public static readonly (string Name, string Type)[] RingColumns =
    [
        ("RingCompetition", "INTEGER"),
        ("RingCompetitionMatches", "INTEGER"),
        ("RingMatches", "INTEGER"),
    ];

    /// <summary>What the run's per-position list adds to its season row.</summary>
    public static readonly (string Name, string Type)[] PositionListColumns =
    [
        ("GamesAtMc", "INTEGER"),
    ];

    /// <summary>The previous season's average rating and the save date it was read on, written by
    /// <see cref="RatingBackfill"/>.</summary>
    public static readonly (string Name, string Type)[] AverageRatingColumns =
    [
        ("AverageRatingX100", "INTEGER"),
        ("AverageRatingSource", "TEXT"),
    ];

    /// <summary>
    /// The <c>players</c> columns the importer writes beyond the base DDL. Added to an older file
    /// by <see cref="PlayerDbSchema.EnsureEligibilityColumns"/>; NULL where no source gave one.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> ImportedPlayerColumns { get; } =
    [
        // Caps and goals for the player's main nation, from his live record's international block.
        ("InternationalCaps", "INTEGER"),
        ("InternationalGoals", "INTEGER"),
        ("InternationalCallUps", "INTEGER"),
        // The current contract's type code and raw flags.
        ("ContractTypeCode", "INTEGER"),
        ("ContractFlags", "INTEGER"),
        // yyyy-MM-dd, the day the save says he moved to the nation he lives in.
        ("MovedToNationDate", "TEXT"),
    ];

    /// <summary>The eligibility and permit tables <see cref="PlayerDbSchema.EnsurePermitTables"/> makes.</summary>
    public static IReadOnlyList<string> PermitTables { get; } =
    [
        "nations", "nation_agreement", "nation_foreign_rule",
        "player_second_nation", "player_settled_status", "player_division_games", "player_league_seasons",
        "currencies", "currency_codes", "permit_rule_blocks", "permit_rules",
        "nation_fixture_rules", "competition_fixture_rules", "squad_selection_rules", "max_player_rules",
    ];

    /// <summary>
    /// One row per player, season, run and scope: the keys, where the row belongs, then every
    /// detailed statistic and the ring, position-list, tier and rating columns.
    /// </summary>
    public static string CreateDetailedStatsTable
    {
        get
        {
            const string keys = """
                PlayerUniqueId INTEGER NOT NULL,
                HolderId INTEGER NOT NULL DEFAULT 0,
                Season TEXT NOT NULL,
                Stint INTEGER NOT NULL DEFAULT 0,
                ScopeKey TEXT NOT NULL,
                GameDate TEXT NOT NULL,
                TeamCode INTEGER,
                ClubId INTEGER,
                Club TEXT COLLATE NOCASE,
                ClubName TEXT COLLATE NOCASE,
                ClubSource TEXT COLLATE NOCASE,
                NationId INTEGER,
                Nation TEXT COLLATE NOCASE,
                NationName TEXT COLLATE NOCASE,
                NationCode TEXT COLLATE NOCASE,
                DivisionId INTEGER
                """;
            // The statistics are INTEGER, as EnsureDetailedStatsTable adds them; the other lists
            // keep their own types.
            var extra = DetailedStatColumns.All.Select(column => { var (name, _) = column; return (name, "INTEGER"); })
                .Concat(RingColumns)
                .Concat(PositionListColumns)
                .Append(("CompetitionTier", "TEXT COLLATE NOCASE"))
                .Concat(AverageRatingColumns);
            return Create("player_season_stats", keys, extra,
                "PRIMARY KEY (PlayerUniqueId, Season, Stint, ScopeKey, HolderId)");
        }
    }

    /// <summary>
    /// One row per player and season: his attributes as the latest save of that season had them.
    /// </summary>
    public static string CreatePlayerAttributeSnapshotTable => Create(
        "player_season_attributes",
        """
        PlayerUniqueId INTEGER NOT NULL,
        HolderId INTEGER NOT NULL DEFAULT 0,
        Season TEXT NOT NULL,
        GameDate TEXT NOT NULL
        """,
        IxreVia.Contracts.PlayerAttributeSnapshotColumns.All.Select(column => { var (name, type) = column; return (name, type); }),
        "PRIMARY KEY (PlayerUniqueId, HolderId, Season)");

    /// <summary>
    /// One row per staff member: every column of <see cref="CareerReadSchema.StaffColumns"/> the
    /// staff search reads from the file rather than works out (<see cref="IxreVia.Contracts.Staff.StaffRow.DerivedColumns"/>).
    /// </summary>
    public static string CreateStaffTable => Create(
        "staff",
        "StaffId INTEGER NOT NULL",
        CareerReadSchema.StaffColumns
            .Where(column => !IxreVia.Contracts.Staff.StaffRow.DerivedColumns.Contains(column.Property))
            .Select(column => (column.Property, (Nullable.GetUnderlyingType(column.Type) ?? column.Type) switch
            {
                var type when type == typeof(string) => "TEXT",
                var type when type == typeof(double) => "REAL",
                _ => "INTEGER",
            })),
        "PRIMARY KEY (StaffId)");

    /// <summary>
    /// The CREATE TABLE IF NOT EXISTS statement of <paramref name="table"/>, without its closing
    /// semicolon and with the comments inside it.
    /// </summary>
    /// <exception cref="ArgumentException">No statement of the career file makes that table.</exception>
    public static string TableSql(string table)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        return Statements.Value.TryGetValue(table, out var sql)
            ? sql
            : throw new ArgumentException($"The career file has no table {table}.", nameof(table));
    }

    /// <summary>The columns a CREATE TABLE statement declares, in order, with their declared types
    /// and what follows the type (NOT NULL, DEFAULT, COLLATE ...).</summary>
    internal static List<(string Name, string Type, string Constraints)> DeclaredColumns(string createSql)
    {
        ArgumentNullException.ThrowIfNull(createSql);
        var open = IndexOutside(createSql, '(', 0);
        var close = open < 0 ? -1 : MatchingParen(createSql, open);
        if (close < 0)
            throw new ArgumentException("Not a CREATE TABLE statement with a column list.", nameof(createSql));

        var columns = new List<(string, string, string)>();
        foreach (var definition in SplitTopLevel(StripComments(createSql[(open + 1)..close])))
        {
            var words = definition.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || TableConstraint.Contains(words[0]))
                continue;
            var type = words.Skip(1).TakeWhile(word => !ColumnConstraint.Contains(word)).ToList();
            columns.Add((words[0].Trim('"', '`', '[', ']'), string.Join(' ', type),
                string.Join(' ', words.Skip(1 + type.Count))));
        }
        return columns;
    }

    /// <summary>
    /// An empty layer table of <paramref name="table"/>, made by its own statement, every column
    /// it declares plus <paramref name="extra"/>.
    /// </summary>
    internal static CareerTable NewTable(string table, int rows = 0,
        IEnumerable<(string Name, string Type)>? extra = null)
    {
        var createSql = TableSql(table);
        var added = extra?.ToList() ?? [];
        if (added.Count > 0)
        {
            // The added columns go in after the last declared column. Only tables without table
            // constraints are given extra columns, so that is the end of the list.
            var close = MatchingParen(createSql, IndexOutside(createSql, '(', 0));
            var body = new StringBuilder(createSql[..close].TrimEnd());
            foreach (var (name, type) in added)
                body.Append(",\n    ").Append(name).Append(' ').Append(type);
            createSql = body.Append('\n').Append(createSql[close..]).ToString();
        }

        var columns = DeclaredColumns(createSql)
            .Select(column => (column.Name, CareerColumn.KindOfDeclaredType(column.Type)))
            .ToList();
        return new CareerTable(table, createSql, columns, rows);
    }

    private static readonly HashSet<string> TableConstraint = new(StringComparer.OrdinalIgnoreCase)
    {
        "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "CONSTRAINT",
    };

    private static readonly HashSet<string> ColumnConstraint = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOT", "NULL", "PRIMARY", "DEFAULT", "COLLATE", "REFERENCES", "UNIQUE", "CHECK", "GENERATED",
        "CONSTRAINT", "AS",
    };

    /// <summary>Every CREATE TABLE statement of the career file, by table name. Read on first use,
    /// since it reads <see cref="PlayerDbSchema"/>, whose own start-up reads this class.</summary>
    private static readonly Lazy<Dictionary<string, string>> Statements = new(() =>
    {
        var ddl = string.Join("\n",
            PlayerDbSchema.CreatePermitTables,
            PlayerDbSchema.CreateTables,
            PlayerDbSchema.CreateSavePersonLanguageTable,
            PlayerDbSchema.CreateSavePersonLanguageLevelTable,
            PlayerDbSchema.CreateSavePersonNationFamiliarityTable,
            PlayerDbSchema.CreateSaveSquadDynamicsTable,
            PlayerDbSchema.ImportLogTableSql,
            PlayerDbSchema.CreatePlayerSeasonPositionsTable,
            PlayerDbSchema.SeasonPercentileTableSql,
            CreateDetailedStatsTable,
            CreatePlayerAttributeSnapshotTable,
            CreateStaffTable);

        const string create = "CREATE TABLE IF NOT EXISTS ";
        var statements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var at = ddl.IndexOf(create, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = ddl.IndexOf(create, at + create.Length, StringComparison.OrdinalIgnoreCase))
        {
            var nameStart = at + create.Length;
            var open = IndexOutside(ddl, '(', nameStart);
            var close = open < 0 ? -1 : MatchingParen(ddl, open);
            if (close < 0)
                continue;
            // Whatever stands between the list and the semicolon (WITHOUT ROWID) belongs to the
            // statement.
            var end = IndexOutside(ddl, ';', close);
            if (end < 0) end = ddl.Length;
            var name = ddl[nameStart..open].Trim();
            // The first statement of a name is the one that runs.
            statements.TryAdd(name, ddl[at..end].TrimEnd());
        }
        return statements;
    });

    private static string Create(string table, string keys, IEnumerable<(string Name, string Type)> extra, string constraint)
    {
        var sql = new StringBuilder($"CREATE TABLE IF NOT EXISTS {table} (\n");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = keys.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.TrimEnd(','));
        foreach (var line in lines)
        {
            seen.Add(line.Split(' ')[0]);
            sql.Append("    ").Append(line).Append(",\n");
        }
        // A name already declared is not declared again, whichever list repeats it.
        foreach (var (name, type) in extra)
            if (seen.Add(name))
                sql.Append("    ").Append(name).Append(' ').Append(type).Append(",\n");
        // The statement ends in its semicolon, as the DDL it is run beside does.
        return sql.Append("    ").Append(constraint).Append("\n);\n").ToString();
    }

    /// <summary>The first <paramref name="wanted"/> at or after <paramref name="from"/> that stands
    /// outside a comment or a quoted literal; -1 when there is none.</summary>
    private static int IndexOutside(string sql, char wanted, int from)
    {
        for (var i = from; i < sql.Length; i++)
        {
            var skipped = Skip(sql, i);
            if (skipped != i) { i = skipped - 1; continue; }
            if (sql[i] == wanted) return i;
        }
        return -1;
    }

    /// <summary>The parenthesis closing the one at <paramref name="open"/>; -1 when it is never closed.</summary>
    private static int MatchingParen(string sql, int open)
    {
        var depth = 0;
        for (var i = open; i < sql.Length; i++)
        {
            var skipped = Skip(sql, i);
            if (skipped != i) { i = skipped - 1; continue; }
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Past a comment or quoted literal starting at <paramref name="i"/>, else <paramref name="i"/>
    /// itself. A comment's apostrophes and parentheses are text, not SQL.
    /// </summary>
    private static int Skip(string sql, int i)
    {
        if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
        {
            var end = sql.IndexOf('\n', i);
            return end < 0 ? sql.Length : end + 1;
        }
        if (sql[i] is '\'' or '"')
        {
            var end = sql.IndexOf(sql[i], i + 1);
            return end < 0 ? sql.Length : end + 1;
        }
        return i;
    }

    private static string StripComments(string sql)
    {
        var text = new StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                i = Skip(sql, i) - 1;
                text.Append('\n');
                continue;
            }
            text.Append(sql[i]);
        }
        return text.ToString();
    }

    /// <summary>The comma-separated parts of a column list, with commas inside parentheses or
    /// literals left where they are.</summary>
    private static IEnumerable<string> SplitTopLevel(string list)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < list.Length; i++)
        {
            if (list[i] is '\'' or '"')
            {
                i = Skip(list, i) - 1;
                continue;
            }
            if (list[i] == '(') depth++;
            else if (list[i] == ')') depth--;
            else if (list[i] == ',' && depth == 0)
            {
                yield return list[start..i].Trim();
                start = i + 1;
            }
        }
        var last = list[start..].Trim();
        if (last.Length > 0)
            yield return last;
    }
}
