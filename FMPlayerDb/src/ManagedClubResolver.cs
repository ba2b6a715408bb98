using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// Finds the club run by the first human manager in a save that holds one.
/// Its reputation comes from the file's <c>club_state</c>, and its highest
/// wage and squad size come from the file's players at that club. The result
/// can be written to the file's meta and read back from it.
/// </summary>
public static class ManagedClubResolver
{
    /// <summary>The club id a save gives a manager who has no club.</summary>
    public const uint Unemployed = 4_294_967_295;

    /// <summary>
    /// A club whose id is at or above this value has its reputation flagged
    /// as suspect.
    /// </summary>
    private const uint ExtendedPoolFirstClubId = 2_000_000_000;

    /// <summary>
    /// Opens the file and resolves the club of the first human manager in the
    /// header who holds one. Null when no human holds a club.
    /// </summary>
    public static ManagedClub? Resolve(SaveHeader header, string databasePath)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();

        return Resolve(header, connection);
    }

    /// <summary>
    /// Reads through a connection that is already open, so that the importer
    /// can keep a single connection for the whole write.
    /// </summary>
    public static ManagedClub? Resolve(SaveHeader header, SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(connection);

        // The index counts every listed human, clubless ones included. Example: humans
        // [unemployed, club 42] give index 1 and a count of 2.
        var (human, index) = FindHuman(header);
        if (human is null)
            return null;

        // Reputation is null when club_state has no row for the club or holds NULL. Suspect
        // depends only on the id.
        var (reputation, suspect) = ReadReputation(connection, human.ClubId);
        // MaxWage is null when the club has no players or every wage is NULL. The count still
        // includes players with a NULL wage.
        var (maxWage, squad) = ReadSquadWages(connection, human.ClubId);

        return new ManagedClub(
            human.ClubId,
            human.Manager,
            human.Club,
            reputation,
            suspect,
            maxWage,
            squad)
        {
            HumanManagerCount = header.Humans.Count,
            HumanManagerIndex = index,
        };
    }

    /// <summary>
    /// The first listed human who holds a club, and where it sits.
    /// </summary>
    private static (SaveHumanManager? Human, int Index) FindHuman(SaveHeader header)
    {
        for (var index = 0; index < header.Humans.Count; index++)
        {
            var human = header.Humans[index];
            if (HasClub(human.ClubId))
                return (human, index);
        }

        return (null, -1);
    }

    /// <summary>
    /// Both 0 and Unemployed mean no club.
    /// </summary>
    private static bool HasClub(uint clubId)
        => clubId != 0 && clubId != Unemployed;

    private static (int? Value, bool Suspect) ReadReputation(
        SqliteConnection connection,
        uint clubId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT Reputation FROM club_state WHERE ClubId = $id LIMIT 1;";
        // Bound as a 64-bit value, so ids above the int range stay positive.
        command.Parameters.AddWithValue("$id", (long)clubId);

        var result = command.ExecuteScalar();
        // Convert.ToInt32 throws if the stored reputation is outside the int range.
        var value = result is null or DBNull
            ? (int?)null
            : Convert.ToInt32(result);

        return (value, clubId >= ExtendedPoolFirstClubId);
    }

    private static (int? MaxWage, int SquadSize) ReadSquadWages(
        SqliteConnection connection,
        uint clubId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT MAX(WageGbpPerWeek), COUNT(*)
            FROM players
            WHERE ClubId = $id;
            """;
        command.Parameters.AddWithValue("$id", (long)clubId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return (null, 0);

        return (
            reader.IsDBNull(0) ? null : (int?)reader.GetInt64(0),
            (int)reader.GetInt64(1));
    }

    /// <summary>
    /// The SaveManaged* keys for the importer's meta. When there is no club or
    /// no value, a key is written as an empty string rather than left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ToMeta(ManagedClub? club)
    {
        // Every key is always written, so a later write with no club blanks all values left from
        // an earlier one.
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        meta["SaveManagedClubId"] = club?.ClubId.ToString() ?? "";
        meta["SaveManagedClub"] = club?.ClubName ?? "";
        meta["SaveManagedClubManager"] = club?.ManagerName ?? "";
        meta["SaveManagedClubReputation"] = club?.Reputation?.ToString() ?? "";
        // Empty, not "0", when there is no club, so absence stays distinguishable from "not
        // suspect".
        meta["SaveManagedClubReputationSuspect"] =
            club is null ? "" : (club.ReputationIsSuspect ? "1" : "0");
        meta["SaveManagedClubMaxWagePerWeek"] = club?.MaxWagePerWeek?.ToString() ?? "";
        meta["SaveManagedClubSquadSize"] = club?.SquadSize.ToString() ?? "";
        meta["SaveManagedClubHumanCount"] = club?.HumanManagerCount.ToString() ?? "";
        meta["SaveManagedClubHumanIndex"] = club?.HumanManagerIndex.ToString() ?? "";
        return meta;
    }

    /// <summary>
    /// Reads the club back from a file's meta. Returns null when meta names no
    /// club. A missing count means one human, and a missing index means the
    /// first.
    /// </summary>
    public static ManagedClub? FromMeta(IReadOnlyDictionary<string, string> meta)
    {
        ArgumentNullException.ThrowIfNull(meta);

        // A blank or non-numeric id, 0, or Unemployed all give null. ToMeta(null) therefore reads
        // back as null.
        var id = Text(meta, "SaveManagedClubId");
        if (id is null || !uint.TryParse(id, out var clubId))
            return null;

        if (!HasClub(clubId))
            return null;

        return new ManagedClub(
            clubId,
            Text(meta, "SaveManagedClubManager") ?? "",
            Text(meta, "SaveManagedClub") ?? "",
            Number(meta, "SaveManagedClubReputation"),
            Text(meta, "SaveManagedClubReputationSuspect") == "1",
            Number(meta, "SaveManagedClubMaxWagePerWeek"),
            Number(meta, "SaveManagedClubSquadSize") ?? 0)
        {
            HumanManagerCount = Number(meta, "SaveManagedClubHumanCount") ?? 1,
            HumanManagerIndex = Number(meta, "SaveManagedClubHumanIndex") ?? 0,
        };
    }

    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, string> meta, string key)
        => meta.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

    private static int? Number(IReadOnlyDictionary<string, string> meta, string key)
    {
        // Text that does not parse as an int counts as missing.
        var value = Text(meta, key);
        return value is not null && int.TryParse(value, out var number)
            ? number
            : null;
    }
}
