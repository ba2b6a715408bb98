using System.Globalization;
using DuckDB.NET.Data;
using FMPlayerDb.DuckDb;
using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// The career files the desktop app builds under <see cref="DatabaseCatalog.Root"/>: listing them,
/// reading and stamping their meta, and converting a file the SQLite pipeline built (the legacy
/// format) into a DuckDB career file.
/// </summary>
public static class DesktopCareerFiles
{
    /// <summary>The first bytes of every SQLite database file.</summary>
    private static readonly byte[] SqliteHeader = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Every career file in the databases folder, newest first, described by its own meta. Files a
    /// build is still writing (<c>.building</c>, its scratch copies) are not listed.
    /// </summary>
    public static IReadOnlyList<BuiltDatabase> BuiltDatabases()
    {
        string root = DatabaseCatalog.Root;
        if (!Directory.Exists(root))
        {
            return [];
        }

        var built = new List<BuiltDatabase>();
        foreach (string path in Directory.EnumerateFiles(root, "*.duckdb"))
        {
            var file = new FileInfo(path);
            IReadOnlyDictionary<string, string> meta = ReadMeta(path);
            string Text(string key) => meta.TryGetValue(key, out string? value) ? value : "";
            built.Add(new BuiltDatabase(
                file.FullName,
                file.LastWriteTimeUtc,
                file.Length,
                Text("GameDatabaseVersion"),
                Text("SaveName"),
                Text("SavePath"),
                DateOnly.TryParseExact(Text("SaveGameDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateOnly date) ? date : null,
                int.TryParse(Text("PlayerCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int players)
                    ? players : null)
            {
                CareerId = uint.TryParse(Text("SaveCareerId"), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out uint career) ? career : null,
            });
        }

        return built.OrderByDescending(database => database.Modified).ToList();
    }

    /// <summary>Whether the file at <paramref name="path"/> is a SQLite career file still to be converted.</summary>
    public static bool IsLegacy(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> header = stackalloc byte[16];
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                && header.SequenceEqual(SqliteHeader);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The career file to use for <paramref name="path"/>: the path itself when it is already a
    /// DuckDB file, otherwise the DuckDB file it is converted into, once. A legacy file named
    /// <c>.duckdb</c> is converted in place and kept beside it as <c>.legacy</c>; any other is
    /// converted to the same name with the <c>.duckdb</c> extension.
    /// </summary>
    public static string Upgrade(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!IsLegacy(path))
        {
            return path;
        }

        if (!path.EndsWith(".duckdb", StringComparison.OrdinalIgnoreCase))
        {
            string converted = Path.ChangeExtension(path, ".duckdb");
            // Converted by an earlier upgrade: the DuckDB file is the one in use.
            if (!File.Exists(converted) || IsLegacy(converted))
            {
                DuckDbConverter.Convert(path, converted, cancellationToken);
            }

            return converted;
        }

        string upgrading = path + ".upgrading";
        DuckDbConverter.Convert(path, upgrading, cancellationToken);
        DuckCareer.Detach(upgrading);
        File.Move(path, path + ".legacy", overwrite: true);
        File.Move(upgrading, path);
        return path;
    }

    /// <summary>
    /// The career file's meta, read without opening it for writing. Empty when the file is missing
    /// or unreadable.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadMeta(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        if (IsLegacy(path))
        {
            return BuiltDatabaseReader.ReadMeta(path);
        }

        try
        {
            using DuckDBConnection connection = DuckCareer.Open(path);
            return DuckBuild.ReadMeta(connection);
        }
        catch (Exception exception) when (exception is DuckDBException or IOException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Sets each key in the career file's meta, replacing a value already there.</summary>
    public static void WriteMeta(string path, IReadOnlyDictionary<string, string> meta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(meta);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"No career database at {path}.", path);
        }

        using DuckDBConnection connection = DuckBuild.Open(path);
        DuckBuild.WriteMeta(connection, meta);
    }
}
