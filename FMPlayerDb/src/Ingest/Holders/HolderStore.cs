/*
 * Stores identity-holder records in a DuckDB table and loads them back as PlayerHolder objects.
 * The Columns list fixes one column order, which is shared by the SELECT, the reader's positional
 * indexes, the row writer and the appender. Read checks that the table exists, then maps nullable
 * cells through small Text, Number and Date helpers. Write creates the table if needed and deletes
 * every row. It then picks the appender or the named-column row writer, depending on whether the
 * live table matches Columns exactly. Dates travel as yyyy-MM-dd text, and the sex is coded as 0,
 * 1 or 2.
 */
using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;
using FMPlayerDb.DuckDb;

namespace FMPlayerDb.Ingest.Holders;

/// <summary>
/// Reads and writes the career file's identity-holder layer — <c>player_holders</c>.
/// </summary>
public static class HolderStore
{
    /// <summary>
    /// There are 31 names, at indexes 0 to 30. Any reorder or insertion here must be matched in the
    /// reader indexes in Read, the values array in Write and the append sequence in Append, because
    /// all three are positional.
    /// </summary>
    private const string Columns =
        "HolderId, UniqueId, FirstSeenGameDate, LastSeenGameDate, IdentityGameDate, IdentitySource, "
        + "Name, FirstName, Surname, CommonName, FullBirthName, FirstNameId, SurnameId, DateOfBirth, Gender, "
        + "NationId, Nation, NationName, NationCode, HeightCm, TraitMask, TraitCount, Traits, "
        + "PotentialAbility, IsGoalkeeper, LastClubId, LastClub, LastClubName, LastCurrentAbility, "
        + "LastPositionSummary, Conflicts";

    /// <summary>Every holder, in <c>HolderId</c> order. Reads <c>main.player_holders</c> unless a schema is given;
    /// an empty list when the table is absent.</summary>
    public static List<PlayerHolder> Read(DbConnection connection, string schema = "main", DbTransaction? transaction = null)
    {
        // A missing table is not an error; callers get an empty list, so a fresh career reads as
        // having no holders.
        ArgumentNullException.ThrowIfNull(connection);
        var holders = new List<PlayerHolder>();
        if (!HasTable(connection, schema, transaction))
            return holders;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The schema is quoted rather than parameterised, because identifiers cannot be bound as
        // parameters.
        command.CommandText = $"SELECT {Columns} FROM {QuoteIdentifier(schema)}.player_holders ORDER BY HolderId;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The two first/last-seen dates are NOT NULL, so they are parsed directly; a value not
            // in yyyy-MM-dd form throws FormatException. Null PotentialAbility and Conflicts read
            // as 0, and a null IsGoalkeeper reads as false. The Gender cell decodes as 1 to male,
            // 2 to female and anything else to unknown, so the 0 that Write stores for an unknown
            // sex round-trips to null.
            holders.Add(new PlayerHolder
            {
                HolderId = reader.GetInt64(0),
                UniqueId = (uint)reader.GetInt64(1),
                FirstSeenGameDate = DateOnly.ParseExact(Text(reader, 2)!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                LastSeenGameDate = DateOnly.ParseExact(Text(reader, 3)!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                IdentityGameDate = Date(reader, 4),
                IdentitySource = Text(reader, 5),
                Name = Text(reader, 6),
                FirstName = Text(reader, 7),
                Surname = Text(reader, 8),
                CommonName = Text(reader, 9),
                FullBirthName = Text(reader, 10),
                FirstNameId = Number(reader, 11),
                SurnameId = Number(reader, 12),
                DateOfBirth = Date(reader, 13),
                IsFemale = Number(reader, 14) switch { 1 => false, 2 => true, _ => null },
                NationId = Number(reader, 15),
                Nation = Text(reader, 16),
                NationName = Text(reader, 17),
                NationCode = Text(reader, 18),
                HeightCm = Number(reader, 19),
                TraitMask = Number(reader, 20),
                TraitCount = Number(reader, 21),
                Traits = Text(reader, 22),
                PotentialAbility = (int)(Number(reader, 23) ?? 0),
                IsGoalkeeper = Number(reader, 24) == 1,
                LastClubId = Number(reader, 25),
                LastClub = Text(reader, 26),
                LastClubName = Text(reader, 27),
                LastCurrentAbility = Number(reader, 28),
                LastPositionSummary = Text(reader, 29),
                Conflicts = (int)(Number(reader, 30) ?? 0),
            });
        }
        return holders;
    }

    /// <summary>
    /// Creates the holder table when it is missing, replaces its rows with the given holders and returns the count
    /// written.
    /// </summary>
    public static int Write(DuckDBConnection connection, IEnumerable<PlayerHolder> holders, DbTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(holders);
        // The IF NOT EXISTS clauses make this step a no-op when the table and index already exist,
        // so the delete below always has a table to act on.
        DuckBuild.Execute(connection, DuckDdl.CreateTable("""
            CREATE TABLE IF NOT EXISTS player_holders (
                HolderId            INTEGER PRIMARY KEY,   -- allocated by the career file; never reused, never renumbered
                UniqueId            INTEGER NOT NULL,

                FirstSeenGameDate   TEXT NOT NULL,         -- over the saves this career has ingested
                LastSeenGameDate    TEXT NOT NULL,

                -- Identity, from the sighting with the latest IdentityGameDate that had one.
                IdentityGameDate    TEXT,                  -- NULL: no sighting located a bio (unidentified)
                IdentitySource      TEXT,                  -- 'save' | 'shipped'
                Name TEXT, FirstName TEXT, Surname TEXT, CommonName TEXT, FullBirthName TEXT,
                FirstNameId INTEGER, SurnameId INTEGER,
                DateOfBirth TEXT, Gender INTEGER,
                NationId INTEGER, Nation TEXT, NationName TEXT, NationCode TEXT,
                -- The rest of the identity a newgen fill takes from his holder (COMPANION_NO_LOCAL_DB.md §5.2).
                HeightCm INTEGER, TraitMask INTEGER, TraitCount INTEGER, Traits TEXT,

                -- The live-record fields rule 2 matches on, and a last-seen summary for display.
                PotentialAbility INTEGER, IsGoalkeeper INTEGER,
                LastClubId INTEGER, LastClub TEXT, LastClubName TEXT, LastCurrentAbility INTEGER,
                LastPositionSummary TEXT,

                Conflicts           INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS ix_player_holders_uid ON player_holders(UniqueId, FirstSeenGameDate);
            """, null, true));
        // The table is rewritten whole.
        DuckBuild.Execute(connection, "DELETE FROM player_holders;");

        // The Appender places values by position, so it is used only when the table has exactly these columns in this
        // order; otherwise the row writer names each column.
        string[] order = Columns.Split(", ");
        // The appender is positional and sends only long and string values, so it is chosen only
        // when the names match in order and every type is BIGINT or VARCHAR.
        if (HasExactlyColumns(connection, order))
            return Append(connection, holders);

        // The row writer is bound to the column names in order, so slot i in values below lands in
        // Columns[i] whatever the table's physical order is.
        using var writer = DuckRowWriter.Insert(connection, "player_holders", order);
        var written = 0;
        foreach (var h in holders)
        {
            // UniqueId is widened from uint to long, so an id such as 4,000,000,000 stays
            // positive; Read narrows it back with a uint cast. The sex is coded as null to 0,
            // female to 2 and male to 1.
            object?[] values =
            [
                h.HolderId, (long)h.UniqueId,
                Iso(h.FirstSeenGameDate), Iso(h.LastSeenGameDate),
                Iso(h.IdentityGameDate), h.IdentitySource,
                h.Name, h.FirstName, h.Surname, h.CommonName, h.FullBirthName,
                h.FirstNameId, h.SurnameId,
                Iso(h.DateOfBirth),
                h.IsFemale == null ? 0L : h.IsFemale == true ? 2L : 1L,
                h.NationId, h.Nation, h.NationName, h.NationCode,
                h.HeightCm, h.TraitMask, h.TraitCount, h.Traits,
                (long)h.PotentialAbility, h.IsGoalkeeper ? 1L : 0L,
                h.LastClubId, h.LastClub, h.LastClubName, h.LastCurrentAbility, h.LastPositionSummary,
                (long)h.Conflicts,
            ];
            // Every slot is set before each Execute, so no value carries over from the previous
            // holder.
            for (var i = 0; i < values.Length; i++)
                writer.Set(i, values[i]);
            writer.Execute();
            written++;
        }
        // The count is the number of holders enumerated, which equals the rows inserted because
        // the table was emptied first.
        return written;
    }

    /// <summary>
    /// Appends the holders through <see cref="DuckDBAppender"/>, one row per holder in the table's column order.
    /// </summary>
    private static int Append(DuckDBConnection connection, IEnumerable<PlayerHolder> holders)
    {
        var written = 0;
        // The catalog is resolved for the connection while the schema is fixed to main. This
        // matches HasTable, which looks only in the main schema.
        using (var appender = connection.CreateAppender(DuckBuild.CatalogOf(connection, "player_holders"), "main", "player_holders"))
            foreach (var h in holders)
            {
                // Each row must receive exactly 31 values in Columns order before EndRow; one
                // missing or extra append shifts every later column.
                var row = appender.CreateRow()
                    .AppendValue(h.HolderId)
                    .AppendValue((long?)h.UniqueId);
                Text(row, Iso(h.FirstSeenGameDate));
                Text(row, Iso(h.LastSeenGameDate));
                Text(row, Iso(h.IdentityGameDate));
                Text(row, h.IdentitySource);
                Text(row, h.Name);
                Text(row, h.FirstName);
                Text(row, h.Surname);
                Text(row, h.CommonName);
                Text(row, h.FullBirthName);
                Number(row, h.FirstNameId);
                Number(row, h.SurnameId);
                Text(row, Iso(h.DateOfBirth));
                // This uses the same 0/1/2 sex coding as the row-writer path, so both paths store
                // identical rows.
                _ = row.AppendValue(h.IsFemale == null ? 0L : h.IsFemale == true ? 2L : 1L);
                Number(row, h.NationId);
                Text(row, h.Nation);
                Text(row, h.NationName);
                Text(row, h.NationCode);
                Number(row, h.HeightCm);
                Number(row, h.TraitMask);
                Number(row, h.TraitCount);
                Text(row, h.Traits);
                // PotentialAbility is never null on the object, so it is appended directly;
                // IsGoalkeeper becomes 1 or 0.
                _ = row.AppendValue((long?)h.PotentialAbility)
                    .AppendValue(h.IsGoalkeeper ? 1L : 0L);
                Number(row, h.LastClubId);
                Text(row, h.LastClub);
                Text(row, h.LastClubName);
                Number(row, h.LastCurrentAbility);
                Text(row, h.LastPositionSummary);
                row.AppendValue((long?)h.Conflicts)
                    .EndRow();
                written++;
            }
        // The count is taken inside the using block; the appender is disposed before the count is
        // returned.
        return written;
    }

    private static bool HasExactlyColumns(DuckDBConnection connection, string[] names)
    {
        // The column map is compared by its key order as well as its count, so the same names in a
        // different order still fall back to the row writer.
        var actual = DuckBuild.ColumnTypes(connection, "player_holders");
        return actual.Count == names.Length
            && actual.Keys.SequenceEqual(names, StringComparer.OrdinalIgnoreCase)
            && actual.Values.All(static t => t is "BIGINT" or "VARCHAR");
    }

    /// <summary>
    /// A null string is appended as SQL NULL, so an absent name or nation stays distinguishable
    /// from an empty string.
    /// </summary>
    private static void Text(IDuckDBAppenderRow row, string? value)
    {
        if (value == null)
            row.AppendNullValue();
        else
            _ = row.AppendValue(value);
    }

    /// <summary>
    /// This is the numeric counterpart: a missing value becomes SQL NULL, and any present value is
    /// appended as a 64-bit integer.
    /// </summary>
    private static void Number(IDuckDBAppenderRow row, long? value)
    {
        if (value is long v)
            _ = row.AppendValue(v);
        else
            row.AppendNullValue();
    }


    /// <summary>
    /// For example, 1 July 2031 becomes "2031-07-01". The invariant culture keeps the digits and
    /// separators fixed, so Read can parse them back with the same exact format.
    /// </summary>
    private static string? Iso(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static bool HasTable(DbConnection connection, string schema, DbTransaction? transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // table_schema is always compared with main, while the schema argument is compared with
        // table_catalog. When the argument is main, the catalog test is delegated to
        // DuckBuild.OwnCatalogs.
        command.CommandText =
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = 'player_holders' "
            + "AND table_schema = 'main' AND (CASE WHEN $schema = 'main' THEN " + DuckBuild.OwnCatalogs("table_catalog")
            + " ELSE table_catalog = $schema END);";
        command.Parameters.Add(new DuckDBParameter("schema", schema));
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Embedded quotes are doubled, so an input such as a"b becomes "a""b" and cannot end the
    /// identifier early.
    /// </summary>
    private static string QuoteIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static string? Text(DbDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetString(i);

    private static long? Number(DbDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetInt64(i);

    /// <summary>
    /// A null cell yields null, while present text must be exactly yyyy-MM-dd or parsing throws.
    /// </summary>
    private static DateOnly? Date(DbDataReader reader, int i) =>
        Text(reader, i) is { } s ? DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
