/*
 * Scores, for each staff member in a DuckDB save database except the fixed manager id, how
 * interested they would be in each job at the managed club, and stores the result as rows plus
 * summary meta. Run first reads meta, clubs, staff, relationships and rivalries into in-memory
 * maps. From these it builds one profile of the managed club (BuildUs) and one input record per
 * staffer (Person), then passes both to StaffInterest for scoring and appends the answers.
 * ReadNations must run before BuildUs and Person, because both read its result through the
 * _nations instance field. Every write first waits on Turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using FMPlayerDb;
using FMTools;
using FMTools.Models;

namespace FMScoring;

/// <summary>
/// Whether each staff member in the database would take a job at <em>the managed
/// club</em>, scored per job and written to <c>staff_interest</c>: one row for the
/// blended job (an empty role key) and one per entry in <see cref="Roles"/>.
/// </summary>
public sealed class StaffInterestPass
{
    /// <summary>
    /// Name of the output table; Run drops it when the pass is skipped and recreates it with CREATE
    /// OR REPLACE before appending.
    /// </summary>
    public const string Table = "staff_interest";

    /// <summary>The staff id of the human manager.</summary>
    private const long ManagerStaffId = 4294967294;

    public StaffInterestPass() { }

    /// <summary>The jobs whose score is kept per staff member besides the blend: the game's own codes.</summary>
    public static readonly IReadOnlyList<(string Key, int Job)> Roles =
    [
        ("AssistantManager", 20),
        ("Coach", 2), ("FitnessCoach", 26), ("GoalkeepingCoach", 34), ("SetPieceCoach", 22),
        ("HeadPhysio", 50), ("Physio", 12), ("HeadOfSportsScience", 40), ("SportsScientist", 48),
        ("ChiefScout", 44), ("Scout", 14), ("HeadOfPerformanceAnalysis", 62),
        ("PerformanceAnalyst", 60), ("RecruitmentAnalyst", 58), ("DirectorOfFootball", 10),
        ("TechnicalDirector", 88), ("HeadOfYouthDevelopment", 64), ("HeadOfPlayerDevelopment", 86),
    ];

    /// <summary>A present <c>staff</c> table the source predates: these columns missing means the tool is newer than the save.</summary>
    private static readonly string[] NeededColumns =
    [
        "JobPreferences", "ContractJoinedDate", "UnemployedSinceDate", "FootballGame", "PreferredJobCode",
    ];

    /// <summary>Waited on before the pass writes to the database.</summary>
    internal WriteTurn? Turn { get; init; }

    /// <summary>Multiplier on the wage modelled from employed staff, giving a free agent's asked wage.</summary>
    public const double AskedWageScale = 2;

    /// <summary>
    /// The stature a club's best-twelve mean CA stands for: 55 per CA point, scaled by
    /// 0.96 in the top two tiers or when the tier is unknown.
    /// </summary>
    internal static double SquadStature(double avg, int? tier)
    {
        // Tier 3 and deeper keep the full factor; tiers 1, 2 and a null tier take 0.96. Example: a
        // best-twelve mean CA of 140 gives 55 × 140 × 0.96 = 7392 in tier 2 and 55 × 140 = 7700 in
        // tier 3.
        return 55 * avg * (tier is >= 3 ? 1.0 : 0.96);
    }

    /// <summary>
    /// Runs the whole pass on the thread pool; the token is also handed to Task.Run, so a token
    /// cancelled before the task starts stops it from running at all.
    /// </summary>
    public Task<StaffInterestResult> RunAsync(string databasePath, CancellationToken cancellationToken = default)
        => Task.Run(() => Run(databasePath, cancellationToken), cancellationToken);

    /// <summary>
    /// Reads every input, then waits for the write turn, then writes. Writing happens only after
    /// all reads and model fits are done, so a cancellation or exception during reading leaves the
    /// existing table untouched.
    /// </summary>
    private StaffInterestResult Run(string databasePath, CancellationToken cancellationToken)
    {
        Stopwatch timer = Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);
        var meta = DuckBuild.ReadMeta(connection);

        // Skip checks that the tables, columns and meta keys the parses below depend on are
        // present; when it returns a reason, nothing further is read.
        string? skip = Skip(connection, meta);
        if (skip != null)
        {
            // Even a skipped run writes (it drops the table and records the reason), so it waits
            // for its turn too.
            Turn?.Wait(cancellationToken);
            DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {Table};");
            WriteMeta(connection, null, null, 0, 0, skip);
            return new StaffInterestResult(0, 0, 0, null, null, 0, skip, timer.Elapsed);
        }

        // Skip has already confirmed that SaveGameDate and SaveManagedClubId exist, so these
        // indexers do not hit a missing key here.
        var today = DateOnly.Parse(meta["SaveGameDate"], CultureInfo.InvariantCulture);
        long ourId = long.Parse(meta["SaveManagedClubId"], CultureInfo.InvariantCulture);
        // A missing or unparsable wage budget becomes 0 rather than failing the pass.
        double budget = meta.TryGetValue("SaveManagedClubWageBudget", out var wageBudget)
                        && double.TryParse(wageBudget, NumberStyles.Any, CultureInfo.InvariantCulture, out double WageBudget)
            ? WageBudget : 0;
        string? ourName = meta.GetValueOrDefault("SaveManagedClub");

        // Stored on the instance because NationFacts, called from BuildUs and Person, reads it; it
        // must be set before those calls.
        _nations = ReadNations(connection);
        var clubs = ReadClubs(connection, cancellationToken);
        var firstTeams = ReadFirstTeams(connection);
        var parents = ReadParents(connection);
        // The PlayerClubId column is optional; when it is absent, ReadStaff selects a typed NULL
        // in its place, so the column positions stay the same.
        var staff = ReadStaff(connection, today, DuckBuild.Columns(connection, "staff").Contains("PlayerClubId"));
        var rel = ReadRelationships(connection);
        var rivalries = ReadRivalries(connection);
        cancellationToken.ThrowIfCancellationRequested();

        // The managed club must exist in the club map, because BuildUs needs its row for stature,
        // reputation and tier.
        if (!clubs.TryGetValue(ourId, out var club))
        {
            Turn?.Wait(cancellationToken);
            // This path records meta only; it does not drop or recreate the output table.
            WriteMeta(connection, ourName, null, 0, 0, "the managed club is not in the club tables");
            return new StaffInterestResult(0, 0, 0, ourName, null, 0, "the managed club is not in the club tables", timer.Elapsed);
        }

        // A present and parsable staff id here picks the judge directly in BuildUs; otherwise the
        // judge is chosen from our own staff.
        long? reportsBy = meta.TryGetValue("SavePlayerReportsStaffId", out string? reporter)
            && long.TryParse(reporter, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value : null;

        var us = BuildUs(staff, clubs, club, ourId, budget, ReadOurPlayerWages(connection, ourId), firstTeams, parents, reportsBy);
        var firstTeamManagers = FirstTeamManagers(staff, firstTeams);
        var modalCity = ModalCities(clubs);
        // Fitted once over all staff, then applied per free agent inside Person.
        var askedWage = AskedWageModel(staff);

        Turn?.Wait(cancellationToken);

        DuckBuild.Execute(connection, $"""
            CREATE OR REPLACE TABLE {Table} (
                StaffId BIGINT, RoleKey VARCHAR, JobCode INTEGER, Score INTEGER, Bar INTEGER, Band TINYINT,
                Interested BOOLEAN, RuledOut VARCHAR);
            """);
        // rows counts every appended row, interested counts only people whose blended row says
        // interested, and people counts scored staffers.
        long rows = 0, interested = 0, people = 0;
        using (var appender = connection.CreateAppender(DuckBuild.CatalogOf(connection, Table), "main", Table))
        {
            foreach (var s in staff)
            {
                // This id never gets rows, so it is also left out of the people count.
                if (s.StaffId == ManagerStaffId) continue; // the human manager is not scored

                // Checked before the increment, so cancellation is tested at people = 0, 1024,
                // 2048 and so on, which keeps the check cheap in a loop over many staff.
                if ((people & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                people++;
                // The rivalry facts are attached afterwards because they need the rivalry map,
                // which Person does not receive.
                var person = Person(s, us, clubs, firstTeams, parents, rel, firstTeamManagers, modalCity, askedWage, ourId)
                    with { HisClubRivalsUs = HisRivalry(s, clubs, rivalries, ourId, us.NationId) };
                // This looks up the pair as (our club, his club), while HisRivalry looks up (his
                // club, our club); the rivalry map is directional, so the two can differ.
                // Unemployed staff (no job code) never count as being at a fierce rival.
                bool hisClubIsFierce = s.JobCode is not null && s.ClubId is long c && c > 0
                                       && rivalries.TryGetValue((ourId, c), out var hisEntry) && hisEntry.Fierce;
                person = person with { HisClubIsOurFierceRival = hisClubIsFierce };
                person = person with { FavouredRivals = FavouredRivals(s.StaffId, rel, clubs, rivalries, ourId, us.NationId) };
                // FmJob chooses the job code and blend flag for the blended row; each per-role row
                // below passes its own code with the flag set to true.
                var (rowJob, blend) = StaffInterest.FmJob(person);

                // The blended job first (an empty role key), then one row per role.
                Append(appender, s.StaffId, "", StaffInterest.Score(person, us, rowJob, blend), ref rows, ref interested);
                // With 18 entries in Roles, each scored staffer yields 19 rows: one blended plus
                // one per role.
                foreach (var (key, job) in Roles)
                {
                    Append(appender, s.StaffId, key, StaffInterest.Score(person, us, job, true), ref rows, ref interested);
                }
            }
        }

        WriteMeta(connection, ourName, us, people, interested, null);
        // The bar returned is computed from the judge's CA, the same value WriteMeta stores.
        return new StaffInterestResult(people, rows, interested, ourName, us.JudgeName, StaffInterest.Bar(us.JudgeCurrentAbility), null, timer.Elapsed);
    }

    /// <summary>
    /// Column order must match the CREATE TABLE statement in Run: id, role key, job, score, bar,
    /// band, interested, then the ruled-out reason.
    /// </summary>
    private static void Append(DuckDBAppender appender, long staffId, string role, StaffInterestAnswer a, ref long rows, ref long interested)
    {
        var row = appender.CreateRow()
            .AppendValue(staffId).AppendValue(role).AppendValue(a.Job).AppendValue(a.Score)
            .AppendValue(a.Bar).AppendValue((sbyte)a.Band).AppendValue(a.Interested);
        // A null reason is written as SQL NULL, not as an empty string.
        if (a.RuledOut == null) row.AppendNullValue(); else row.AppendValue(a.RuledOut);
        row.EndRow();
        rows++;
        // Only the blended row (empty role key) counts toward interested, so each person is
        // counted at most once.
        if (role.Length == 0 && a.Interested) interested++;
    }

    /// <summary>Why there is nothing to do, or <see langword="null"/> when there is.</summary>
    private static string? Skip(DbConnection connection, IReadOnlyDictionary<string, string> meta)
    {
        // Checks run in order and the first failure is returned, so the message names the earliest
        // missing piece.
        if (!DuckBuild.TableExists(connection, "staff")) return "no staff in this database";
        var columns = DuckBuild.Columns(connection, "staff");
        string? missing = NeededColumns.FirstOrDefault(c => !columns.Contains(c));
        // Only the first absent column from NeededColumns is named.
        if (missing != null) return $"the staff table predates staff interest ({missing} missing) - rebuild the career from the save";
        // An unparsable id, or one of zero or below, counts the same as having no managed club.
        if (!meta.TryGetValue("SaveManagedClubId", out string? managed) || !long.TryParse(managed, out long ourId) || ourId <= 0)
            return "no managed club in this database - staff interest needs an 'us'";
        if (!meta.ContainsKey("SaveGameDate")) return "no game date in this database";
        // Stature is measured from the players table in ReadClubs, so without it the pass cannot
        // proceed.
        if (!DuckBuild.TableExists(connection, "players")) return "no players to measure club stature by";
        return null;
    }

    /// <summary>
    /// Writes one summary of the run as key-value meta. Absent values become empty strings, counts
    /// use the invariant culture, and the timestamp uses the round-trip "O" format. On a skip, us
    /// is null, so the judge, judge CA and bar entries are empty.
    /// </summary>
    private void WriteMeta(DbConnection connection, string? club, StaffInterestClub? us, long people, long interested, string? skipped)
    {
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["StaffInterestScoredUtc"] = DateTime.UtcNow.ToString("O"),
            ["StaffInterestClub"] = club ?? "",
            ["StaffInterestJudge"] = us?.JudgeName ?? "",
            ["StaffInterestJudgeCa"] = us is null ? "" : us.JudgeCurrentAbility.ToString(CultureInfo.InvariantCulture),
            ["StaffInterestBar"] = us is null ? "" : StaffInterest.Bar(us.JudgeCurrentAbility).ToString(CultureInfo.InvariantCulture),
            ["StaffInterestStaff"] = people.ToString(CultureInfo.InvariantCulture),
            ["StaffInterestInterested"] = interested.ToString(CultureInfo.InvariantCulture),
            ["StaffInterestSkipped"] = skipped ?? "",
            ["StaffInterestModel"] =
                "FM27's staff-interest worker 0x397d890 rebuilt (plans/STAFF_INTEREST.md); judge = the save's "
                + "Provides Player Reports holder (else the first-team Assistant Manager); free agents' asked wage "
                + "modelled from employed staff x2. Measured against FM's Staff Interest filter at Leyton Orient "
                + "2026-07-13: 93.1 % (base 74.9 %).",
        });
    }

    /// <summary>
    /// Each club's stature: the mean CA of its twelve best players (loanees counted at
    /// the loan club), set on the reputation scale by a line fitted across clubs with a
    /// full squad, and blended with the club's own reputation.
    /// </summary>
    private static Dictionary<long, ClubRow> ReadClubs(DbConnection connection, CancellationToken cancellationToken)
    {
        // Maps club id to the mean and count of its top twelve CAs; clubs with fewer than twelve
        // ranked players still get an entry, with their smaller count.
        var squad = new Dictionary<long, (double Avg, int Count)>();
        using (var command = connection.CreateCommand())
        {
            // A nonzero LoanClubId moves the player to the loan club; ranking and grouping use
            // that same club expression, and ties in CA are ranked in no fixed order.
            command.CommandText = """
                SELECT club, avg(ca), count(*) FROM (
                    SELECT coalesce(nullif(LoanClubId, 0), ClubId) AS club, CurrentAbility AS ca,
                           row_number() OVER (PARTITION BY coalesce(nullif(LoanClubId, 0), ClubId) ORDER BY CurrentAbility DESC) AS rk
                    FROM players WHERE CurrentAbility IS NOT NULL)
                WHERE rk <= 12 AND club IS NOT NULL GROUP BY club;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                squad[reader.GetInt64(0)] = (Convert.ToDouble(reader.GetValue(1), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture));
        }

        // Only used to mark each ClubRow as an affiliate; ReadParents already returns an empty map
        // when the table is missing.
        var parents = DuckBuild.TableExists(connection, "save_club_parents") ? ReadParents(connection) : [];

        var clubRows = new List<(long Id, int? Nation, double? Lat, double? Lon, long? City, double? Rep, double? LeagueRep, int? Tier)>();
        using (var command = connection.CreateCommand())
        {
            // LEFT JOINs keep clubs that have no state row or division; their reputation, league
            // reputation and tier come back as null.
            command.CommandText = """
                SELECT c.Id, c.NationId, c.Latitude, c.Longitude, c.CityId, cs.Reputation, d.Reputation, d.Tier
                FROM clubs c LEFT JOIN club_state cs ON cs.ClubId = c.Id LEFT JOIN competitions d ON d.Id = cs.DivisionId;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                clubRows.Add((reader.GetInt64(0), IntOrNull(reader, 1), DoubleOrNull(reader, 2), DoubleOrNull(reader, 3), LongOrNull(reader, 4), DoubleOrNull(reader, 5), DoubleOrNull(reader, 6), IntOrNull(reader, 7)));
        }
        cancellationToken.ThrowIfCancellationRequested();

        // The fitting points are clubs that have both a reputation and a full squad of twelve,
        // with reputation as x and squad stature as y. The fitted line then gives an expected
        // stature for clubs with a reputation but no full squad.
        var (slope, intercept) = LineFit(clubRows
            .Where(c => c.Rep is { } rep && squad.TryGetValue(c.Id, out var s) && s.Count >= 12)
            .Select(c => (c.Rep!.Value, SquadStature(squad[c.Id].Avg, c.Tier))).ToList());

        var rowsOut = new Dictionary<long, ClubRow>(clubRows.Count);
        foreach (var c in clubRows)
        {
            // The expected stature comes from the full squad if there is one, otherwise from the
            // fitted line applied to reputation, otherwise null.
            double? expected = squad.TryGetValue(c.Id, out var s) && s.Count >= 12
                ? SquadStature(s.Avg, c.Tier)
                : (c.Rep is { } rep ? slope * rep + intercept : null);
            // A club with no reputation is treated as 1500, both in the blend and as its stature
            // when no expectation exists.
            double rep0 = c.Rep ?? 1500;
            // Takes 70 % of the expected stature and 30 % of the reputation, raised by how far the
            // expectation exceeds 1.2 × reputation, then clamps to 1..10000. Example: e = 7392 and
            // rep = 5000 give 5174.4 + 0.3 × (5000 + 1392) = 7092; with e = rep = 5000 the result
            // stays at 5000.
            double stature = (double)(expected is { } e ? Math.Clamp(0.7 * e + 0.3 * (rep0 + Math.Max(0d, e - 1.2 * rep0)), 1d, 10000d) : rep0);
            rowsOut[c.Id] = new ClubRow(c.Id, c.Nation, c.Lat, c.Lon, c.City, c.Rep, c.LeagueRep, c.Tier, stature, parents.ContainsKey(c.Id));
        }
        return rowsOut;
    }

    private static (double Slope, double Intercept) LineFit(IReadOnlyList<(double X, double Y)> points)
    {
        // With fewer than two points, or with every x equal, the identity line (slope 1, intercept
        // 0) is used. Example: points (1000, 2000) and (3000, 6000) give slope 4e6 / 2e6 = 2 and
        // intercept 4000 − 2 × 2000 = 0.
        if (points.Count < 2) return (1, 0);
        double mx = points.Average(p => p.X), my = points.Average(p => p.Y);
        double sxx = points.Sum(p => (p.X - mx) * (p.X - mx));
        double slope = sxx > 0 ? points.Sum(p => (p.X - mx) * (p.Y - my)) / sxx : 1;
        return (slope, my - slope * mx);
    }

    private static Dictionary<long, long> ReadFirstTeams(DbConnection connection)
    {
        var first = new Dictionary<long, long>();
        if (!DuckBuild.TableExists(connection, "save_team_codes")) return first;
        using var command = connection.CreateCommand();
        // The smallest team code at each club is taken as its first team; callers use -1 as the
        // fallback when a club has no entry.
        command.CommandText = "SELECT ClubId, min(TeamCode) FROM save_team_codes GROUP BY ClubId;";
        using var reader = command.ExecuteReader();
        // Rows with a null club or team code are skipped instead of failing.
        while (reader.Read())
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                first[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
        return first;
    }

    private static Dictionary<long, long> ReadParents(DbConnection connection)
    {
        var parents = new Dictionary<long, long>();
        if (!DuckBuild.TableExists(connection, "save_club_parents")) return parents;
        using var command = connection.CreateCommand();
        // Maps each affiliate club to its parent; if a club appears more than once, the last row
        // read wins.
        command.CommandText = "SELECT ClubId, ParentClubId FROM save_club_parents;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                parents[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
        return parents;
    }

    private static List<StaffRow> ReadStaff(DbConnection connection, DateOnly today, bool playerStaff)
    {
        var staff = new List<StaffRow>();
        using var command = connection.CreateCommand();
        // Column positions are fixed: StaffId is 0, so each helper below takes the field number
        // and adds one. The last column is either PlayerClubId or a typed NULL placeholder.
        command.CommandText = $"""
            SELECT StaffId, Name, ClubId, JobCode, TeamCode, NationId, Age, CurrentAbility, CurrentReputation, WorldReputation,
                   Adaptability, Loyalty, WageGbpPerWeek, ContractJoinedDate, ContractStartDate, ContractExpiryDate,
                   UnemployedSinceDate, IsRetiring, JobPreferences, PreferredJobCode, FootballGame,
                   JudgingPlayerAbility, TacticalKnowledge, CoachingGoalkeeping, CoachingFitness, CoachingSetPieces,
                   {(playerStaff ? "PlayerClubId" : "CAST(NULL AS BIGINT)")}
            FROM staff;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // JobPreferences is read as a hex string.
            string? hex = reader.IsDBNull(18) ? null : Convert.ToString(reader.GetValue(18), CultureInfo.InvariantCulture);
            // Only a string of exactly 30 hex characters (15 bytes) is decoded; any other length
            // leaves the preferences null.
            byte[]? prefs = hex is { Length: 30 } ? Convert.FromHexString(hex) : null;

            // Days elapsed from a date column up to the save date. For example, a date 100 days
            // before today gives 100, and an unparsable or null date gives null.
            int? Days(int i) => !reader.IsDBNull(i + 1) && DateOnly.TryParse(Convert.ToString(reader.GetValue(i + 1), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out var d)
                ? today.DayNumber - d.DayNumber : null;
            // I, L and D read the column at i + 1 with null preserved; the callers decide the
            // defaults.
            int? I(int i) => IntOrNull(reader, i + 1);
            long? L(int i) => LongOrNull(reader, i + 1);
            double? D(int i) => DoubleOrNull(reader, i + 1);

            staff.Add(new StaffRow(
                Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), reader.IsDBNull(1) ? null : reader.GetString(1),
                L(1), I(2), L(3), I(4), I(5),
                D(6) ?? 0, D(7) ?? 0, D(8) ?? 0, // CurrentAbility, CurrentReputation, WorldReputation
                D(9), D(10), D(11), // Adaptability, Loyalty, Wage
                Days(12), Days(13), -Days(14), Days(15), // joined, contract start, days to expiry, unemployed
                I(16) == 1, prefs, I(18), I(19), D(20) ?? 0, D(21) ?? 1, D(22) ?? 0, D(23) ?? 0, D(24) ?? 0, L(25)));
        }
        return staff;
    }

    /// <summary>
    /// Sorts relationship rows into club likes and dislikes, person likes and dislikes, and a set
    /// of staff ids for the (0, 112) kind/type at level 10. It then derives, per staffer, the clubs
    /// he favours at level 60 or above. Any other kind/type combination is ignored.
    /// </summary>
    private static Relations ReadRelationships(DbConnection connection)
    {
        var rel = new Relations();
        if (!DuckBuild.TableExists(connection, "staff_relationship")) return rel;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT StaffId, Kind, Type, Level, TargetClubId, TargetStaffId FROM staff_relationship;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long staff = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
            int? kind = IntOrNull(reader, 1);
            int? type = IntOrNull(reader, 2);
            double level = DoubleOrNull(reader, 3) ?? 0;
            switch (kind, type)
            {
                case (1, 3): Set(rel.FavClub, staff, LongOrNull(reader, 4), level); break;
                case (1, 4): Set(rel.DisClub, staff, LongOrNull(reader, 4), level); break;
                case (3, 1): Set(rel.LikesPerson, staff, LongOrNull(reader, 5), level); break;
                case (3, 2): Set(rel.DisPerson, staff, LongOrNull(reader, 5), level); break;
                // Only rows at exactly level 10 are recorded for this kind/type.
                case (0, 112) when level == 10: rel.Plan112.Add(staff); break;
            }
        }
        // The clubs each staffer strongly favours (level 60 and over).
        foreach (var ((staff, club), level) in rel.FavClub)
            if (level >= 60)
            {
                if (!rel.Favoured.TryGetValue(staff, out var list)) rel.Favoured[staff] = list = [];
                list.Add((club, level));
            }
        return rel;

        static void Set(Dictionary<(long, long), double> d, long staff, long? target, double level)
        {
            // Rows without a target id are dropped.
            if (target is null) return;
            var key = (staff, target.Value);
            // For a duplicate (staff, target) pair the higher level is kept; a missing entry
            // counts as 0 in the comparison.
            d[key] = Math.Max(d.GetValueOrDefault(key), level);
        }
    }

    /// <summary>The save's club rivalries: level, class and whether fierce, per (club, rival) pair.</summary>
    private static Dictionary<(long Ours, long Theirs), (int Level, int Class, bool Fierce)> ReadRivalries(DbConnection connection)
    {
        // Keys are directional (club, rival); a pair stored only one way is not found when looked
        // up the other way round. On duplicate keys, the last row read wins.
        var rivalries = new Dictionary<(long, long), (int Level, int Class, bool Fierce)>();
        if (!DuckBuild.TableExists(connection, "club_rivalry")) return rivalries;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ClubId, RivalClubId, Level, Class, Fierce FROM club_rivalry;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rivalries[(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture))]
                = (IntOrNull(reader, 2) ?? 0, IntOrNull(reader, 3) ?? 0, Convert.ToInt64(reader.GetValue(4), CultureInfo.InvariantCulture) != 0);
        return rivalries;
    }

    private static StaffInterestRivalry Rivalry((int Level, int Class, bool Fierce) e, ClubRow? club, int ourNation)
        => new(e.Level, e.Class, e.Fierce, club?.Nation is { } n && n != ourNation);

    private static StaffInterestRivalry? HisRivalry(
        StaffRow s, Dictionary<long, ClubRow> clubs,
        Dictionary<(long Ours, long Theirs), (int Level, int Class, bool Fierce)> rivalries, long ourId, int ourNation)
    {
        // Only an employed staffer with a positive club id can have a rivalry, and only when his
        // club lists us as a rival under the key (his club, our club).
        if (s.JobCode == null || s.ClubId is not long clubId || clubId <= 0
            || !rivalries.TryGetValue((clubId, ourId), out var e)) return null;

        return Rivalry(e, clubs.GetValueOrDefault(clubId), ourNation);
    }

    /// <summary>The rivals of our club among the clubs a staffer strongly favours, each with the strength of his preference.</summary>
    private static List<(double Level, StaffInterestRivalry Rivalry)> FavouredRivals(
        long staffId, Relations rel,
        Dictionary<long, ClubRow> clubs, Dictionary<(long Ours, long Theirs), (int Level, int Class, bool Fierce)> rivalries, long ourId, int ourNation)
    {
        var list = new List<(double, StaffInterestRivalry)>();
        // With no rivalries at all, or no strongly favoured clubs for this staffer, the result is
        // an empty list.
        if (rivalries.Count == 0 || !rel.Favoured.TryGetValue(staffId, out var favoured)) return list;
        foreach (var (their, level) in favoured)
            if (their != ourId && rivalries.TryGetValue((their, ourId), out var e))
                list.Add((level, Rivalry(e, clubs.GetValueOrDefault(their), ourNation)));
        return list;
    }

    private static double ReadOurPlayerWages(DbConnection connection, long ourId)
    {
        // The managed club's weekly player wages.
        using var command = connection.CreateCommand();
        // coalesce turns an empty squad into 0 rather than NULL; the CAST makes the scalar a
        // double regardless of the column type.
        command.CommandText = "SELECT CAST(coalesce(sum(WageGbpPerWeek), 0) AS DOUBLE) FROM players WHERE ClubId = $club;";
        command.Parameters.Add(new DuckDBParameter("club", ourId));
        return Convert.ToDouble(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the managed club's profile used for every score. Backroom means our club's staff
    /// minus the fixed manager id. The judge is the reporter given in meta if that id exists
    /// anywhere in staff. Otherwise it is the highest-CA holder of job 20 (paired with
    /// AssistantManager in Roles) on our first team, then any job-20 holder at our club, then any
    /// backroom member.
    /// </summary>
    private StaffInterestClub BuildUs(
        List<StaffRow> staff, Dictionary<long, ClubRow> clubs, ClubRow ours, long ourId,
        double budget, double playerWages, Dictionary<long, long> firstTeams, Dictionary<long, long> parents, long? reportsBy)
    {
        var backroom = staff.Where(s => s.ClubId == ourId && s.StaffId != ManagerStaffId).ToList();
        // With no team codes for our club this stays -1, so no assistant matches the first team
        // and the choice falls back to all assistants.
        long first = firstTeams.GetValueOrDefault(ourId, -1);
        var assistants = backroom.Where(s => s.JobCode == 20).ToList();
        var firstTeamAssistants = assistants.Where(s => s.TeamCode == first).ToList();
        var eligibleOurs = firstTeamAssistants.Count > 0 ? firstTeamAssistants : assistants.Count > 0 ? assistants : backroom;
        var judge = (reportsBy is long r ? staff.FirstOrDefault(s => s.StaffId == r) : null)
                    ?? eligibleOurs.OrderByDescending(s => s.Ca).FirstOrDefault();

        var manager = staff.FirstOrDefault(s => s.StaffId == ManagerStaffId);
        // The most common value, 1 or 2, among our backroom's FootballGame, defaulting to 1. On a
        // tie, the group seen first in staff order wins, because the ordering is stable.
        int game = backroom.Where(s => s.Game is 1 or 2).GroupBy(s => s.Game!.Value)
                           .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? 1;
        int ourNation = clubs.GetValueOrDefault(ourId)?.Nation ?? 0;
        // Unknown continent and region become -1; the economic tier stays null.
        var (continentId, regionId, economicTier) = NationFacts(ourNation);
        return new StaffInterestClub
        {
            ClubId = ourId,
            Reputation = ours.Rep ?? 1500,
            Stature = ours.Stature,
            LeagueReputation = ours.LeagueRep ?? 0,
            TierByte = (ours.Tier ?? 1) - 1,
            NationId = ourNation,
            ContinentId = continentId ?? -1,
            RegionId = regionId ?? -1,
            EconomicTier = economicTier,
            Latitude = ours.Lat,
            Longitude = ours.Lon,
            Affiliate = parents.ContainsKey(ourId),
            WageBudget = budget,
            WageBill = playerWages + backroom.Sum(s => s.Wage ?? 0),
            AssistantWage = firstTeamAssistants.OrderByDescending(s => s.Ca).FirstOrDefault()?.Wage ?? 0,
            HolderNations = backroom.Where(s => s.JobCode != null).GroupBy(s => s.JobCode!.Value)
                                    .ToDictionary(g => g.Key, g => (IReadOnlySet<int>)g.Where(s => s.NationId != null).Select(s => s.NationId!.Value).ToHashSet()),
            Game = game,
            ManagerCoachingGoalkeeping = manager?.CGk ?? 0,
            ManagerCoachingFitness = manager?.CFit ?? 0,
            ManagerCoachingSetPieces = manager?.CSp ?? 0,
            JudgeCurrentAbility = judge?.Ca ?? 100,
            JudgeName = judge?.Name,
        };
    }

    /// <summary>
    /// Filled by Run before BuildUs and Person read it through NationFacts; it is empty until then.
    /// </summary>
    private Dictionary<int, (int? Continent, int? Region, int? Economic)> _nations = [];

    private static Dictionary<int, (int? Continent, int? Region, int? Economic)> ReadNations(DbConnection connection)
    {
        var nations = new Dictionary<int, (int?, int?, int?)>();
        if (!DuckBuild.TableExists(connection, "nations")) return nations;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ContinentId, RegionId, EconomicTier FROM nations;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            nations[Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture)] = (IntOrNull(reader, 1), IntOrNull(reader, 2), IntOrNull(reader, 3));
        return nations;
    }

    private (int? Continent, int? Region, int? Economic) NationFacts(int? nation)
        => nation is int n && _nations.TryGetValue(n, out var f) ? f : (null, null, null);

    /// <summary>At each club, the manager of its first team - the best reputed, when there are several.</summary>
    private static Dictionary<long, long> FirstTeamManagers(List<StaffRow> staff, Dictionary<long, long> firstTeams)
        => staff.Where(s => s.JobCode == 16 && s.ClubId is long c && c > 0 && s.TeamCode == firstTeams.GetValueOrDefault(c, -1))
                .GroupBy(s => s.ClubId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.Cur).First().StaffId);

    /// <summary>Each nation's modal city's coordinates - the fallback location for a staffer whose club has none.</summary>
    private static Dictionary<int, (double Lat, double Lon)> ModalCities(Dictionary<long, ClubRow> clubs)
        => clubs.Values.Where(c => c.Nation is not null && c.Lat is not null && c.Lon is not null)
                .GroupBy(c => c.Nation!.Value)
                .ToDictionary(g => g.Key, g =>
                {
                    // Groups the nation's clubs by city id (a null city is its own group), picks
                    // the city with the most clubs, breaks ties by the smaller key, and uses that
                    // city's first club's coordinates.
                    var club = g.GroupBy(c => c.City).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).First().First();
                    return (club.Lat!.Value, club.Lon!.Value);
                });

    /// <summary>
    /// The wage a free agent is asking, modelled from the employed staff:
    /// <c>ln wage = a + b*CA + c*CA^2 + d*ln(1+CurRep) + e*ln(1+WorldRep) + f*age</c>,
    /// fitted by least squares across staff with a wage, then scaled by
    /// <see cref="AskedWageScale"/>; 0 when there are too few to fit.
    /// </summary>
    private static Func<StaffRow, double>? AskedWageModel(List<StaffRow> staff)
    {
        // Staff with no wage, a wage of zero or below, or a wage of 200000 or more are left out of
        // the fit.
        var fit = staff.Where(s => s.Wage is > 0 and < 200_000).ToList();
        // Normal equations X'X b = X'y for six coefficients - solved by Gauss-Jordan.
        const int k = 6;
        var xtx = new double[k, k];
        var xty = new double[k];
        foreach (var s in fit)
        {
            // Accumulates X'X and X'y over every fitting row, using the six terms from Terms with
            // log wage as the target.
            var x = Terms(s);
            double y = Math.Log(s.Wage!.Value);
            for (int i = 0; i < k; i++)
            {
                xty[i] += x[i] * y;
                for (int j = 0; j < k; j++) xtx[i, j] += x[i] * x[j];
            }
        }
        // A fit needs more than six rows and a solvable system; otherwise beta is null and the
        // returned function always gives 0. The function itself is never null.
        double[]? beta = fit.Count > k ? Solve(xtx, xty) : null;
        // Predicts the log wage, exponentiates it and scales it; a prediction of ln wage = 7 gives
        // about 1096.6 × 2 ≈ 2193.
        return s => beta is null ? 0 : Math.Exp(beta.Zip(Terms(s)).Sum(t => t.First * t.Second)) * AskedWageScale;
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting on an augmented copy, so the input arrays are
    /// not changed. It returns null when the largest available pivot in a column is below 1e-12,
    /// meaning the system is treated as singular.
    /// </summary>
    private static double[]? Solve(double[,] a, double[] b)
    {
        int n = b.Length;
        var m = new double[n, n + 1];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++) m[i, j] = a[i, j];
            m[i, n] = b[i];
        }
        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < n; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            if (Math.Abs(m[pivot, col]) < 1e-12) return null;
            // Swaps the row holding the largest absolute value in this column into the pivot
            // position before eliminating.
            for (int j = 0; j <= n; j++) (m[col, j], m[pivot, j]) = (m[pivot, j], m[col, j]);
            for (int r = 0; r < n; r++)
            {
                if (r == col) continue;
                double f = m[r, col] / m[col, col];
                // Clears this column from every other row, above and below, so only the diagonal
                // remains at the end.
                for (int j = col; j <= n; j++) m[r, j] -= f * m[col, j];
            }
        }
        var result = new double[n];
        // After full elimination each unknown is its right-hand side divided by its diagonal
        // entry.
        for (int i = 0; i < n; i++) result[i] = m[i, n] / m[i, i];
        return result;
    }

    /// <summary>
    /// The regression terms in coefficient order: intercept, CA, CA squared, log(1 + current
    /// reputation), log(1 + world reputation) and age, with a missing age taken as 40.
    /// </summary>
    private static double[] Terms(StaffRow s) => [1, s.Ca, s.Ca * s.Ca, Math.Log(1 + s.Cur), Math.Log(1 + s.World), s.Age ?? 40];

    private StaffInterestPerson Person(
        StaffRow s, StaffInterestClub us, Dictionary<long, ClubRow> clubs, Dictionary<long, long> firstTeams,
        Dictionary<long, long> parents, Relations rel, Dictionary<long, long> managers,
        Dictionary<int, (double Lat, double Lon)> modalCity, Func<StaffRow, double>? askedWage, long ourId)
    {
        // A staffer has a club only when he holds a job, the club id is positive and the club is
        // known; the unemployed get null.
        var club = s.JobCode != null && s.ClubId is long c && c > 0 && clubs.TryGetValue(c, out var here) ? here : null;
        // For an affiliate whose parent is known, stature and parent reputation are taken from the
        // parent; otherwise the club itself is used.
        var parent = club is not null && parents.TryGetValue(club.Id, out long p) && clubs.TryGetValue(p, out var a) ? a : club;
        // Location falls back from the club's nation to the staffer's nationality.
        int? nation = club?.Nation ?? s.NationId;
        var (continent, region, economic) = NationFacts(nation);
        double? lat = club?.Lat, lon = club?.Lon;
        // Only a missing latitude triggers the fallback to the nation's modal-city coordinates.
        if (lat is null && nation is int n && modalCity.TryGetValue(n, out var city)) (lon, lat) = (city.Lon, city.Lat);
        // His manager is the first-team manager of his club, except when that manager is the
        // staffer himself.
        long? theirManager = s.JobCode != null && s.ClubId is long cc && managers.TryGetValue(cc, out long m) && m != s.StaffId ? m : null;
        long? theirClub = s.JobCode != null && s.ClubId > 0 ? s.ClubId : null;

        return new StaffInterestPerson
        {
            StaffId = s.StaffId,
            ClubId = s.ClubId,
            JobCode = s.JobCode,
            TeamCode = s.TeamCode,
            NationId = s.NationId,
            Age = s.Age,
            CurrentAbility = s.Ca,
            CurrentReputation = s.Cur,
            WorldReputation = s.World,
            Adaptability = s.Adaptability ?? 10,
            Loyalty = s.Loyalty ?? 10,
            Wage = s.Wage,
            DaysSinceJoined = s.DaysJoined,
            DaysSinceContractStart = s.DaysStart,
            DaysToExpiry = s.DaysToExpiry,
            DaysUnemployed = s.DaysOut,
            Retiring = s.Retiring,
            Preferences = s.Prefs,
            PreferredJobCode = s.PreferredJob,
            FootballGame = s.Game,
            PlayingClubId = s.PlayingClubId,
            JudgingPlayerAbility = s.Jpa,
            TacticalKnowledge = s.Tk,
            CoachingGoalkeeping = s.CGk,
            CoachingFitness = s.CFit,
            CoachingSetPieces = s.CSp,
            FavoursUs = Relations.Get(rel.FavClub, s.StaffId, ourId),
            DislikesUs = Relations.Get(rel.DisClub, s.StaffId, ourId),
            FavoursHisClub = Relations.Get(rel.FavClub, s.StaffId, theirClub),
            DislikesHisClub = Relations.Get(rel.DisClub, s.StaffId, theirClub),
            LikesOurManager = Relations.Get(rel.LikesPerson, s.StaffId, ManagerStaffId),
            DislikesOurManager = Relations.Get(rel.DisPerson, s.StaffId, ManagerStaffId),
            LikesHisManager = Relations.Get(rel.LikesPerson, s.StaffId, theirManager),
            DislikesHisManager = Relations.Get(rel.DisPerson, s.StaffId, theirManager),
            PlanAgainstTeamStaff = rel.Plan112.Contains(s.StaffId),

            CurrentFirstTeam = s.JobCode != null && s.ClubId is long staffClubId && staffClubId > 0 && s.TeamCode == firstTeams.GetValueOrDefault(staffClubId, -1),
            HisClubReputation = club is null ? null : club.Rep > 0 ? club.Rep : 1500,
            HisStature = parent?.Stature,
            HisParentReputation = parent?.Rep,
            HisLeagueReputation = club?.LeagueRep,
            HisClubAffiliate = club?.Affiliate ?? false,
            LocationNation = nation,
            LocationContinent = continent,
            LocationRegion = region,
            LocationEconomicTier = economic,
            NationalityContinent = NationFacts(s.NationId).Continent,
            Latitude = lat,
            Longitude = lon,

            AskedWage = s.JobCode is not null ? null : askedWage!(s),
        };
    }

    /// <summary>
    /// Convert maps whatever numeric type the provider returns onto the target type.
    /// </summary>
    private static int? IntOrNull(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
    private static long? LongOrNull(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);
    private static double? DoubleOrNull(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// Compact per-club facts; Stature is the blended value from ReadClubs, and Affiliate is true
    /// when the club has a parent row.
    /// </summary>
    private sealed record ClubRow(long Id, int? Nation, double? Lat, double? Lon, long? City, double? Rep, double? LeagueRep, int? Tier, double Stature, bool Affiliate);

    /// <summary>
    /// One staff row as read by ReadStaff; the Days fields are counted relative to the save date.
    /// </summary>
    private sealed record StaffRow(
        long StaffId, string? Name, long? ClubId, int? JobCode, long? TeamCode, int? NationId, int? Age,
        double Ca, double Cur, double World, double? Adaptability, double? Loyalty, double? Wage,
        int? DaysJoined, int? DaysStart, int? DaysToExpiry, int? DaysOut, bool Retiring, byte[]? Prefs,
        int? PreferredJob, int? Game, double Jpa, double Tk, double CGk, double CFit, double CSp, long? PlayingClubId);

    /// <summary>
    /// Relationship levels keyed by (staff, target), the set from the (0, 112) rows, and each
    /// staffer's strongly favoured clubs.
    /// </summary>
    private sealed class Relations
    {
        public readonly Dictionary<(long Staff, long Target), double> FavClub = new(), DisClub = new(), LikesPerson = new(), DisPerson = new();
        public readonly HashSet<long> Plan112 = [];
        public readonly Dictionary<long, List<(long Club, double Level)>> Favoured = [];

        public static double Get(Dictionary<(long, long), double> d, long staff, long? target)
            => target is not null && d.TryGetValue((staff, target.Value), out double v) ? v : 0;
    }
}
