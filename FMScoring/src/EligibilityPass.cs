/*
 * Computes a work-permit verdict and a registration verdict for every player, measured against the
 * managed club's nation and division, and stores them in the players table. RunAsync ensures and
 * clears the target columns, resolves the managed club from the meta table, and builds one
 * calculator. It then reads players in UniqueId-ordered pages, turns each row into an
 * EligibilitySubject, tallies the outcomes and hands each page to WritePage. A single lazily
 * created row writer is shared across all pages and closed by PassWrites.Finish. Finally, summary
 * counts and the scoring context are written back to the meta table.
 */
using System.Diagnostics;
using System.Globalization;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMPlayerDb;

namespace FMScoring;

/// <summary>
/// Scores every player's eligibility into their master row: the work permit and the
/// registration verdict, both decided against the managed club's home league. Writes the
/// seven eligibility columns into the player database.
/// </summary>
public sealed class EligibilityPass
{
    /// <summary>
    /// Page size. The rule comparisons all happen on values already fetched, so a page's
    /// memory is its rows and nothing else.
    /// </summary>
    private const int PageSize = 20000;

    // Cleared first, so a player who is no longer scored never keeps a verdict from an
    // earlier run.
    private static readonly string[] Cleared =
        [.. WorkPermitColumns.All.Concat(RegistrationColumns.All).Select(c => c.Item1)];

    /// <summary>
    /// When false, the work permit is withheld and every permit column is written as NULL: an
    /// absent verdict rather than a wrong one. Defaults to
    /// <b>IxreVia.Contracts.ReleaseFeatures.WorkPermits</b>.
    /// </summary>
    public bool IncludeWorkPermits { get; init; } =
        ReleaseFeatures.WorkPermits;

    /// <summary>
    /// True when this pass is one stage of a larger run.
    /// </summary>
    public bool PartOfRun { get; init; }
    /// <summary>
    /// Handed to PassWrites.Finish on both exit paths of RunAsync, alongside the writer and
    /// PartOfRun.
    /// </summary>
    internal WriteTurn? Turn { get; init; }

    /// <summary>Scores every row once and closes the eligibility table as one turn.</summary>
    public async Task<EligibilityResult> RunAsync(
        string databasePath, IProgress<EligibilityProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any connection is opened, so a wrong path fails here with the path in the
        // message.
        if (!File.Exists(databasePath))
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);

        var timer = Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);
        progress?.Report(new EligibilityProgress("Preparing the columns", 0, 0));
        // The columns must exist before the clear on the next line, which names them.
        DuckSchema.EnsureEligibilityColumns(connection);
        PassWrites.Clear(connection, PartOfRun, Cleared);

        // The same meta dictionary supplies both the game date and the managed club.
        var meta = DuckBuild.ReadMeta(connection);
        var gameDate = ParseGameDate(meta);

        var managed = ManagedClubResolver.FromMeta(meta);
        // Without a managed club nothing is scored. The columns were already cleared, so every
        // player is left with NULL verdicts, and the meta row records the reason while all counts
        // are zero.
        if (managed is null)
        {
            // The writer is null here because no page was ever written.
            PassWrites.Finish(connection, null, PartOfRun, Cleared, Turn, cancellationToken);
            WriteMeta(connection, nation: null, competition: null, gameDate,
                "no managed club in this database - a permit verdict needs a nation to be foreign to",
                exempt: 0, restricted: 0, unknown: 0);
            return new EligibilityResult(databasePath, Players: 0, Exempt: 0, Restricted: 0, Unknown: 0,
                RegistrationBlocked: 0, RegistrationConsumesSlot: 0, NationName: null, CompetitionName: null, gameDate,
                "no managed club in this database - a permit verdict needs a nation to be foreign to",
                timer.Elapsed);
        }

        // Loaded only after a managed club is known, so a database with none never pays for it.
        var reference = EligibilityReference.Load(connection);

        // Either value may be null when the club or its season row is missing; the calculator
        // receives them as they are.
        var (clubNationId, divisionId) = ReadClubPlacement(connection, managed.ClubId);
        var calculator = EligibilityCalculator.For(connection, reference, clubNationId, divisionId, gameDate);
        // Used only as the denominator in progress reports.
        var total = DuckBuild.Count(connection, "SELECT COUNT(*) FROM players;");

        // When permits are withheld, history and speakers stay null and the save records are
        // empty, so every permit-only field on the subject comes out null or empty.
        var history = IncludeWorkPermits ? PermitLeagueHistory.Load(connection, gameDate) : null;
        var speaksEnglish = IncludeWorkPermits ? EnglishSpeakers(connection) : null;
        var clubPoints = IncludeWorkPermits
            ? PermitSaveRecords.Load(connection, calculator.SchemeNations) : PermitSaveRecords.Empty;

        long scored = 0, exempt = 0, restricted = 0, unknown = 0, blocked = 0, slot = 0;
        // Keyset paging: each query asks for ids above the last one seen, starting below every
        // possible id. Pages therefore never overlap, even though the columns being read are
        // rewritten between pages.
        var lastUniqueId = long.MinValue;
        DuckRowWriter? writer = null;

        while (true)
        {
            // Checked once per page here and again once per row inside WritePage.
            cancellationToken.ThrowIfCancellationRequested();
            var page = new List<(long UniqueId, PermitOutcome? Permit, RegistrationOutcome Registration)>(PageSize);

            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT p.UniqueId, p.NationId, p.WageGbpPerWeek, p.IsGoalkeeper, p.BirthYear,
                           p.InternationalCaps, p.ContractTypeCode,
                           p.Age, league.Name, league.Reputation, club.NationId, loan.NationId,
                           COALESCE(NULLIF(p.LoanClubId, 0), p.ClubId), p.InternationalCallUps, p.MovedToNationDate
                      FROM players p
                      LEFT JOIN clubs club ON club.Id = p.ClubId
                      LEFT JOIN clubs loan ON loan.Id = NULLIF(p.LoanClubId, 0)
                      -- The league he plays in: the loan club's while he is on loan. club_state.DivisionId is
                      -- NULL for clubs with no season rows, and the estimate then simply has no league term.
                      LEFT JOIN club_state cs ON cs.ClubId = COALESCE(NULLIF(p.LoanClubId, 0), p.ClubId)
                      LEFT JOIN competitions league ON league.Id = cs.DivisionId
                     WHERE p.UniqueId > $after
                     ORDER BY p.UniqueId
                     LIMIT $limit;
                    """;
                // The parameter names match the $after and $limit placeholders in the query.
                command.Parameters.Add(new DuckDBParameter("after", lastUniqueId));
                command.Parameters.Add(new DuckDBParameter("limit", PageSize));
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var uniqueId = reader.GetInt64(0);
                    // Column 12 is the club he actually plays for. For example, LoanClubId 9
                    // yields 9, while LoanClubId 0 with ClubId 55 yields 55. It feeds the league
                    // band, the spells lookup, the club points and FreeAgent, which is true when
                    // it is null or 0.
                    var loanClub = reader.IsDBNull(12) ? null : (long?)reader.GetInt64(12);
                    var nationId = reader.IsDBNull(1) ? null : (int?)reader.GetInt32(1);
                    var subject = new EligibilitySubject(
                        UniqueId: uniqueId,
                        NationId: reader.IsDBNull(1) ? null : reader.GetInt32(1),
                        WageGbpPerWeek: reader.IsDBNull(2) ? null : reader.GetInt32(2),
                        IsGoalkeeper: !reader.IsDBNull(3) && reader.GetInt32(3) != 0,
                        BirthYear: reader.IsDBNull(4) ? null : reader.GetInt32(4),
                        Caps: reader.IsDBNull(5) ? null : reader.GetInt32(5),
                        ContractType: reader.IsDBNull(6) ? null : reader.GetInt32(6),
                        Age: reader.IsDBNull(7) ? null : reader.GetInt32(7),
                        LeagueName: reader.IsDBNull(8) ? null : reader.GetString(8),
                        LeagueReputation: reader.IsDBNull(9) ? null : reader.GetInt32(9),
                        ClubNationId: reader.IsDBNull(10) ? null : reader.GetInt32(10),
                        LoanClubNationId: reader.IsDBNull(11) ? null : reader.GetInt32(11),
                        CurrentLeagueBand: history?.BandOfClub(loanClub),
                        RecentLeagues: history?.SpellsOf(uniqueId, loanClub),
                        LeagueHistoryKnown: history?.Known == true,
                        CallUpRegister: reader.IsDBNull(13) ? null : reader.GetInt32(13),
                        MovedToNation: ParseDate(reader.GetValue(14)),
                        SpeaksEnglish: speaksEnglish is null ? null : speaksEnglish.Contains(uniqueId),
                        Club: clubPoints.ClubPointsOf(
                            uniqueId, loanClub, gameDate, clubId => history?.BandOfClub(clubId)),
                        National: clubPoints.NationalRecordOf(uniqueId, nationId),
                        FreeAgent: loanClub is null or 0,
                        LivedInScheme: clubPoints.LivedInScheme(uniqueId));
                    // The registration verdict is computed whether or not permits are included.
                    // The permit is null only when permits are withheld.
                    PermitOutcome? permit = IncludeWorkPermits ? calculator.Permit(subject) : null;
                    page.Add((uniqueId, Permit: permit, Registration: calculator.Registration(subject)));
                    // Updated on every row, so after the loop it holds the highest id of this page
                    // for the next query.
                    lastUniqueId = uniqueId;
                }
            }

            // The loop only ends on an empty page. A final short page, say 7,000 rows, still
            // triggers one more query that returns nothing.
            if (page.Count == 0)
                break;

            foreach (var (_, permitVerdict, registrationVerdict) in page)
            {
                scored++;
                // A null permit, meaning permits are withheld, adds to none of the three permit
                // counts. Any status other than "Not needed" or "Unknown" counts as restricted.
                switch (permitVerdict)
                {
                    case null: break;
                    case { Status: "Not needed" }: exempt++; break;
                    case { Status: "Unknown" }: unknown++; break;
                    default: restricted++; break;
                }

                // Only the two registration statuses that carry their own total are counted; every
                // other status is scored but not tallied.
                switch (registrationVerdict.Status)
                {
                    case "Blocked": blocked++; break;
                    case "Consumes slot": slot++; break;
                }
            }

            // The writer is passed by ref so the first non-empty page creates it and later pages
            // reuse it.
            WritePage(connection, page, calculator, ref writer, cancellationToken, PartOfRun);
            progress?.Report(new EligibilityProgress("Scoring eligibility", scored, total));
        }

        // Closes the writer that was opened across all pages; it is still null if the table had no
        // players.
        PassWrites.Finish(connection, writer, PartOfRun, Cleared, Turn, cancellationToken);
        WriteMeta(connection, calculator.NationName, calculator.CompetitionName, gameDate,
            skipped: null, exempt, restricted, unknown);

        return new EligibilityResult(
            databasePath, scored, exempt, restricted, unknown, blocked, slot, calculator.NationName,
            calculator.CompetitionName, gameDate, Skipped: null, timer.Elapsed);
    }

    /// <summary>
    /// When the club has several club_state rows, LIMIT 1 takes whichever one comes back first. A
    /// club id with no clubs row yields (null, null).
    /// </summary>
    private static (int? ClubNationId, long? DivisionId) ReadClubPlacement(DuckDBConnection connection, uint clubId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT c.NationId, cs.DivisionId FROM clubs c LEFT JOIN club_state cs ON cs.ClubId = c.Id WHERE c.Id = $id LIMIT 1;";
        command.Parameters.Add(new DuckDBParameter("id", (long)clubId));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return (null, null);
        return (reader.IsDBNull(0) ? null : reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetInt64(1));
    }

    private static void WritePage(
        DuckDBConnection connection,
        List<(long UniqueId, PermitOutcome? Permit, RegistrationOutcome Registration)> page,
        EligibilityCalculator calculator,
        ref DuckRowWriter? writer,
        CancellationToken cancellationToken,
        bool partOfRun = false)
    {
        // Created only once, on the first call. The column order here fixes the indexes used by
        // Set below: 0 to 3 are the permit columns and 4 to 6 are the registration columns.
        writer ??= PassWrites.Staged(DuckRowWriter.Update(connection, "players", "UniqueId",
                [
                    "WorkPermitStatus",
                    "WorkPermitReason",
                    "WorkPermitBasis",
                    "WorkPermitNation",
                    "RegistrationStatus",
                    "RegistrationReason",
                    "RegistrationCompetition",
                ]), partOfRun);
        // Blank names become NULL. They are resolved once per page, since they do not vary by
        // player.
        var nation = Text(calculator.NationName);
        var competition = Text(calculator.CompetitionName);

        foreach (var (uniqueId, permit, registration) in page)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.SetKey(uniqueId);

            // Without a permit verdict the permit columns stay NULL; the registration
            // verdict is written either way.
            writer.Set(0, permit?.Status);
            writer.Set(1, Text(permit?.Reason));
            writer.Set(2, Text(permit?.Basis));
            // The nation is written only alongside a permit verdict, so a withheld permit leaves
            // all four permit columns NULL.
            writer.Set(3, permit is null ? null : nation);
            writer.Set(4, registration.Status);
            writer.Set(5, Text(registration.Reason));
            // Competition is written for every player, because every player has a registration
            // verdict.
            writer.Set(6, competition);
            writer.Execute();
        }
    }

    /// <summary>
    /// Returns null when neither source table exists, which makes SpeaksEnglish unknown rather than
    /// false. An empty set, by contrast, means the tables exist and matched nobody.
    /// </summary>
    private static HashSet<long>? EnglishSpeakers(DuckDBConnection connection)
    {
        var perPlayer = DuckBuild.TableExists(connection, "save_person_language");
        var levels = DuckBuild.TableExists(connection, "save_person_language_level");
        if (!perPlayer && !levels)
            return null;                                            // no physical data, not a 'no'

        var branches = new List<string>();
        if (perPlayer)
            branches.Add("SELECT UniqueId FROM save_person_language WHERE LanguageId = 7");
        if (levels)
            branches.Add("SELECT UniqueId FROM save_person_language_level WHERE LanguageId = 7 AND Level > 1");

        var speakers = new HashSet<long>();
        using var command = connection.CreateCommand();
        command.CommandText = string.Join(" UNION ", branches) + ";";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            speakers.Add(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
        return speakers;
    }

    // DuckDB hands a DATE back as DateOnly or DateTime; a text column is read as ISO 8601.
    private static DateOnly? ParseDate(object? value)
    {
        switch (value)
        {
            case DateOnly date:
                return date;
            case DateTime dateTime:
                return DateOnly.FromDateTime(dateTime);
            case string text when DateOnly.TryParseExact(text, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed):
                return parsed;
            // This covers DBNull for a missing MovedToNationDate, as well as any text that is not
            // exactly yyyy-MM-dd.
            default:
                return null;
        }
    }

    // WHY THIS IS GUARDED: a database built before SaveGameDate was decoded has no key at
    // all, and the game date is then unknown.
    private static DateOnly? ParseGameDate(IReadOnlyDictionary<string, string> meta)
    {
        // A missing key and an unparseable value both give null, and the calculator then works
        // without a game date.
        return meta.TryGetValue("SaveGameDate", out var value) && DateOnly.TryParse(value, out var date)
            ? date : null;
    }

    private static void WriteMeta(DuckDBConnection connection, string? nation, string? competition,
        DateOnly? gameDate, string? skipped, long exempt, long restricted, long unknown)
    {
        // Null nation, competition, date and skip reason are stored as empty strings, because
        // every meta value is a string.
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["EligibilityScoredUtc"] = DateTime.UtcNow.ToString("O"),
            ["EligibilityNation"] = nation ?? "",
            ["EligibilityCompetition"] = competition ?? "",
            ["EligibilityAsOf"] = gameDate?.ToString("O") ?? "",
            ["EligibilityExempt"] = exempt.ToString(),
            ["EligibilityRestricted"] = restricted.ToString(),
            ["EligibilityUnknown"] = unknown.ToString(),
            ["EligibilitySkipped"] = skipped ?? "",
            ["EligibilityModel"] = "FM26Tools ESTIMATE. The exemption gate and the absolute bans are exact and come from FM's own rule files; quotas ship as a slot label and never as a probability; a UK club's points scheme is FM27's own points system over FM's records of his matches, his club's results and his internationals in the last year, in five tiers of our own by how sure the estimate is. plans/WORK_PERMIT_BUILD.md",
        });
    }

    /// <summary>
    /// Turns empty or whitespace-only reasons and names into NULL, so the database never stores
    /// blank text in these columns.
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
