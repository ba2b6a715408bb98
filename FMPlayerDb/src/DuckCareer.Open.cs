using System.Collections.Concurrent;
using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

#region Opening a career or save

public static partial class DuckCareer
{
    /// <summary>
    /// Opens a session on the shared in-memory DuckDB database with the career file 
    /// attached read-only as the current database, so unqualified table names 
    /// resolve to it.
    /// </summary>
    /// <param name="careerPath">The FM career file.</param>
    /// <param name="savePath">
    /// An optional save of that file, attached ahead of it on the search path so
    /// its tables shadow the career's same-named ones. Tables only the career has
    /// still read from the career.
    /// </param>
    /// <param name="seasonPaths">
    /// Further files whose season tables are combined with the career's into union
    /// views, searched ahead of the save and the career. The views take their rows
    /// from the career first, then from these files in the order given.
    /// </param>
    public static DuckDBConnection Open(string careerPath, string? savePath = null,
        IReadOnlyList<string>? seasonPaths = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(careerPath);

        // A file held writable in this process can't also be attached read-only,
        // so without a save it is opened writable instead.
        if (savePath is null && IsHeldWritable(careerPath))
        {
            return OpenWritable(careerPath);
        }

        // Attach reuses an existing alias when the file's stamp and length are unchanged, so
        // sessions share one attachment per file.
        string careerAlias = Attach(careerPath);
        string? saveAlias = savePath is null ? null : Attach(savePath);
        // Null or empty seasonPaths build no union views.
        string[] seasonAliases = seasonPaths is { Count: > 0 }
            ? [.. seasonPaths.Select(Attach)]
            : [];
        // The session joins the shared instance, so it sees every alias attached through Root.
        DuckDBConnection connection = new(SharedInstance);
        connection.Open();
        try
        {
            // The career is the current database; the search order is the season
            // views (if any), then the save (if any), then the career.
            string searchOrder = saveAlias is null ? careerAlias
                : saveAlias + "," + careerAlias;
            if (seasonAliases.Length > 0)
            {
                searchOrder = SeasonViews(careerAlias, seasonAliases) + "," + searchOrder;
            }
            // SET follows USE so the search path given here is the one in effect.
            Execute(connection, $"""
                USE {careerAlias};
                SET search_path = '{searchOrder}';
                """);
            Configure(connection);
            return connection;
        }
        catch
        {
            // Only the session is disposed. Attachments made above stay on the shared root for
            // later opens.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Detaches the file at <paramref name="path"/> from the shared connection so the
    /// next <see cref="Open"/> of it reattaches fresh, dropping the season views built 
    /// on it. The caller must dispose any connection it opened on that file first. A 
    /// path that isn't attached is a no-op.
    /// </summary>
    public static void Detach(string path)
    {
        lock (AttachGate)
        {
            string full = Normalise(path);
            // Unknown paths return here without touching the shared root.
            if (!Attached.Remove(full, out Attachment? attachment))
            {
                return;
            }
            // Views are dropped before the detach because they read from this alias.
            DropSeasonViews(attachment.Alias);
            Execute(Root.Value, $"DETACH DATABASE IF EXISTS {attachment.Alias};");
        }
    }

    /// <summary>
    /// The alias the career at <paramref name="path"/> is attached as on the shared 
    /// connection right now, or null when it isn't attached.
    /// </summary>
    public static string? AliasOf(string path)
    {
        lock (AttachGate)
        {
            return Attached.TryGetValue(Normalise(path), out Attachment? attachment) ? attachment.Alias : null;
        }
    }

    /// <summary>
    /// Detaches every attachment whose file lives under <paramref name="folder"/> (at 
    /// any depth) – for removing a whole folder of files the library has attached, 
    /// before the files go, so the locks release.
    /// </summary>
    public static void DetachUnder(string folder)
    {
        // The trailing separator stops C:\Saves from matching C:\Saves2\x.db.
        string prefix = Normalise(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        lock (AttachGate)
        {
            // Keys are copied first because entries are removed inside the loop.
            foreach (string path in Attached.Keys.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                DropSeasonViews(Attached[path].Alias);
                Execute(Root.Value, $"DETACH DATABASE IF EXISTS {Attached[path].Alias};");
                Attached.Remove(path);
            }
        }
    }

    #region Private helpers

    /// <summary>
    /// The in-memory catalog holding the union views over the season tables of the 
    /// career and its season files, built the first time that set of aliases is 
    /// opened and memoised by the alias list thereafter.
    /// </summary>
    
    private static string SeasonViews(string career, string[] seasons)
    {
        // The key is ordered with the career first, e.g. f1,f3,f4. The same files in another order
        // build a separate catalog.
        string key = string.Join(",", seasons.Prepend(career));
        lock (AttachGate)
        {
            if (SeasonViewCatalogs.TryGetValue(key, out string? existing))
            {
                return existing;
            }
            // The counter is shared with Attach, so s and f aliases never reuse a number.
            string alias = $"s{Interlocked.Increment(ref _aliases)}";
            // The catalog is attached on Root, so every session on the shared instance can read
            // its views.
            Execute(Root.Value, $"ATTACH ':memory:' AS {alias};");
            foreach (string table in CareerReadSchema.SeasonTables)
            {
                // The career and each season file that has the table.
                List<string> members = seasons.Prepend(career)
                    .Where(alias => HasTable(alias, table)).ToList();
                // A table no member has gets no view, so its name resolves further down the search
                // path.
                if (members.Count == 0)
                {
                    continue;
                }
                // Identical schemas union by position; otherwise by name, so a
                // column missing from one member reads as NULL there.
                bool sameSchema = members.Select(alias => ColumnsOf(alias, table))
                    .Distinct().Count() == 1;
                Execute(Root.Value,
                    $"CREATE VIEW {alias}.main.{table} AS " +
                    string.Join(sameSchema ? " UNION ALL " : " UNION ALL BY NAME ",
                        members.Select(alias => "SELECT * FROM " + alias + ".main." + table)) + ";");
            }
            // This is recorded only after every view is created. An exception in the loop leaves
            // no memo entry.
            SeasonViewCatalogs[key] = alias;
            return alias;
        }
    }

    /// <summary>
    /// Drops every season-view catalog built over the attachment 
    /// <paramref name="alias"/>, since those views can no longer be read without it.
    /// </summary>
    private static void DropSeasonViews(string alias)
    {
        foreach (KeyValuePair<string, string> catalog in SeasonViewCatalogs.Where(
            e => e.Key.Split(',').Contains(alias)).ToList())
        {
            Execute(Root.Value, $"DETACH DATABASE IF EXISTS {catalog.Value};");
            // Keys are copied with ToList before the loop, so removing entries here is allowed.
            SeasonViewCatalogs.Remove(catalog.Key);
        }
    }

    private static string ColumnsOf(string alias, string table)
    {
        using DuckDBCommand command = Root.Value.CreateCommand();
        command.CommandText = """
            SELECT string_agg(column_name || ' ' || data_type, ',' ORDER BY ordinal_position)
            FROM information_schema.columns
            WHERE table_catalog = $alias AND table_schema = 'main' AND table_name = $table;
            """;
        command.Parameters.Add(new DuckDBParameter("alias", alias));
        command.Parameters.Add(new DuckDBParameter("table", table));
        // A table with no columns gives NULL from string_agg, which becomes an empty string.
        return command.ExecuteScalar() as string ?? "";
    }

    private static bool HasTable(string alias, string table)
    {
        using DuckDBCommand command = Root.Value.CreateCommand();
        // duckdb_tables lists base tables, so a member's view of the same name isn't counted.
        command.CommandText = """
            SELECT COUNT(*) FROM duckdb_tables()
            WHERE database_name = $alias AND schema_name = 'main' AND table_name = $table;
            """;
        command.Parameters.Add(new DuckDBParameter("alias", alias));
        command.Parameters.Add(new DuckDBParameter("table", table));
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static string Attach(string path)
    {
        FileInfo file = new(Normalise(path));
        // This check runs before the lock is taken. A missing file throws without touching the
        // shared state.
        if (!file.Exists)
        {
            throw new FileNotFoundException($"No career database at {path}.", path);
        }
        lock (AttachGate)
        {
            // A stamp and length equal to those recorded count as unchanged.
            if (Attached.TryGetValue(file.FullName, out Attachment? attached)
                && attached.Stamp == file.LastWriteTimeUtc && attached.Length == file.Length)
            {
                return attached.Alias;
            }
            // The file changed since it was attached (rebuilt or re-imported): drop
            // the stale attachment, with the season views built on it, and attach
            // afresh.
            if (attached is not null)
            {
                DropSeasonViews(attached.Alias);
                Execute(Root.Value, $"DETACH DATABASE IF EXISTS {attached.Alias};");
            }
            // A file attached again keeps its alias, so sessions opened on it read on; the views
            // built on the older attachment were dropped with it.
            string alias = AliasFor(file.FullName);
            // Literal writes the path as a DuckDB string literal.
            Execute(Root.Value, $"ATTACH {Literal(file.FullName)} AS {alias} (READ_ONLY);");
            // Details are recorded as they were at attach time, for the change check on the next
            // Attach.
            Attached[file.FullName] = new Attachment(alias, file.LastWriteTimeUtc, file.Length);
            return alias;
        }
    }

    /// <summary>
    /// GetFullPath keeps the path's casing. The dictionaries compare paths ignoring case.
    /// </summary>
    private static string Normalise(string path)
        => Path.GetFullPath(path);

    #endregion
    // The shared in-memory database every career session connects to and attaches
    // its files into.
    private const string SharedInstance = "Data Source=:memory:?cache=shared";

    // The shared pool's database, opened once and never closed (the lifetime is the process's).
    private static readonly Lazy<DuckDBConnection> Root = new(() =>
    {
        // This connection is never disposed, so the shared in-memory database and its attachments
        // outlive every session.
        DuckDBConnection root = new("Data Source=:memory:?cache=shared");
        root.Open();
        return root;
    });

    // Serialises attaching and detaching on the shared root so two sessions opening at
    // once can't both attach the same file under two names, and an attach can't race a
    // detach.
    private static readonly object AttachGate = new();

    // Full path to (alias, file details), shared across every open.
    private static readonly Dictionary<string, Attachment> Attached = new(StringComparer.OrdinalIgnoreCase);
    private static int _aliases;

    // Season-views memo: the comma-joined member aliases (career first) to the
    // alias of the in-memory catalog holding their union views.
    private static readonly Dictionary<string, string> SeasonViewCatalogs =
        new(StringComparer.Ordinal);

    // Full paths this process holds writable (OpenWritable); Open and OpenForWrite
    // take a writable connection for them rather than the read-only attachment.
    private static readonly ConcurrentDictionary<string, byte> HeldWritable =
        new(StringComparer.OrdinalIgnoreCase);

    // An attached file: its alias and the details it had when attached.
    private sealed record Attachment(string Alias, DateTime Stamp, long Length);
}
#endregion
