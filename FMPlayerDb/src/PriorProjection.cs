using System.Data.Common;
using System.Text.RegularExpressions;

namespace FMPlayerDb;

/// <summary>
/// The projection of the career file a build replaces, staged inside the build so the close-out's
/// projection pass can keep it: <c>__prior_projection</c>, made by the earlier file's own table
/// definition, and its meta as <c>__prior_projection_meta</c>.
/// </summary>
public static partial class PriorProjection
{
    private const string StagedTable = "__prior_projection";
    private const string StagedMeta = "__prior_projection_meta";

    /// <summary>
    /// Stages the projected rows of <paramref name="from"/> in the build at
    /// <paramref name="working"/>, for every player still present with the same date of birth
    /// (a reused UniqueId is someone else). Anything staged before is replaced; a file with no
    /// projection stages nothing.
    /// </summary>
    public static void Stage(string from, string working, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(working);
        if (!File.Exists(from) || !File.Exists(working))
        {
            return;
        }

        using DbConnection connection = DuckBuild.Open(working);
        Discard(connection);
        string alias = "prior_" + Guid.NewGuid().ToString("N");
        DuckBuild.Execute(connection, $"ATTACH {Literal(from)} AS {alias} (READ_ONLY);");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (DuckBuild.Scalar(connection,
                    "SELECT sql FROM duckdb_tables() WHERE database_name = $alias AND schema_name = 'main' AND table_name = 'player_projection';",
                    ("alias", alias)) is not string definition)
            {
                return;
            }

            DuckBuild.Execute(connection, Renamed(definition, StagedTable));
            bool matchBirth = HasColumn(connection, alias, "players", "DateOfBirth")
                && DuckBuild.Columns(connection, "players").Contains("DateOfBirth");
            DuckBuild.Execute(connection, matchBirth
                ? $"INSERT INTO {StagedTable} SELECT pp.* FROM {alias}.main.player_projection pp " +
                  $"JOIN {alias}.main.players was ON was.UniqueId = pp.UniqueId " +
                  "JOIN players now ON now.UniqueId = pp.UniqueId " +
                  "WHERE now.DateOfBirth IS NOT DISTINCT FROM was.DateOfBirth;"
                : $"INSERT INTO {StagedTable} SELECT * FROM {alias}.main.player_projection;");
            if (HasColumn(connection, alias, "meta", "Key"))
            {
                DuckBuild.Execute(connection, $"CREATE TABLE {StagedMeta} AS SELECT Key, Value FROM {alias}.main.meta;");
            }
        }
        finally
        {
            DuckBuild.Execute(connection, $"DETACH {alias};");
        }
    }

    /// <summary>Whether an earlier projection is staged in the connection's file.</summary>
    public static bool IsStaged(DbConnection connection)
        => DuckBuild.TableExists(connection, StagedTable);

    /// <summary>Drops the staged projection and its meta, if they are there.</summary>
    public static void Discard(DbConnection connection)
        => DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {StagedTable}; DROP TABLE IF EXISTS {StagedMeta};");

    /// <summary>
    /// <paramref name="createSql"/>, a CREATE TABLE statement, with the table it creates renamed to
    /// <paramref name="name"/>; any catalog or schema it named is dropped.
    /// </summary>
    public static string Renamed(string createSql, string name)
    {
        ArgumentNullException.ThrowIfNull(createSql);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return TableName().Replace(createSql, match => match.Groups["head"].Value + name, 1);
    }

    private static bool HasColumn(DbConnection connection, string catalog, string table, string column)
        => DuckValues.Int64(DuckBuild.Scalar(connection,
            "SELECT COUNT(*) FROM information_schema.columns WHERE table_catalog = $catalog AND table_schema = 'main' " +
            "AND table_name = $table AND column_name = $column;",
            ("catalog", catalog), ("table", table), ("column", column))) > 0;

    /// <summary>Backslashes become forward slashes and single quotes are doubled.</summary>
    private static string Literal(string path)
        => "'" + Path.GetFullPath(path).Replace('\\', '/').Replace("'", "''") + "'";

    [GeneratedRegex("""^(?<head>\s*CREATE\s+(?:OR\s+REPLACE\s+)?(?:TEMP(?:ORARY)?\s+)?TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?)(?:"(?:[^"]|"")*"|\w+)(?:\s*\.\s*(?:"(?:[^"]|"")*"|\w+))*""", RegexOptions.IgnoreCase)]
    private static partial Regex TableName();
}
