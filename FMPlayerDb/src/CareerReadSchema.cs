using System.Data.Common;
using System.Reflection;
using IxreVia.Contracts.Staff;

namespace FMPlayerDb;

/// <summary>
/// What the read side knows of a career file's layout: the tables and columns it reads, and the
/// rules it applies to files built before a column existed.
/// </summary>
/// <remarks>
/// The read-side twin of <see cref="PlayerDbSchema"/>, which writes the tables: the same names
/// and rules, without the write side's table definitions.
/// </remarks>
public static class CareerReadSchema
{
    /// <summary>The uids of created players (newgens) start here in a file without flags.</summary>
    private const long CreatedUidBand = 2002000000;

    /// <summary>A person-flag word below this value is not a real flag word.</summary>
    private const long FlagWordFloor = 1048576;

    /// <summary>The person flag's creator bit.</summary>
    private const long CreatedFlag = 8;

    /// <summary>The text columns the names table copies off <c>players</c>.</summary>
    public static IReadOnlyList<string> NameColumns { get; } = ["Name", "Surname", "FullBirthName"];

    /// <summary>
    /// The per-season tables, one row per player and season: what a season file adds to a
    /// career, and what the career and its season files are read through together.
    /// </summary>
    public static IReadOnlyList<string> SeasonTables { get; } =
    [
        "player_season_stats",
        "player_season_attributes",
        "player_season_positions",
        "player_season_percentile",
    ];

    /// <summary>
    /// The columns of the <c>staff</c> table the staff search reads, one per property of
    /// <see cref="StaffRow"/> a file can store or the read can compute.
    /// </summary>
    public static IReadOnlyList<StaffReadColumn> StaffColumns { get; } = typeof(StaffRow)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanWrite && property.GetIndexParameters().Length == 0)
        .Select(property => new StaffReadColumn(property.Name, property.PropertyType))
        .ToArray();

    /// <summary>Whether the players table already carries the computed score columns.</summary>
    public static bool HasComputedColumns(IReadOnlySet<string> playerColumns)
    {
        ArgumentNullException.ThrowIfNull(playerColumns);
        var computed = IxreVia.Contracts.PlayerScoreColumns.All;
        return computed.Count == 0 || playerColumns.Contains(computed[0].Name);
    }

    /// <summary>
    /// The SQL predicate for a newgen in a file without <c>IsNewgen</c>: the person flag's creator
    /// bit where a flag word is present, else a uid in the created band.
    /// </summary>
    /// <param name="alias">Qualifies every column, for use inside a join; null leaves them bare.</param>
    public static string LegacyNewgenRule(bool hasPersonFlags, string? alias)
    {
        var prefix = alias == null ? "" : alias + ".";
        var byUid = $"{prefix}UniqueId >= {CreatedUidBand}";
        if (!hasPersonFlags)
        {
            return "(" + byUid + ")";
        }

        return $"(CASE WHEN COALESCE({prefix}PersonFlags, 0) >= {FlagWordFloor} "
            + $"THEN ({prefix}PersonFlags & {CreatedFlag}) <> 0 ELSE {byUid} END)";
    }

    /// <summary>
    /// Whether a person-flag word marks a created player, or null when the word is missing or
    /// too small to be a flag word and the uid has to decide.
    /// </summary>
    public static bool? IsCreated(long? personFlags)
        => personFlags is { } flags && flags >= FlagWordFloor ? (flags & CreatedFlag) != 0 : null;

    /// <summary>The file's meta as key and value; empty when it has no meta table. A NULL value reads as "".</summary>
    public static IReadOnlyDictionary<string, string> ReadMeta(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!DuckCareer.TableExists(connection, "meta"))
        {
            return meta;
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Key, Value FROM meta;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : DuckValues.String(reader.GetValue(1));
            }
        }

        return meta;
    }

    /// <summary>Whether the file holds a staff projection with at least one row.</summary>
    public static bool HasStaffProjection(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!DuckCareer.TableExists(connection, "staff_projection"))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM staff_projection);";
        return DuckValues.Boolean(command.ExecuteScalar());
    }
}

/// <summary>One column of the staff table as the read sees it: the <see cref="StaffRow"/> property it fills.</summary>
public sealed record StaffReadColumn(string Property, Type Type);
