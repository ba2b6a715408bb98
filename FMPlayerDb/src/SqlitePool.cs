using System.Data.Common;
using FMDatabase;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Releases Microsoft.Data.Sqlite's pooled connections against a file we are about to delete.
/// </summary>
public static class SqlitePool
{
    /// <summary>
    /// Clears the pool of every connection string form that could name <paramref name="path"/>.
    /// </summary>
    public static void Release(string path)
    {
        // The pool is keyed by the exact connection string, so every spelling that may have opened
        // the file needs clearing; the builder forms can equal the hand-written ones, hence
        // Distinct.
        var dataSources = new[]
        {
            $"Data Source={path}",
            $"Data Source={path};Mode=ReadOnly",
            new SqliteConnectionStringBuilder { DataSource = path }.ToString(),
            new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
            }.ToString(),
        };

        foreach (var source in dataSources.Distinct(StringComparer.Ordinal))
        {
            // The probe is never opened; ClearPool works from its connection string.
            using var probe = new SqliteConnection(source);
            SqliteConnection.ClearPool(probe);
        }
    }

    /// <summary>
    /// Clears every pool keyed to a file under <paramref name="folder"/>, because each
    /// version and each saved game has its own.
    /// </summary>
    public static void ReleaseUnder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        // Every file is tried, not only database files; a missing folder is a no-op.
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            Release(file);
        }
    }
}
