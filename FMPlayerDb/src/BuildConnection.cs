using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Opens the SQLite file the joiner is building.
///
/// This is a build-time artefact, so nothing here needs durability: journaling and synchronous
/// writes are off, and the page cache is sized larger than SQLite's default.
/// </summary>
public static class BuildConnection
{
    // Page cache size in MiB (PRAGMA cache_size takes negative values as KiB). Defaults to 128;
    // FM26TOOLS_PAGE_CACHE_MB overrides it, clamped to 2..512.
    private static int ResolvePageCache()
    {
        var raw = Environment.GetEnvironmentVariable("FM26TOOLS_PAGE_CACHE_MB");
        // Empty or non-numeric values fall back to 128; 1024 clamps to 512 and 0 to 2.
        if (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out var mb))
        {
            return Math.Clamp(mb, 2, 512);
        }

        return 128;
    }

    /// <summary>
    /// Read once per process; 128 MiB gives 131072, sent as cache_size = -131072, which SQLite
    /// takes as KiB.
    /// </summary>
    private static readonly int PageCacheKilobytes = ResolvePageCache() * 1024;

    public static SqliteConnection Open(string databasePath)
    {
        var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();
        Configure(connection);
        return connection;
    }

    /// <summary>
    /// Applies the writing pragmas and the page cache size.
    /// </summary>
    public static void Configure(SqliteConnection connection)
    {
        using var pragmas = connection.CreateCommand();
        pragmas.CommandText =
            "PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF; " +
            $"PRAGMA cache_size = -{PageCacheKilobytes};";
        _ = pragmas.ExecuteNonQuery();
    }
}
