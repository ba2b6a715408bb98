/*
 * Loads projection rows saved by an earlier build and hands one back only when its stored input
 * key equals a key freshly hashed from the current inputs. Rows come from a staged table in the
 * current connection if one exists, or else from the previous database file, attached read-only
 * and detached after use. The key is a 64-bit byte-wise xor-then-multiply hash using the FNV-1a
 * offset basis and prime, and it starts from a seed built from the key version and the attribute
 * names. The switch set to "off", a missing file or a caught read error each give an empty
 * instance. A refusal disables every lookup from then on, and the reuse counters can be added to
 * from several threads.
 */
using System.Data.Common;
using FMPlayerDb;

namespace FMScoring;

// Reuses projections from the previous build without changing arithmetic.
internal sealed class ProjectionReuse
{
    public const string Switch = "FM26TOOLS_PROJECTION_REUSE";
    private const string StagedTable = "__prior_projection";
    public const int SampleEvery = 64;
    private const int KeyVersion = 3;
    /// <summary>
    /// Enum declaration order feeds both the seed and every key, so adding or reordering attribute
    /// types changes all keys and stops any reuse.
    /// </summary>
    private static readonly FMTools.Projection.AttributeType[] AttributeOrder = Enum.GetValues<FMTools.Projection.AttributeType>();
    private static readonly ulong Seed = MakeSeed();
    private readonly IReadOnlyDictionary<long, Prior> _prior;
    private volatile string _refused;
    private long _reused;
    private long _asked;
    private ProjectionReuse(IReadOnlyDictionary<long, Prior> prior) => _prior = prior;
    public static ProjectionReuse None => new(new Dictionary<long, Prior>());
    public long Reused => Interlocked.Read(ref _reused);
    public long Asked => Interlocked.Read(ref _asked);
    public int Offered => _prior.Count;
    public string Refused => _refused;
    /// <summary>
    /// Returns the prior row only when nothing has been refused, the id is present and the stored
    /// key matches, and otherwise returns null.
    /// </summary>
    public Prior For(long uniqueId, long key) => _refused is null && _prior.TryGetValue(uniqueId, out var value) && value.Key == key ? value : null;
    /// <summary>
    /// Only the first reason is kept, and any later call leaves it unchanged.
    /// </summary>
    public void Refuse(string reason) { if (_refused is null) _refused = reason; }
    public void Count(long reused, long asked) { Interlocked.Add(ref _reused, reused); Interlocked.Add(ref _asked, asked); }
    /// <summary>
    /// For example, key 128 is sampled and key 130 is not.
    /// </summary>
    public static bool Sampled(long key) => key % SampleEvery == 0;

    public static long Key(FMTools.Projection.HiddenProjectionInput input)
    {
        var hash = Seed;
        Mix(ref hash, input.Position.GetType().Name);
        // A missing role hashes as an empty string, which mixes only a length of 0.
        Mix(ref hash, input.Role?.GetType().Name ?? "");
        Mix(ref hash, (int)input.Horizon);
        Mix(ref hash, input.Age);
        Mix(ref hash, input.CurrentAbility);
        Mix(ref hash, input.PotentialAbility);
        // Absent optional values are hashed as -1, so an absent value hashes differently from a 0.
        Mix(ref hash, input.Professionalism ?? -1);
        Mix(ref hash, input.Ambition ?? -1);
        Mix(ref hash, input.Pressure ?? -1);
        Mix(ref hash, input.Temperament ?? -1);
        Mix(ref hash, input.Controversy ?? -1);
        Mix(ref hash, input.Adaptability ?? -1);
        Mix(ref hash, input.InjuryProneness);
        Mix(ref hash, input.HeightCm);
        Mix(ref hash, input.IsGeneratedPlayer ? 1 : 0);
        Mix(ref hash, input.GameEdition);
        Mix(ref hash, input.Versatility ?? -1);
        Mix(ref hash, input.CurrentReputation ?? -1);
        Mix(ref hash, input.PotentialAbilityMax ?? -1);
        // True hashes as 1, false as 0 and an absent value as -1.
        Mix(ref hash, input.PotentialAbilityIsRange is { } range ? range ? 1 : 0 : -1);
        // Attributes missing from the dictionary hash as -1, in the same fixed order every time.
        foreach (var type in AttributeOrder) Mix(ref hash, input.CurrentAttributes.TryGetValue(type, out var value) ? value : -1);
        return (long)hash;
    }

    private static ulong MakeSeed()
    {
        var hash = 14695981039346656037UL;
        Mix(ref hash, KeyVersion);
        foreach (var type in AttributeOrder) Mix(ref hash, type.ToString());
        return hash;
    }

    private static void Mix(ref ulong hash, int value)
    {
        // The lowest byte goes in first, so the value 1 mixes the bytes 1, 0, 0, 0, with an xor
        // then a multiply for each byte.
        for (var i = 0; i < 4; i++)
        {
            hash = (hash ^ (byte)(value >> i * 8)) * 1099511628211UL;
        }
    }

    private static void Mix(ref ulong hash, string value)
    {
        // Mixing the length first means "ab"+"c" and "a"+"bc" give different hashes.
        Mix(ref hash, value.Length);
        foreach (var character in value) Mix(ref hash, character);
    }

    public static ProjectionReuse Read(DbConnection connection, string previousPath, IReadOnlyList<string> developing)
    {
        if (string.Equals(Environment.GetEnvironmentVariable(Switch), "off", StringComparison.OrdinalIgnoreCase)) return None;
        try
        {
            if (DuckBuild.TableExists(connection, StagedTable))
                return new(ReadRows(connection, $"main.{StagedTable}", DuckBuild.OwnCatalogs("database_name"), StagedTable, developing));
            if (previousPath is null || !File.Exists(previousPath)) return None;
            // Forward slashes and doubled single quotes let the path sit inside the quoted SQL
            // literal.
            var path = Path.GetFullPath(previousPath).Replace('\\', '/').Replace("'", "''");
            DuckBuild.Execute(connection, $"ATTACH '{path}' AS reuse_projection (READ_ONLY);");
            try
            {
                return new(ReadRows(connection, "reuse_projection.main.player_projection", "database_name = 'reuse_projection'", "player_projection", developing));
            }
            finally
            {
                // Detaching in finally frees the alias even when reading throws, so a later attach
                // can reuse the name.
                DuckBuild.Execute(connection, "DETACH reuse_projection;");
            }
        }
        catch (Exception exception) when (exception is DbException or IOException or InvalidCastException)
        {
            return None;
        }
    }

    private static Dictionary<long, Prior> ReadRows(DbConnection connection, string source, string catalogFilter, string table, IReadOnlyList<string> developing)
    {
        var rows = new Dictionary<long, Prior>();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"SELECT column_name FROM duckdb_columns() WHERE {catalogFilter} AND schema_name = 'main' " +
                              $"AND table_name = '{table}';";
            using var reader = command.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(0));
        }
        var required = new List<string>
        {
            "UniqueId", "ProjectionInputKey", "ProjectionModel", "ToAbility", IxreVia.Contracts.PlayerProjectionColumns.Max("HeightCm")
        };
        required.AddRange(developing.Select(IxreVia.Contracts.PlayerProjectionColumns.Max));
        // If any required column is missing, no rows are returned and nothing is reused, because
        // the select below would otherwise fail.
        if (!required.All(columns.Contains)) return rows;
        using var select = connection.CreateCommand();
        select.CommandText = $"SELECT {string.Join(", ", required.Select(column => $"\"{column}\""))} FROM {source} " +
                             "WHERE \"ProjectionInputKey\" IS NOT NULL AND \"ProjectionModel\" IS NOT NULL;";
        using var rowReader = select.ExecuteReader();
        while (rowReader.Read())
        {
            var maxima = new int[developing.Count];
            // The first five selected columns are fixed, so developing column i is read at ordinal
            // 5 + i.
            for (var i = 0; i < maxima.Length; i++) maxima[i] = rowReader.GetInt32(5 + i);
            // A duplicate UniqueId overwrites the earlier row.
            rows[rowReader.GetInt64(0)] = new(rowReader.GetInt64(1), rowReader.GetString(2), rowReader.GetInt32(3), rowReader.GetInt32(4), maxima);
        }
        return rows;
    }

    public sealed record Prior(long Key, string Model, int ToAbility, int HeightCm, int[] Maxima);
}
