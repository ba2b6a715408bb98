using System.Data;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMPlayerDb;

namespace FMScoring;

/// <summary>
/// Computes the likelihood a scout's shortlist player joins our club, and writes it next to the
/// player. There is no join answer in FM; the interest filter is the closest thing to it, so this
/// is a model of FM's transfer algorithm.
/// </summary>
/// <remarks>
/// The per-club inputs - our reputation, our wage budget, our squad, the manager's profile - do
/// not change, so they are read once and only the four per-player inputs go through the query.
/// Every scored row stores the whole answer: the number is there for a bulk filter, the three
/// words are there to be shown. A row that cannot be scored by a reached rule is
/// stored against the gate that refused it, never with a made-up figure.
/// </remarks>
public sealed class JoinLikelihoodPass
{
    private const int PageSize = 20000;

    /// <summary>
    /// A current club whose id is at or above this value has its reputation flagged as suspect.
    /// </summary>
    private const long ExtendedPoolFirstClubId = 2_000_000_000;

    private readonly JoinLikelihoodCalculator _calculator;
    private readonly JoinLoanLikelihoodCalculator _loanCalculator;

    private const string LoanListedColumn = "/*loan-listed*/";
    private const string LoanClubColumn = "/*loan-club*/";
    private const string ContractTypeColumn = "/*contract-type*/";
    private const string ContractFlagsColumn = "/*contract-flags*/";

    private const string Select =
        "SELECT p.UniqueId, p.ClubId, cs.Reputation, p.CurrentReputation, " +
        "       p.ContractExpiryDate, p.ContractJoinedDate, p.IsRetiring, p.ClubSource, p.IsInLoadedLeague, " +
        "       p.Age, d.Reputation, p.ContractStartDate, p.Loyalty, " +
        "       p.CurrentAbility, p.PotentialAbility, p.IsGoalkeeper, p.SquadStatus, p.WorldReputation, d.Tier, " +
        "       p.NationId, d.NationId, " + LoanListedColumn + ", " + LoanClubColumn + ", " +
        "       " + ContractTypeColumn + ", " + ContractFlagsColumn + " " +
        "FROM players p LEFT JOIN club_state cs ON cs.ClubId = p.ClubId " +
        "LEFT JOIN competitions d ON d.Id = cs.DivisionId " +
        "WHERE p.UniqueId > $after ORDER BY p.UniqueId LIMIT $limit;";

    public bool PartOfRun { get; init; }

    internal WriteTurn Turn { get; init; }

    public JoinLikelihoodPass(JoinEstimateWeights? weights = null, JoinLoanEstimateWeights? loanWeights = null)
    {
        _calculator = new JoinLikelihoodCalculator(weights);
        _loanCalculator = new JoinLoanLikelihoodCalculator(loanWeights);
    }

    public async Task<JoinLikelihoodResult> RunAsync(
        string databasePath,
        IProgress<JoinLikelihoodProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The check comes before the connection opens, so a wrong path fails here rather than
        // reaching the open.
        if (!File.Exists(databasePath))
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);

        var timer = System.Diagnostics.Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);

        progress?.Report(new("Preparing the columns", 0, 0));
        DuckSchema.EnsureJoinLikelihoodColumns(connection);

        // A whole look-up, not part of one: with no chain the
        // gate tables are swept and the filter table rebuilt from the fresh columns.
        if (!PartOfRun) DuckSchema.DropFilterTables(connection);
        // Without a chain, the filter tables are dropped first and the prior answer's columns are
        // cleared before any row is scored.
        PassWrites.Clear(connection, PartOfRun, Cleared);

        var meta = DuckBuild.ReadMeta(connection);
        var club = ManagedClubResolver.FromMeta(meta);
        var gameDate = ParseGameDate(meta);

        // No managed club: this answer is a transfer FROM our club to theirs, so without an "us"
        // there is nothing to write (JoinLikelihoodCalculator.cs:178). The columns are left NULL -
        // an unscored player and one the model dropped are not the same fact.
        if (club is null)
        {
            // The no-club path still finishes the clear and rebuilds the filter tables. That
            // leaves every column NULL and the filter table in step with those columns.
            PassWrites.Finish(connection, null, PartOfRun, Cleared, Turn, cancellationToken);
            if (!PartOfRun) DuckSchema.RebuildFilterTables(connection);
            WriteMeta(connection, 0, 0, 0, 0, null, gameDate, "no managed club in this database - a Likelihood to Join answer needs an 'us'");
            return new(databasePath, 0, 0, 0, null, gameDate, "no managed club in this database - a Likelihood to Join answer needs an 'us'", timer.Elapsed, 0);
        }

        // The total is used only for progress reports.
        var total = DuckBuild.Count(connection, "SELECT COUNT(*) FROM players;");
        var columns = DuckBuild.Columns(connection, "players");

        // The loan columns moved out of GameDb.Player: a store before the verified contract read's
        // credited fields to filter on has no IsLoanListed / LoanClubId column, so the join
        // answers NULL rather than failing.
        var select = Select
            .Replace(LoanListedColumn, columns.Contains("IsLoanListed") ? "p.IsLoanListed" : "NULL")
            .Replace(LoanClubColumn, columns.Contains("LoanClubId") ? "p.LoanClubId" : "NULL")
            .Replace(ContractTypeColumn, columns.Contains("ContractTypeCode") ? "p.ContractTypeCode" : "NULL")
            .Replace(ContractFlagsColumn, columns.Contains("ContractFlags") ? "p.ContractFlags" : "NULL");

        // Reports are read once for the whole walk and looked up by UniqueId for each row.
        var reports = ReadScoutReports(connection, club.ClubId);

        // One read for the whole walk (JoinInterestPass.cs): the division's reputation feeds
        // the free-agent read, which modelled its share at the save's exact value.
        var ourDivision = ReadDivisionReputation(connection, club.ClubId);

        var reputationEstimated = false;
        // `is not > 0` matches both null and non-positive values. A reputation flagged as suspect
        // is never replaced by the squad estimate.
        if (club.Reputation is not > 0 && !club.ReputationIsSuspect
            && ClubReputationEstimate.FromSquad(connection, club.ClubId, ourDivision)
                is { } estimated)
        {
            // The estimate replaces the reputation on a copy, so every player in this run is
            // scored against it. The flag below records the replacement in the metadata.
            club = club with { Reputation = estimated };
            reputationEstimated = true;
        }

        var ourSquad = FmInterestSum.ReadOurs(connection, club.ClubId);

        long scored = 0, fromSave = 0, gated = 0, unknown = 0;
        // Keyset paging: every UniqueId is greater than long.MinValue, so the first page starts at
        // the lowest id. Each later page starts strictly after the last id read, so no row is read
        // twice even though the pass rewrites the rows it has already read.
        long after = long.MinValue;
        DuckRowWriter? writer = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only one page of answers is held in memory at a time.
            var page = new List<(long UniqueId, Answers Answer)>(PageSize);
            using (var read = connection.CreateCommand())
            {
                read.CommandText = select;
                read.Parameters.Add(new DuckDBParameter("after", after));
                read.Parameters.Add(new DuckDBParameter("limit", PageSize));
                using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var uniqueId = reader.GetInt64(0);
                    page.Add((uniqueId, Score(
                        reader, club, ourDivision, gameDate, reports, ourSquad)));
                    // The query orders by UniqueId, so the last row read is the page's highest id
                    // and the next page's lower bound.
                    after = uniqueId;
                }
            }
            // A short page is still scored and written. Only a page with no rows ends the walk,
            // which costs one final empty query.
            if (page.Count == 0) break;

            // Counting runs before WritePage, so the progress report after the write includes this
            // page. FromSave is a subset of Scored and is never added to the total separately.
            foreach (var (_, answer) in page)
            {
                (scored, fromSave, gated, unknown) = answer.Transfer.Basis switch
                {
                    // The save said so itself - none of it is an estimate.
                    JoinBasis.FmStored => (scored + 1, fromSave + 1, gated, unknown),
                    JoinBasis.Estimate => (scored + 1, fromSave, gated, unknown),
                    JoinBasis.Gate => (scored, fromSave, gated + 1, unknown),
                    _ => (scored, fromSave, gated, unknown + 1),
                };
            }

            WritePage(connection, page, club, ref writer, cancellationToken, PartOfRun);
            // Scored, gated and unknown together are every row read so far. This is what lets the
            // count reach the total.
            progress?.Report(new("Scoring likelihood to join", scored + gated + unknown, total));
        }

        // Finish runs after every page is written, and also when no page was written and the
        // writer is still null.
        PassWrites.Finish(connection, writer, PartOfRun, Cleared, Turn, cancellationToken);

        if (!PartOfRun)
        {
            progress?.Report(new("Rebuilding the filter table", scored, total));
            DuckSchema.RebuildFilterTables(connection);
        }

        // Metadata is written last, after the rebuild, so its counts describe the finished
        // columns.
        WriteMeta(connection, scored, fromSave, gated, unknown, club, gameDate, null, reputationEstimated);
        return new(databasePath, scored, gated, unknown, club.ClubName, gameDate, null, timer.Elapsed, fromSave);
    }

    // --- scout reports --------------------------------------------------------

    private readonly record struct ScoutReport(int? Interest, DateOnly? Date);

    /// <summary>
    /// Every scout report against our squad, keyed by player (IntermediateDb.v3, table 71). A
    /// report on a team the club codes do not key back to a club is not one of ours, so the
    /// roll-up's two-step join is repeated here rather than importing its reads for the count.
    /// </summary>
    private static IReadOnlyDictionary<long, ScoutReport> ReadScoutReports(DuckDBConnection connection, uint clubId)
    {
        var reports = new Dictionary<long, ScoutReport>();
        // If either table is missing, the result is an empty map, so every player is scored with
        // no save report.
        if (!DuckBuild.TableExists(connection, "save_interest")
            || !DuckBuild.TableExists(connection, "save_team_codes"))
        {
            return reports;
        }

        // SaveParser appends reports in the save's own order and DuckDB keeps a table's insert
        // order, so rowid ascending visits them in that order; every comparison below is strict,
        // so the FIRST of a tie stays and the result is deterministic. The store keeps the dates
        // as the save wrote them (ISO-8601); a date the store cannot read still leaves a report.
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT i.UniqueId, i.Interest, i.ReportDate " +
            "FROM save_interest i JOIN save_team_codes t ON t.TeamCode = i.TeamCode " +
            "WHERE t.ClubId = $club ORDER BY i.rowid;";
        // The club id is passed as long, the same type the other club parameters in this file use.
        command.Parameters.Add(new DuckDBParameter("club", (long)clubId));

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var uniqueId = reader.GetInt64(0);
            int? interest = reader.IsDBNull(1) ? null : reader.GetInt32(1);
            // A date that is not exactly yyyy-MM-dd becomes null rather than dropping the row, so
            // the report's interest still counts.
            DateOnly? date = !reader.IsDBNull(2)
                && DateOnly.TryParseExact(reader.GetString(2), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                    ? parsed
                    : null;

            // Nullable.Compare ranks null below any date. A dated report displaces an undated one,
            // a later date displaces an earlier one, and an undated report never displaces
            // anything already held.
            if (!reports.TryGetValue(uniqueId, out var held)
                || Nullable.Compare(held.Date, date) < 0)
            {
                reports[uniqueId] = new(interest, date);
            }
        }
        return reports;
    }

    /// <summary>The division's shown reputation, read once for a whole look-up (JoinInterestPass.cs).</summary>
    private static int? ReadDivisionReputation(DuckDBConnection connection, uint clubId)
    {
        if (!DuckBuild.TableExists(connection, "club_state") || !DuckBuild.TableExists(connection, "competitions"))
            return null;

        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT d.Reputation FROM club_state cs JOIN competitions d ON d.Id = cs.DivisionId " +
            "WHERE cs.ClubId = $club;";
        command.Parameters.Add(new DuckDBParameter("club", (long)clubId));

        var value = command.ExecuteScalar();
        // No matching row, or a NULL reputation, gives null.
        if (value is null or DBNull) return null;

        var reputation = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        // A stored reputation of zero or below is treated as no reading.
        return reputation > 0 ? reputation : null;
    }

    // --- scoring --------------------------------------------------------------

    private Answers Score(
        System.Data.Common.DbDataReader reader,
        ManagedClub club,
        int? ourDivision,
        DateOnly? gameDate,
        IReadOnlyDictionary<long, ScoutReport> reports,
        FmInterestClub ourSquad)
    {
        // p.ClubId and p.LoanClubId are UInt32-backed enums and MISSING when unset - between
        // 36,894 and 51,317 loan rows among whom it is never 0 or 2^31 - so read them as counts
        // with the NULL as 0.
        var clubId = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
        // This reads as zero both for an unset loan club and for the NULL put in when the store
        // has no LoanClubId column.
        var loanClubId = reader.IsDBNull(22) ? 0L : Convert.ToInt64(reader.GetValue(22), System.Globalization.CultureInfo.InvariantCulture);

        var inputs = new JoinLikelihoodInputs
        {
            CurrentClubReputation = Positive(reader, 2),
            // Club ids from 2,000,000,000 are the extended pool's, where the native value is
            // computed rather than stored like the universal pool's; the cross-check holds
            // everywhere else.
            CurrentClubReputationIsSuspect = clubId >= ExtendedPoolFirstClubId,
            PlayerReputation = Positive(reader, 3),
            IsRetiring = !reader.IsDBNull(6) && reader.GetInt32(6) != 0,
            // FM writes neither ContractIsExpired nor a contract end for a free agent (probe
            // 23,806, 0/63,151); ClubSource != 1 alone would call a free agent "out of contract".
            IsFreeAgent = clubId == 0 && (!reader.IsDBNull(7) || (!reader.IsDBNull(8) && reader.GetInt32(8) == 0)),
            // Native enum 0 is "the game wrote no club" (GameModels/GameDataStructs.cs:3747) - and
            // clubId == 0 is all three statuses, free agent, pool, retired.
            IsAtClub = clubId != 0,
            IsAtOurClub = clubId != 0 && (clubId == club.ClubId || loanClubId == club.ClubId),
            IsOutOnLoan = clubId != 0 && loanClubId != 0 && loanClubId != clubId && loanClubId != club.ClubId,
            Age = reader.IsDBNull(9) ? null : reader.GetInt32(9),
            // FM's own per-division scale; NULL for a player in no league we parse.
            CurrentDivisionReputation = clubId != 0 ? Positive(reader, 10) : null,
            OurDivisionReputation = ourDivision,
            Loyalty = reader.IsDBNull(12) ? null : reader.GetInt32(12),
            CurrentAbility = Positive(reader, 13),
            PotentialAbility = Positive(reader, 14),
            IsGoalkeeper = !reader.IsDBNull(15) && Convert.ToBoolean(reader.GetValue(15), System.Globalization.CultureInfo.InvariantCulture),
            SquadStatus = Positive(reader, 16),
            WorldReputation = reader.IsDBNull(17) ? null : Convert.ToInt32(reader.GetValue(17), System.Globalization.CultureInfo.InvariantCulture),
            CurrentDivisionTier = clubId != 0 ? Positive(reader, 18) : null,
            NationId = Positive(reader, 19),
            CurrentClubNationId = clubId != 0 ? Positive(reader, 20) : null,
            CurrentClubId = clubId == 0 ? null : clubId,
            OurSquad = ourSquad,
            IsLoanListed = reader.IsDBNull(21) ? null : Convert.ToInt32(reader.GetValue(21), System.Globalization.CultureInfo.InvariantCulture) != 0,
            ContractTypeCode = reader.IsDBNull(23) ? null : Convert.ToInt32(reader.GetValue(23), System.Globalization.CultureInfo.InvariantCulture),
            ContractFlags = reader.IsDBNull(24) ? null : Convert.ToInt32(reader.GetValue(24), System.Globalization.CultureInfo.InvariantCulture),
        };

        // The club-level inputs are layered onto the per-player inputs, and the save report and
        // contract are then applied to that result.
        var managed = JoinLikelihoodClubInputs.ForClub(inputs, club);

        if (reports.TryGetValue(reader.GetInt64(0), out var report))
        {
            managed = managed with
            {
                SaveInterest = report.Interest ?? -111111,
                SaveInterestReportDate = report.Date,
            };
        }

        // The credited contract read (MEMORY_FORMAT.md 53): on a latest-schema save the date
        // fields are real and the loan answer is scored; an older store ships NULL columns and
        // the loan answer comes out Unknown - never a date the save did
        // not say. The manager's own club pays the ruled-out Transfer answer; a shortlist is
        // other clubs.
        if (gameDate is { } today)
        {
            managed = JoinLikelihoodContractInputs.ForContract(
                managed,
                reader.IsDBNull(4) ? null : reader.GetString(4),
                today,
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(11) ? null : reader.GetString(11));
        }

        // Both calculators are built once in the constructor and reused for every row.
        var result = _calculator.Calculate(managed);
        var loan = _loanCalculator.Calculate(managed);

        // The two questions one club asks about one player.
        // The join answer is the more open of the two: a player the filter admits by either
        // route is one the club can land at all, by one means or the other.
        var (either, eitherVia) = JoinEither.Combine(result, loan);

        return new(result, loan, either, eitherVia);
    }

    /// <summary>
    /// The value is tested as Int64 so that zero, negatives and NULL all become null. A positive
    /// value outside the Int32 range still throws on the Int32 conversion.
    /// </summary>
    private static int? Positive(System.Data.Common.DbDataReader reader, int ordinal)
        => !reader.IsDBNull(ordinal) && Convert.ToInt64(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture) > 0
            ? Convert.ToInt32(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture)
            : null;

    // --- writing --------------------------------------------------------------

    private static void WritePage(
        DuckDBConnection connection,
        List<(long UniqueId, Answers Answer)> page,
        ManagedClub club,
        ref DuckRowWriter? writer,
        CancellationToken cancellationToken,
        bool partOfRun = false)
    {
        // The writer is created on the first page. If the players table is empty, it stays null
        // and Finish receives null. The column order here fixes the indices passed to Set below.
        writer ??= PassWrites.Staged(DuckRowWriter.Update(
            connection,
            "players",
            keyColumn: "UniqueId",
            columns:
            [
                "JoinLikelihood",
                "JoinLikelihoodPercent",
                "JoinLikelihoodBand",
                "JoinLikelihoodBasis",
                "JoinLikelihoodGate",
                "JoinLikelihoodRuledOut",
                "JoinLikelihoodConfidence",
                "JoinLikelihoodReasons",
                "JoinLikelihoodFactors",
                "JoinLikelihoodClub",
                "JoinLikelihoodReportDate",
                "JoinLikelihoodLoanBand",
                "JoinLikelihoodLoanBasis",
                "JoinLikelihoodLoanRuledOut",
                "JoinLikelihoodLoanReasons",
                "JoinLikelihoodLoanFactors",
                "JoinLikelihoodEitherBand",
                "JoinLikelihoodEitherBasis",
                "JoinLikelihoodEitherVia",
            ]), partOfRun);

        foreach (var (uniqueId, answer) in page)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The join answer is the transfer answer; a club with no answer writes none.
            var result = answer.Transfer;
            var loan = answer.Loan;

            // Set indices 0 to 18 follow the column list above. Adding or reordering a column
            // means renumbering every Set call.
            writer.SetKey(uniqueId);
            writer.Set(0, result.NativeScore);
            writer.Set(1, result.Percent);
            writer.Set(2, result.Band);
            writer.Set(3, JoinLikelihoodCalculator.BasisWording(result.Basis));
            // JoinGate.None is written as NULL, so a filter on a non-null gate finds only refused
            // rows.
            writer.Set(4, result.Gate == JoinGate.None ? null : result.Gate.ToString());
            writer.Set(5, JoinLikelihoodCalculator.RuledOutWording(result.Gate));
            writer.Set(6, result.Confidence.ToString());
            writer.Set(7, Reasons(result));
            writer.Set(8, Factors(result));
            writer.Set(9, club.ClubName);
            writer.Set(10, result.ReportDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

            // The loan answer's own four columns. Separate columns rather than the prose reasons,
            // for a filter not a reader.
            writer.Set(11, loan.Band);
            writer.Set(12, JoinLikelihoodCalculator.BasisWording(loan.Basis));
            writer.Set(13, JoinLikelihoodCalculator.RuledOutWording(loan.Gate));
            writer.Set(14, Reasons(loan));
            writer.Set(15, Factors(loan));

            writer.Set(16, answer.Either.Band);
            writer.Set(17, JoinLikelihoodCalculator.BasisWording(answer.Either.Basis));
            // The via column is NULL whenever the either answer is Unknown, because there is no
            // route to name.
            writer.Set(18, answer.Either.Basis == JoinBasis.None ? null : answer.EitherVia.ToString());
            writer.Execute();
        }
    }

    /// <summary>
    /// Blank reasons are dropped. A result with no non-blank reason writes NULL, not an empty
    /// string.
    /// </summary>
    private static string? Reasons(JoinLikelihood result)
    {
        var reasons = result.Factors.Select(f => f.Reason).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
        return reasons.Length == 0 ? null : string.Join("; ", reasons);
    }

    /// <summary>
    /// The custom format puts a sign on non-zero values. For example, contributions 3, -2 and 0
    /// produce "Age=+3; Loyalty=-2; Name": a zero contribution is written as the bare name.
    /// </summary>
    private static string? Factors(JoinLikelihood result) =>
        result.Factors.Count == 0
            ? null
            : string.Join("; ", result.Factors.Select(f =>
                f.Contribution == 0
                    ? f.Name
                    : $"{f.Name}={f.Contribution:+#;-#;0}"));

    // --- metadata -------------------------------------------------------------

    private static DateOnly? ParseGameDate(IReadOnlyDictionary<string, string> meta) =>
        meta.TryGetValue("SaveGameDate", out var text) && DateOnly.TryParse(text, out var date)
            ? date
            : null;

    private static void WriteMeta(
        DuckDBConnection connection,
        long scored,
        long fromSave,
        long gated,
        long unknown,
        ManagedClub? club,
        DateOnly? gameDate,
        string? skipped,
        bool reputationEstimated = false)
    {
        // Fields without a managed club are written as empty strings rather than left out, so each
        // key always holds this run's value.
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["JoinLikelihoodScoredUtc"] = DateTime.UtcNow.ToString("O"),
            ["JoinLikelihoodClubId"] = club?.ClubId.ToString() ?? "",
            ["JoinLikelihoodClub"] = club?.ClubName ?? "",
            ["JoinLikelihoodClubReputation"] = club?.TrustedReputation?.ToString() ?? "",
            // The divisional fallback's estimate is the same split a published estimate already
            // carries.
            ["JoinLikelihoodClubReputationEstimated"] = club is null ? "" : reputationEstimated ? "1" : "0",
            ["JoinLikelihoodAsOf"] = gameDate?.ToString("O") ?? "",
            ["JoinLikelihoodScored"] = scored.ToString(),
            // Of the transfer answers: the ones the save itself stored, the part of Scored that is
            // not an estimate any more.
            ["JoinLikelihoodFromSave"] = fromSave.ToString(),
            ["JoinLikelihoodGated"] = gated.ToString(),
            ["JoinLikelihoodUnknown"] = unknown.ToString(),
            ["JoinLikelihoodSkipped"] = skipped ?? "",
            ["JoinLikelihoodModel"] =
                "Transfer: FM's own stored interest where the save holds one (basis FM); " +
                "elsewhere two gates and a logistic refusal model fitted to FM's Player Search " +
                "interest filter (Transfer only), with FM's own interest arithmetic as one of " +
                "its terms, in four words, never a number (basis Rule / Estimate). Loan: FM's " +
                "loan gates (free agent, already out on loan) and a refusal model fitted to FM's " +
                "Loan only filter on five careers, with the save's loan-listed flag. Either: the " +
                "more open of the two. " +
                "plans/PLAYER_INTEREST.md 11.10-11.14, 11.21, 11.25",
        });
    }

    // The prior answer's columns, wherever its clear sweep has not yet reached them
    // (PassWrites.Clear).
    private static readonly string[] Cleared =
        [.. IxreVia.Contracts.JoinLikelihoodColumns.All.Select(c => c.Name)];

    /// <summary>
    /// This holds one row's three answers and the route behind the either answer, kept together
    /// until the page is written.
    /// </summary>
    private readonly record struct Answers(JoinLikelihood Transfer, JoinLikelihood Loan, JoinLikelihood Either, JoinInterestKind EitherVia);
}
