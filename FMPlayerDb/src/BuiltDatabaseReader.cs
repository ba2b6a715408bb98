/*
 * Reads the key/value meta table of a built database through a read-only, unpooled connection,
 * returning an empty or partial map instead of throwing when the file cannot be read.
 */
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

public static class BuiltDatabaseReader
{
    /// <summary>Meta table of a built database, without opening it for rebuild.</summary>
    public static IReadOnlyDictionary<string, string> ReadMeta(string path)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        // On a SqliteException or IOException, such as a missing file or a missing meta table,
        // whatever rows were read so far are returned.
        try
        {
            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Key, Value FROM meta;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
            }
        }
        catch (Exception exception) when (exception is SqliteException or IOException)
        {
        }

        return meta;
    }
}
