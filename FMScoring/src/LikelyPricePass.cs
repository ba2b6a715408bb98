/*
 * Prices every player in a DuckDB player database and writes each asking price and its basis back
 * into the players table. It reads players in pages ordered by UniqueId and turns each row into
 * calculator inputs. Every non-empty page is counted by basis and written through one row writer,
 * which is created on the first page and reused until the end. The order of steps matters: the
 * columns are ensured and cleared first, then every page is written, the staged writes are
 * finished, the filter tables are rebuilt, and the meta is written last with the final counts.
 */
using System.Data.Common;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using FMPlayerDb;
using DuckBuild = FMPlayerDb.DuckBuild;
using DuckSchema = FMPlayerDb.DuckSchema;

namespace FMScoring;

/// <summary>
/// Likely asking price over a player database: what would a club accept.
///
/// The basis saying which price is FM's own is in the database, not in this file.
/// </summary>
public sealed class LikelyPricePass
{
    /// <summary>
    /// When the players table lacks this column, Select reads a NULL literal in its place, and the
    /// meta records the column as absent.
    /// </summary>
    public const string SaveValueColumn = "SaveTransferValueGbp";

    /// <summary>
    /// Bounds both the LIMIT of each read and the capacity of the in-memory page.
    /// </summary>
    private const int PageSize = 20000;
    // One captured placement, surfaced to the caller whose rows were just replaced.
    internal WriteTurn? Turn { get; init; }

    // The columns the pass writes as a matter of course. Dropped ahead of the captured turn's own
    // list, so its place within the list is the one the turn was captured in.
    private static readonly string[] Cleared =
        [.. LikelyPriceColumns.All.Select(c => c.Name)];

    /// <summary>
    /// One calculator serves every player in the pass, built once from the weights given to the
    /// constructor.
    /// </summary>
    private readonly LikelyPriceCalculator _calculator;

    /// <summary>
    /// True when the caller is finishing the filter table itself (FinishPlayerDb does, after
    /// color). Rebuilding here too would sort the table twice.
    /// </summary>
    public bool PartOfRun { get; init; }

    public LikelyPricePass(PriceWeights? weights = null)
    {
        _calculator = new LikelyPriceCalculator(weights);
    }

    public async Task<LikelyPriceResult> RunAsync(
        string databasePath,
        IProgress<LikelyPriceProgress>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        // Checked before opening, so a wrong path fails with the path attached instead of inside
        // DuckBuild.Open.
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);

        progress?.Report(new LikelyPriceProgress("Preparing the columns", 0, 0));
        // Must run before Clear and before any update, so that a database written without the
        // price columns gains them first.
        DuckSchema.EnsureLikelyPriceColumns(connection);
        // A standalone pass drops the filter tables here and rebuilds them only after every page
        // is written. When PartOfRun is set, the caller owns both steps.
        if (!PartOfRun)
        {
            DuckSchema.DropFilterTables(connection);
        }
        // Clears the pass's own columns before any page is written, so players that are not
        // re-priced keep no stale values.
        PassWrites.Clear(connection, PartOfRun, Cleared);

        // Null when meta has no SaveGameDate or its text does not parse; every player is then
        // mapped without a game date.
        var gameDate = ReadGameDate(connection);
        var playerColumns = DuckBuild.Columns(connection, "players");
        // These probes let older databases run. Select substitutes NULL for a missing column, so
        // ordinals 13 and 14 keep their meaning either way.
        var hasDivision = DuckBuild.Columns(connection, "club_state").Contains("DivisionId");
        var hasSaveValue = playerColumns.Contains(SaveValueColumn);
        // Used only as the denominator of progress reports.
        var total = DuckBuild.Count(connection, "SELECT COUNT(*) FROM players;");

        long fromSave = 0;
        long estimated = 0;
        long unknown = 0;
        // Keyset cursor: each page asks for UniqueId greater than the last id read. For example, a
        // page ending at id 40213 makes the next query start at 40214 or above, with no OFFSET
        // scan.
        var after = long.MinValue;
        // Stays null until WritePage creates it through ref on the first non-empty page. On an
        // empty players table it reaches Finish still null.
        DuckRowWriter? writer = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The whole page is read and the reader closed before any update runs on the same
            // connection.
            var page = new List<(long uniqueId, LikelyPrice price)>(PageSize);
            using (var read = connection.CreateCommand())
            {
                read.CommandText = Select(hasDivision, hasSaveValue);
                read.Parameters.Add(new DuckDBParameter("after", after));
                read.Parameters.Add(new DuckDBParameter("limit", PageSize));
                using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var uniqueId = reader.GetInt64(0);
                    page.Add((uniqueId, Price(reader, gameDate)));
                    after = uniqueId;
                }
            }
            // Only an empty page stops the loop. A short last page is still written, and one more
            // query then returns nothing.
            if (page.Count == 0)
            {
                break;
            }

            foreach (var (_, price) in page)
            {
                // SaveValue and None are counted separately, and every other basis counts as an
                // estimate.
                switch (price.Basis)
                {
                    case PriceBasis.SaveValue:
                        fromSave++;
                        break;
                    case PriceBasis.None:
                        unknown++;
                        break;
                    default:
                        estimated++;
                        break;
                }
            }
            WritePage(connection, page, ref writer, cancellationToken, PartOfRun);
            // The three tallies add up to the number of rows priced so far.
            progress?.Report(new LikelyPriceProgress("Pricing players", fromSave + estimated + unknown, total));
        }

        // Receives the writer shared across pages, which may be null, together with the same
        // column list and captured turn used by Clear.
        PassWrites.Finish(connection, writer, PartOfRun, Cleared, Turn, cancellationToken);

        if (!PartOfRun)
        {
            progress?.Report(new LikelyPriceProgress("Rebuilding the filter table", total, total));
            DuckSchema.RebuildFilterTables(connection);
        }

        // Runs after the rebuild, so the meta records only a pass whose pages were all written.
        WriteMeta(connection, fromSave, estimated, unknown, gameDate, hasSaveValue);

        return new LikelyPriceResult(databasePath, fromSave, estimated, unknown, gameDate, stopwatch.Elapsed);
    }

    /// <summary>
    /// Column order is fixed: 0 is UniqueId, 1 to 12 are player fields, 13 is division reputation
    /// and 14 is the save value. Price reads by ordinal, so the two methods must change together.
    /// NULLIF turns a division reputation of 0 into NULL. The LEFT JOINs keep players who have no
    /// club_state or competition row.
    /// </summary>
    private static string Select(bool hasDivision, bool hasSaveValue) =>
        "SELECT p.UniqueId, p.WorldReputation, p.CurrentReputation, p.CurrentAbility, p.PotentialAbility, "
        + "       p.Age, p.WageGbpPerWeek, p.ContractExpiryDate, p.ClubId, p.ClubSource, p.IsInLoadedLeague, "
        + "       p.MinimumFeeReleaseClauseGbp, p.IsRetiring, "
        + (hasDivision ? "NULLIF(d.Reputation, 0), " : "NULL, ")
        + (hasSaveValue ? "p.SaveTransferValueGbp " : "NULL ")
        + "FROM players p "
        + (hasDivision
            ? "LEFT JOIN club_state cs ON cs.ClubId = p.ClubId LEFT JOIN competitions d ON d.Id = cs.DivisionId "
            : "")
        + "WHERE p.UniqueId > $after ORDER BY p.UniqueId LIMIT $limit;";

    /// <summary>
    /// Builds a PlayerRow, maps it with the game date and division reputation, overlays the save
    /// value, and asks the calculator.
    /// </summary>
    private LikelyPrice Price(DbDataReader reader, DateOnly? gameDate)
    {
        // Nullable columns stay null. IsInLoadedLeague is false for both NULL and 0.
        var player = new PlayerRow
        {
            UniqueId = reader.GetInt64(0),
            WorldReputation = IntOrZero(reader, 1),
            CurrentReputation = IntOrZero(reader, 2),
            CurrentAbility = IntOrZero(reader, 3),
            PotentialAbility = IntOrZero(reader, 4),
            Age = IntOrZero(reader, 5),
            WageGbpPerWeek = reader.IsDBNull(6) ? null : reader.GetInt32(6),
            ContractExpiryDate = reader.IsDBNull(7) ? null : reader.GetString(7),
            ClubId = IntOrZero(reader, 8),
            ClubSource = reader.IsDBNull(9) ? null : reader.GetString(9),
            IsInLoadedLeague = !reader.IsDBNull(10) && reader.GetInt64(10) != 0,
            MinimumFeeReleaseClauseGbp = reader.IsDBNull(11) ? null : reader.GetInt32(11),
            IsRetiring = reader.IsDBNull(12) ? null : reader.GetInt32(12),
        };
        var inputs = LikelyPriceMapper.ToInputs(player, gameDate, reader.IsDBNull(13) ? null : reader.GetInt32(13));
        // The save value is overlaid only when present, so a NULL leaves whatever value the mapper
        // set.
        if (!reader.IsDBNull(14))
        {
            inputs = inputs with { SaveTransferValueGbp = reader.GetInt64(14) };
        }
        return _calculator.Calculate(inputs);
    }

    /// A column this build knows but the database was written before holds NULL -- which is
    /// what "not known" means everywhere else in the model.
    private static int IntOrZero(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);

    private static void WritePage(
        DuckDBConnection connection,
        List<(long uniqueId, LikelyPrice price)> page,
        ref DuckRowWriter? writer,
        CancellationToken cancellationToken,
        bool partOfRun = false
    )
    {
        // The writer is created on the first call only and written back to the caller's variable
        // through ref. Every later page reuses it.
        var update = writer ??= PassWrites.Staged(
            DuckRowWriter.Update(connection, "players", "UniqueId", ["AskingPriceGbp", "AskingPriceBasis"]),
            partOfRun
        );
        foreach (var (uniqueId, price) in page)
        {
            // Cancellation is checked per row, so a large page can stop part-way.
            cancellationToken.ThrowIfCancellationRequested();
            update.SetKey(uniqueId);
            update.Set(0, price.PriceGbp);
            // Basis None is stored as NULL, and any other basis is stored as its enum name.
            update.Set(1, price.Basis == PriceBasis.None ? null : price.Basis.ToString());
            update.Execute();
        }
    }

    /// <summary>
    /// A non-string value, or text that does not parse under the invariant culture, gives null.
    /// </summary>
    private static DateOnly? ReadGameDate(DuckDBConnection connection)
    {
        var raw = DuckBuild.Scalar(connection, "SELECT Value FROM meta WHERE Key = 'SaveGameDate' LIMIT 1;");
        return raw is string text && DateOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    private static void WriteMeta(
        DuckDBConnection connection,
        long fromSave,
        long estimated,
        long unknown,
        DateOnly? gameDate,
        bool hasSaveValue
    )
    {
        // The counts are formatted with the invariant culture, so readers of meta get plain digits
        // whatever the machine locale.
        DuckBuild.WriteMeta(
            connection,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["LikelyPriceScoredUtc"] = DateTime.UtcNow.ToString("O"),
                ["LikelyPriceAsOf"] = gameDate?.ToString("O") ?? "",
                ["LikelyPriceFromSave"] = fromSave.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["LikelyPriceEstimated"] = estimated.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["LikelyPriceUnknown"] = unknown.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["LikelyPriceSaveValueColumn"] = hasSaveValue ? "present" : "absent - every price is an estimate",
                ["LikelyPriceModel"] =
                    "AskingPriceBasis SaveValue is FM's own asking price read from the save (cluster+97), "
                    + "exactly as stored; 300,000,000 is how FM stores not for sale. Every other basis is an "
                    + "FM26Tools ESTIMATE. plans/LIKELY_ASKING_PRICE.md, scratchpad/py/likely_price/"
                    + "SAVE_TRANSFER_VALUE.md",
            }
        );
    }
}
