/*
 * Builds a fresh DuckDB career file at its own temp path for each test. The constructor creates
 * the schema and seeds three nations, two competitions, three clubs with their division and
 * reputation, and the meta a save import writes. Player, Insert and Read each open a connection,
 * use it once and dispose it, so no connection is held between calls and a pass can open the file
 * itself. The private Insert fills every required column the row leaves out. Dispose deletes the
 * database and its write-ahead log.
 */
using DuckDB.NET.Data;
using FMPlayerDb;

namespace FMScoringTests;

/// <summary>
/// A small career database built the way a build leaves one (DuckSchema.Create), with rows put in
/// by the test: nations, competitions, clubs with their division, players, and the meta a save
/// import writes (game date, managed club). Every NOT NULL column a row leaves out gets 0 or "".
/// </summary>
internal sealed class TestCareer : IDisposable
{
    /// <summary>
    /// Real-looking ids, used both as nation rows and as the nations players and clubs point at.
    /// </summary>
    public const int England = 765, Spain = 796, Brazil = 1649;
    public const long Premier = 1, Liga = 12;
    /// <summary>
    /// Ours is the managed club named in the meta. Rivals shares its nation and division, and
    /// Madrid is abroad.
    /// </summary>
    public const long Ours = 1001, Rivals = 1002, Madrid = 2001;
    /// <summary>
    /// Fixed, so every age maps to one birth year: age 25 gives 2001.
    /// </summary>
    public static readonly DateOnly GameDate = new(2026, 9, 1);

    /// <summary>
    /// The Guid in "N" form keeps each test's file apart from every other test's.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "career-" + Guid.NewGuid().ToString("N") + ".duckdb");

    public TestCareer()
    {
        using var connection = Open();
        // The schema must exist before any row goes in, since Insert reads column types from it.
        DuckSchema.Create(connection);
        Insert(connection, "nations", new() { ["Id"] = England, ["Name"] = "England", ["ContinentId"] = 2, ["WorldRank"] = 4 });
        Insert(connection, "nations", new() { ["Id"] = Spain, ["Name"] = "Spain", ["ContinentId"] = 2, ["WorldRank"] = 8 });
        Insert(connection, "nations", new() { ["Id"] = Brazil, ["Name"] = "Brazil", ["ContinentId"] = 4, ["WorldRank"] = 5 });
        Insert(connection, "competitions", new() { ["Id"] = Premier, ["Ordinal"] = 1, ["Name"] = "Premier Division", ["ShortName"] = "Premier", ["Code"] = "PD", ["Reputation"] = 9000, ["NationId"] = England });
        Insert(connection, "competitions", new() { ["Id"] = Liga, ["Ordinal"] = 2, ["Name"] = "Primera", ["ShortName"] = "Primera", ["Code"] = "PR", ["Reputation"] = 8800, ["NationId"] = Spain });
        Club(connection, Ours, "Ours FC", England, Premier, 7000);
        Club(connection, Rivals, "Rivals FC", England, Premier, 6500);
        Club(connection, Madrid, "Madrid CF", Spain, Liga, 8500);
        // The managed club's reputation here, 7000, matches the club_state row for Ours.
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["SaveGameDate"] = GameDate.ToString("yyyy-MM-dd"),
            ["SaveManagedClubId"] = Ours.ToString(),
            ["SaveManagedClub"] = "Ours FC",
            ["SaveManagedClubManager"] = "Test Manager",
            ["SaveManagedClubReputation"] = "7000",
            ["SaveManagedClubReputationSuspect"] = "0",
            ["SaveManagedClubMaxWagePerWeek"] = "60000",
            ["SaveManagedClubSquadSize"] = "3",
        });
    }

    public DuckDBConnection Open() => DuckBuild.Open(Path);

    /// <summary>Adds a player whose every attribute is <paramref name="attributes"/>, natural at the listed positions.</summary>
    public void Player(long id, string name, int ca, int pa, string positions, long club, int nation, int age = 25,
        int attributes = 12, int wage = 20_000, Dictionary<string, object?>? more = null)
    {
        // Reputations follow CA, so CA 150 gives home and current 6000 and world 5250. Birth date
        // is 1 January of the game year minus age, and the contract ends in June three years on.
        var row = new Dictionary<string, object?>
        {
            ["UniqueId"] = id, ["Name"] = name, ["Age"] = age, ["BirthYear"] = GameDate.Year - age,
            ["DateOfBirth"] = $"{GameDate.Year - age}-01-01", ["NationId"] = nation, ["ClubId"] = club,
            ["PositionSummary"] = positions, ["IsGoalkeeper"] = positions.StartsWith("GK") ? 1 : 0, ["HeightCm"] = 182,
            ["WageGbpPerWeek"] = wage, ["ContractExpiryDate"] = $"{GameDate.Year + 3}-06-30",
            ["CurrentAbility"] = ca, ["PotentialAbility"] = pa, ["PotentialAbilityMin"] = pa, ["PotentialAbilityMax"] = pa,
            ["HomeReputation"] = ca * 40, ["CurrentReputation"] = ca * 40, ["WorldReputation"] = ca * 35,
            ["IsInLoadedLeague"] = 1, ["LeftFoot"] = 10, ["RightFoot"] = 20,
        };
        // Every scoring attribute gets the same value, so position scores differ only by
        // familiarity.
        foreach (var attribute in FMScoring.ScoringAttributes.Names)
            row[attribute] = attributes;
        foreach (var column in Familiar(positions))
            row[column] = 20;
        // Applied last, so a key in more overrides any default above.
        foreach (var (key, value) in more ?? [])
            row[key] = value;
        using var connection = Open();
        Insert(connection, "players", row);
    }

    public void Insert(string table, Dictionary<string, object?> values)
    {
        using var connection = Open();
        Insert(connection, table, values);
    }

    public T? Read<T>(string sql)
    {
        using var connection = Open();
        // A NULL result returns default. A nullable T such as double? converts to its underlying
        // type, because ChangeType cannot target Nullable.
        return DuckBuild.Scalar(connection, sql) is { } value
            ? (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T))
            : default;
    }

    public void Dispose()
    {
        // DuckDB may leave a .wal file next to the database, so both are removed if present.
        foreach (var file in new[] { Path, Path + ".wal" })
            if (File.Exists(file)) File.Delete(file);
    }

    private static void Club(DuckDBConnection connection, long id, string name, int nation, long division, int reputation)
    {
        Insert(connection, "clubs", new() { ["Id"] = id, ["Name"] = name, ["ShortName"] = name, ["NationId"] = nation });
        Insert(connection, "club_state", new() { ["ClubId"] = id, ["DivisionId"] = division, ["Reputation"] = reputation });
    }

    /// <summary>
    /// Only the first comma-separated position counts, so "D (C), M (C)" maps to the defender
    /// column alone. Any other position maps to nothing.
    /// </summary>
    private static IEnumerable<string> Familiar(string positions) => positions.Split(',')[0].Trim() switch
    {
        "GK" => ["PosGoalkeeper"],
        "D (C)" => ["PosDefenderCentre"],
        "M (C)" => ["PosMidfielderCentre"],
        "ST (C)" => ["PosStriker"],
        _ => [],
    };

    private static void Insert(DuckDBConnection connection, string table, Dictionary<string, object?> values)
    {
        // Every NOT NULL column without a default that the row leaves out gets a zero value.
        foreach (var (column, type) in DuckBuild.ColumnTypes(connection, table))
        {
            // Columns the caller supplied are never overwritten.
            if (values.ContainsKey(column)) continue;
            var required = DuckBuild.Scalar(connection,
                "SELECT is_nullable = 'NO' AND column_default IS NULL FROM information_schema.columns " +
                "WHERE table_name = $t AND column_name = $c;", ("t", table), ("c", column));
            // VARCHAR columns get "" and every other type gets 0. The is true check treats a NULL
            // or absent answer as not required.
            if (required is true) values[column] = type == "VARCHAR" ? "" : 0;
        }

        var columns = values.Keys.ToList();
        // Values are bound as $p0, $p1 and so on in key order, while table and column names go
        // straight into the SQL text.
        DuckBuild.Execute(connection,
            $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))});",
            columns.Select((column, i) => ("p" + i, values[column])).ToArray());
    }
}
