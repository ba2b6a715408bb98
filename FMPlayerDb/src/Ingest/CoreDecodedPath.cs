using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using FMDatabase;
using FMPlayerDb.Decode;
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Ingest;

/// <summary>
/// The outcome of one decoded-core ingest: how many players were loaded and
/// resolved, how many records and new holders were written, how many values
/// were kept, why a prior was refused (if it was), how many players stayed
/// unidentified, the history note, and whether the shipped core was built.
/// </summary>
public sealed record DecodedCoreResult(
    int Players,
    int Resolved,
    int Records,
    int NewHolders,
    int ValuesKept,
    string PriorRefusal,
    int Unidentified,
    string History,
    bool ShippedBuilt);

/// <summary>How many missing values the locator's carried prior supplied, per kind.</summary>
/// <remarks>
/// Empty when no prior is supplied, when the prior is not from the same
/// career, when it is from a <i>newer</i> save (the prior must be no newer
/// than the save being ingested), or when a run finds nothing to fill.
/// The fill is <c>COALESCE(existing, prior)</c> per block, never an
/// overwrite: a value the save tables already hold is the newer read and
/// always wins. Each kind counts one per person touched.
/// </remarks>
public sealed record LocatorFillCounts(
    int Wages,
    int ContractTerms,
    int JoinDates,
    int Personalities,
    int Clubs,
    int Identities)
{
    /// <summary>Nothing filled; the result when no prior, a foreign prior, or a shape mismatch elides the fill.</summary>
    public static LocatorFillCounts None { get; } = new(0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Identities is part of the total even though Fill always passes zero for it.
    /// </summary>
    public int Total => Wages + ContractTerms + JoinDates + Personalities + Clubs + Identities;
}

/// <summary>
/// The carried-prior locator merge: columns the save's own records leave
/// empty are filled from the prior ingest, attached as the <c>prior</c>
/// catalog. The save's own values rule where they exist; what remains is
/// filled with the gaps counted.
/// </summary>
/// <remarks>
/// Only ever fills, and a prior is used only when it is for the same
/// career, no newer than this save, and its own shape has every column the
/// fill reads. A missing column or a wrong-career prior elides that fill
/// rather than failing the ingest. It cannot fill a player who has no
/// prior row.
/// </remarks>
public static class LocatorMerge
{
    /// <summary>
    /// The personality columns the fill carries: adaptability plus the
    /// hidden attributes <c>FMDatabase.PersonRecord</c> defines.
    /// </summary>
    private static readonly string[] PersonalityColumns = ["Adaptability", .. FMDatabase.PersonRecord.HiddenAttributes];

    /// <summary>
    /// The prior's player columns the fill reads. A fill whose columns the
    /// prior's shape lacks is skipped, since <c>COALESCE</c> cannot name a
    /// column the prior does not have.
    /// </summary>
    /// <remarks>
    /// Public so the locator can merge the exact same set into its own
    /// prior-supplemented view. <c>HolderId</c> is the identity both sides
    /// match on when the prior holds resolved holders.
    /// </remarks>
    public static IReadOnlyList<string> PriorPlayerColumns { get; } =
    [
        "UniqueId", "HolderId", "PotentialAbility", "IsGoalkeeper",
        "WageSource", "WageGbpPerWeek", "ContractSource", "ContractStartDate",
        "ContractExpiryDate", "ContractExpiryYear", "SquadStatus", "SquadStatusName",
        "ContractJoinedDate", "PersonalitySource",
        // The personality vector, then every column the clubs ride on.
        .. PersonalityColumns,
        "ClubSource", "ClubId", "Club", "ClubName",
        "LoanClubId", "LoanClub", "LoanClubName",
        "StartingCurrentAbility",
    ];

    /// <summary>
    /// Fills the load's missing facts from the carried prior, in place, and
    /// reports what each kind filled. Safe to call when no prior, or an
    /// unusable prior, was supplied: it changes nothing and explains why.
    /// </summary>
    public static (LocatorFillCounts Counts, string? Skipped) Fill(
        DbConnection connection, DbTransaction transaction,
        uint careerId, DateOnly gameDate)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // HasTable treats a table with no columns as absent. Checking for it before judging lets a
        // prior without players report that reason rather than a meta one.
        if (!HasTable(connection, transaction, "prior", "players"))
            return (LocatorFillCounts.None, "the prior has no players table");
        var judgment = Judge(connection, transaction, careerId, gameDate);
        if (judgment is not null) return (LocatorFillCounts.None, judgment);
        // Column names compare case-insensitively, so AllIn accepts the prior's columns in any
        // case.
        var prior = ReadColumns(connection, transaction, "prior", "players");
        // UniqueId must always match, and this clause is added to it. Under the fallback, a player
        // whose PotentialAbility or IsGoalkeeper differs between the two reads, or is NULL on
        // either side, matches no prior row and gets no fill.
        var shared = AllIn(["HolderId"], prior) && HasResolvedHolders(connection, transaction)
            ? "prev.HolderId = players.HolderId"
            // Fallback match key for a prior without resolved holder identities:
            // the combination of ability and position is the best it can offer.
            : "prev.PotentialAbility = players.PotentialAbility AND prev.IsGoalkeeper = players.IsGoalkeeper";
        var filledWages = 0;
        var filledTerms = 0;
        var filledJoins = 0;
        var filledPersonalities = 0;
        var filledClubs = 0;
        // A prior wage fills only a nulled wage, only when the prior's meta says
        // its wages were read from contracts, and only where the prior's own
        // wage was itself a save read.
        if (AllIn(["WageSource", "WageGbpPerWeek"], prior) && PriorMeta(connection, transaction, "SaveWageReader") == "contract")
        {
            // This runs only when the meta value equals "contract"; a missing key yields null and
            // skips the wage fill.
            filledWages = Execute(connection, transaction,
                $"UPDATE players SET WageGbpPerWeek = prev.WageGbpPerWeek, WageSource = prev.WageSource\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND players.WageSource IS NULL\n" +
                $"  AND prev.WageSource = '{WageSource.Save}'\n" +
                $"  AND prev.WageGbpPerWeek IS NOT NULL");
        }
        // A contract's terms fill as one block (dates, expiry year and squad
        // status together) over a block that holds no save terms yet; the join
        // date fills separately over a block that holds no save join date yet.
        // A block that ends up with both is marked as a full save read.
        if (AllIn(["ContractSource", "ContractStartDate", "ContractExpiryDate", "ContractExpiryYear",
            "SquadStatus", "SquadStatusName", "ContractJoinedDate"], prior))
        {
            // Rows already at SaveTerms or Save are excluded, so save-read terms are never
            // replaced. A row at SaveJoined that gains terms becomes Save; any other row becomes
            // SaveTerms.
            filledTerms = Execute(connection, transaction,
                $"UPDATE players SET\n" +
                $"    ContractStartDate = prev.ContractStartDate,\n" +
                $"    ContractExpiryDate = prev.ContractExpiryDate,\n" +
                $"    ContractExpiryYear = prev.ContractExpiryYear,\n" +
                $"    SquadStatus = prev.SquadStatus,\n" +
                $"    SquadStatusName = prev.SquadStatusName,\n" +
                $"    ContractSource = CASE\n" +
                $"        WHEN players.ContractSource = '{ContractSource.SaveJoined}' THEN '{ContractSource.Save}'\n" +
                $"        ELSE '{ContractSource.SaveTerms}' END\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND (players.ContractSource IS NULL OR players.ContractSource IN\n" +
                $"      ('{ContractSource.Import}', '{ContractSource.SaveJoined}'))\n" +
                $"  AND prev.ContractSource IN ('{ContractSource.SaveTerms}', '{ContractSource.Save}')");
            // The terms fill above must run first in this transaction: a row it just marked
            // SaveTerms is matched here and raised to Save. For example, a row at NULL with a
            // prior at Save becomes SaveTerms, then Save, with both blocks filled.
            filledJoins = Execute(connection, transaction,
                $"UPDATE players SET\n" +
                $"    ContractJoinedDate = prev.ContractJoinedDate,\n" +
                $"    ContractSource = CASE\n" +
                $"        WHEN players.ContractSource = '{ContractSource.SaveTerms}' THEN '{ContractSource.Save}'\n" +
                $"        ELSE '{ContractSource.SaveJoined}' END\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND (players.ContractSource IS NULL OR players.ContractSource IN\n" +
                $"      ('{ContractSource.Import}', '{ContractSource.SaveTerms}'))\n" +
                $"  AND prev.ContractSource IN ('{ContractSource.SaveJoined}', '{ContractSource.Save}')\n" +
                $"  AND prev.ContractJoinedDate IS NOT NULL");
        }
        // Personality: a prior personality block that is itself a save read
        // fills a block the current load left without a source.
        if (AllIn(["PersonalitySource", .. PersonalityColumns], prior))
        {
            // Column names are spliced into the SQL. The whole vector is copied as one block
            // together with its source.
            filledPersonalities = Execute(connection, transaction,
                $"UPDATE players SET\n    {string.Join(",\n    ", PersonalityColumns.Select(c => $"{c} = prev.{c}"))},\n" +
                $"    PersonalitySource = prev.PersonalitySource\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND players.PersonalitySource IS NULL\n" +
                $"  AND prev.PersonalitySource = '{PersonalitySource.Save}'");
        }
        // Clubs: a prior club block with a source and a real club fills a
        // block the current load left without a source, loan club included
        // when the prior carries it.
        if (AllIn(["ClubSource", "ClubId", "Club", "ClubName"], prior))
        {
            var loanCols = AllIn(["LoanClubId", "LoanClub", "LoanClubName"], prior)
                ? ", LoanClubId = prev.LoanClubId, LoanClub = prev.LoanClub, LoanClubName = prev.LoanClubName" : "";
            // ClubId > 0 rejects a zero or NULL club. Loan columns are copied only when the prior
            // has all three; otherwise the current loan columns stay as they are.
            filledClubs = Execute(connection, transaction,
                $"UPDATE players SET ClubId = prev.ClubId, Club = prev.Club, ClubName = prev.ClubName,\n" +
                $"    ClubSource = prev.ClubSource{loanCols}\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND players.ClubSource IS NULL\n" +
                $"  AND prev.ClubSource IS NOT NULL\n" +
                $"  AND prev.ClubId > 0");
        }
        // StartingCurrentAbility is carried forward from the prior whenever the
        // prior holds one; rows that already match are left untouched.
        if (AllIn(["StartingCurrentAbility"], prior))
        {
            Execute(connection, transaction,
                $"UPDATE players SET StartingCurrentAbility = prev.StartingCurrentAbility\n" +
                $"FROM prior.players AS prev\n" +
                $"WHERE prev.UniqueId = players.UniqueId AND {shared}\n" +
                $"  AND prev.StartingCurrentAbility IS NOT NULL\n" +
                $"  AND players.StartingCurrentAbility IS DISTINCT FROM prev.StartingCurrentAbility");
        }
        return (new LocatorFillCounts(filledWages, filledTerms, filledJoins, filledPersonalities, filledClubs, 0), null);
    }

    /// <summary>
    /// Whether the carried prior is usable for this save: the same career
    /// and a recorded game date no newer than this save's. Null when usable;
    /// otherwise a human-readable reason, surfaced rather than silently swallowed.
    /// </summary>
    private static string? Judge(DbConnection connection, DbTransaction transaction, uint careerId, DateOnly gameDate)
    {
        if (!HasTable(connection, transaction, "prior", "meta"))
            return "the prior has no meta table";
        // A missing SaveCareerId reads as null, which fails to parse and refuses the prior.
        if (!uint.TryParse(PriorMeta(connection, transaction, "SaveCareerId"), out var priorCareer))
            return "the prior records no save";
        if (priorCareer != careerId)
            return "the prior holds a different career";
        // Only the exact yyyy-MM-dd form is accepted; any other spelling counts as no recorded
        // date.
        if (!DateOnly.TryParseExact(PriorMeta(connection, transaction, "SaveGameDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var priorDate))
            return "the prior does not record its save's date";
        // A prior from the same game day is accepted; only a strictly later date refuses it.
        if (priorDate > gameDate)
            return $"the prior holds a newer save ({priorDate:d MMM yyyy})";
        return null;
    }

    /// <summary>
    /// Whether any prior row carries a resolved holder identity (a nonzero
    /// HolderId); only then is HolderId used as the match key.
    /// </summary>
    private static bool HasResolvedHolders(DbConnection connection, DbTransaction transaction)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM prior.players WHERE HolderId <> 0);";
        // A NULL HolderId fails "<> 0", so a prior of only zero or NULL holders falls back to the
        // ability and position key. EXISTS gives a boolean, which converts to 1 or 0.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    private static string? PriorMeta(DbConnection connection, DbTransaction transaction, string key)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT Value FROM prior.meta WHERE Key = $key;";
        DuckParameters.AddNamed(cmd.Parameters, "key", key);
        // A missing key, or a value that is not text, gives null.
        return cmd.ExecuteScalar() as string;
    }

    private static int Execute(DbConnection connection, DbTransaction transaction, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        // The affected-row count becomes the fill count, one per player row updated.
        return cmd.ExecuteNonQuery();
    }

    internal static bool HasTable(DbConnection connection, DbTransaction transaction, string schema, string table)
        => ReadColumns(connection, transaction, schema, table).Count > 0;

    internal static HashSet<string> ReadColumns(DbConnection connection, DbTransaction transaction, string schema, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // The schema argument names a catalog (for example "prior"), not a schema. The table is
        // always looked up in that catalog's main schema.
        cmd.CommandText = "SELECT column_name FROM information_schema.columns " +
            $"WHERE table_schema = 'main' AND table_name = $table AND " +
            $"(CASE WHEN $schema = 'main' THEN {DuckBuild.OwnCatalogs("table_catalog")} ELSE table_catalog = $schema END);";
        DuckParameters.AddNamed(cmd.Parameters, "$table", table);
        DuckParameters.AddNamed(cmd.Parameters, "$schema", schema);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(0));
        return columns;
    }

    private static bool AllIn(string[] columns, HashSet<string> prior)
        => columns.All(prior.Contains);
}

/// <summary>
/// One clock for the ingest's reported build stages: records when each
/// reported stage begins, forwards every report to the inner sink, and
/// carries the runner's own description (whether the ingest ran in-process
/// or as a child) for the profile.
/// </summary>
public sealed class StageClock : IProgress<BuildProgress>
{
    private readonly IProgress<BuildProgress>? _inner;
    private readonly Stopwatch _watch;
    private readonly List<(string Stage, double StartedMs)> _stages;
    private readonly Lock _gate;

    public StageClock(IProgress<BuildProgress>? inner)
    {
        _inner = inner;
        // Stage starts are measured from construction, so time before the first report is not
        // attributed to any stage.
        _watch = Stopwatch.StartNew();
        _stages = [];
        _gate = new Lock();
        Runner = "in-process";
    }

    /// <summary>How the measured work was executed, recorded verbatim in the profile.</summary>
    public string Runner { get; set; }

    public void Report(BuildProgress value)
    {
        lock (_gate)
        {
            // Consecutive reports of the same stage collapse into one entry. Returning to a stage
            // after a different one opens a new entry, which is why a repeated stage can appear
            // more than once.
            if (_stages.Count == 0 || _stages[^1].Stage != value.Stage)
                _stages.Add((value.Stage, _watch.Elapsed.TotalMilliseconds));
        }

        // This is forwarded outside the lock, so the inner sink's work never holds the gate.
        _inner?.Report(value);
    }

    /// <summary>The diagnostic profile as JSON.</summary>
    /// <remarks>
    /// Informational, never semantic: the runtime, whether it is Mono, the
    /// processor count, the runner, and wall time per reported stage. The
    /// last stage's duration runs to now. A stage that repeats appears once
    /// per occurrence, in order.
    /// </remarks>
    public string ToJson()
    {
        lock (_gate)
        {
            var now = _watch.Elapsed.TotalMilliseconds;
            using var stream = new MemoryStream();
            // The writer sits in its own using block so that disposing it flushes into the stream
            // before ToArray reads it; reading inside the block could return truncated JSON.
            using (var json = new Utf8JsonWriter(stream))
            {
                json.WriteStartObject();
                json.WriteString("runtime", RuntimeInformation.FrameworkDescription);
                // Flags the Mono runtime; informational only.
                json.WriteBoolean("mono", Type.GetType("Mono.RuntimeStructs") is not null);
                json.WriteNumber("processors", Environment.ProcessorCount);
                json.WriteString("runner", Runner);
                json.WriteStartArray("stages");
                for (var i = 0; i < _stages.Count; i++)
                {
                    var (stage, ms) = _stages[i];
                    // A stage lasts from its start to the next stage's start, and the last one
                    // runs to now. For example, starts at 0, 120 and 450 with now at 500 give 120,
                    // 330 and 50 ms.
                    var end = i + 1 < _stages.Count ? _stages[i + 1].StartedMs : now;
                    json.WriteStartObject();
                    json.WriteString("stage", stage);
                    // The cast truncates fractions, so each stage's ms is rounded down.
                    json.WriteNumber("ms", (long)(end - ms));
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
