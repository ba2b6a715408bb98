using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Attaches a save game to the main connection as the
/// <c>sv</c> schema, so the per-save tables can be queried
/// beside the main database.
///
/// ATTACH is a connection concern, like PRAGMA: it does not change
/// the database file. But it does change what can be queried, so
/// owners must detach when the save goes away.
/// </summary>
public static class SaveDatabase
{
    public const string Schema = "sv";

    /// <summary>
    /// Save tables the user SQL is allowed to touch. Anything
    /// else stays hidden.
    /// </summary>
    public static readonly IReadOnlyList<string> SaveTables =
    [
        "players", "player_filter", "player_projection",
        "player_projection_filter", "player_names",
        "club_state", "unidentified_players", "meta",
        "save_squads", "save_squad_players", "save_team_codes",
        "save_interest", "manager_trophies",
        "save_transfers", "save_future_transfers", "save_league_history",
        "staff_interest"
    ];

    /// <summary>
    /// Lookups ignore case, as SQLite does for table names, so "Players" and "players" count as the
    /// same save table.
    /// </summary>
    private static readonly HashSet<string> SaveTableSet =
        new(SaveTables, StringComparer.OrdinalIgnoreCase);

    public static bool IsSaveTable(string table) =>
        SaveTableSet.Contains(table);

    /// <summary>
    /// Qualify a save table for SQL.
    /// </summary>
    public static string Qualify(string table) => $"\"{Schema}\".\"{table}\"";

    /// <summary>
    /// Attach a save by file path. Does nothing when the same file
    /// is already attached; a different one is detached first.
    /// </summary>
    public static void Attach(SqliteConnection connection, string savePath)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Both checks run before any detach, so a bad argument leaves the current attachment
        // untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);

        // Detach first: re-ATTACHing a name already in use
        // fails, and a previous run may have left one behind.
        if (AttachedPath(connection) is { } attached)
        {
            // The same file is already mapped to sv. Attaching again would fail on the name in
            // use, so the existing attachment is kept.
            if (PathsMatch(attached, savePath))
            {
                return;
            }
            Detach(connection);
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"ATTACH DATABASE $path AS {Schema};";
        // The save file name is handed over out of band as a
        // bound parameter, never concatenated into the statement.
        command.Parameters.AddWithValue("$path", savePath);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The file ATTACH currently maps <c>sv</c> to, or <c>null</c>
    /// when nothing is attached.
    ///
    /// A caller that attaches on demand needs to know what it is
    /// looking at before it attaches or detaches.
    /// </summary>
    public static string? AttachedPath(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT file FROM pragma_database_list WHERE name = $name;";
        command.Parameters.AddWithValue("$name", Schema);
        // No row means nothing is attached. An empty file name, which SQLite reports for temporary
        // or in-memory databases, is treated the same way.
        return command.ExecuteScalar() is string file && file.Length > 0 ? file : null;
    }

    private static bool PathsMatch(string left, string right)
    {
        // The engine may hand the file back differently cased or
        // slashed than it was opened with, so normalise rather than
        // miss an ownership we already hold.
        try
        {
            return string.Equals(
                Path.GetFullPath(left), Path.GetFullPath(right),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            // GetFullPath rejects some malformed paths with ArgumentException. Counting that as a
            // mismatch makes Attach fall through to detach and re-attach instead of throwing here.
            return false;
        }
    }

    /// <summary>
    /// Detach the save.
    /// </summary>
    public static void Detach(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        command.CommandText = $"DETACH DATABASE {Schema};";
        // SQLite raises an error when sv is not attached, so callers that have not checked
        // AttachedPath must expect this to throw.
        command.ExecuteNonQuery();
    }
}
