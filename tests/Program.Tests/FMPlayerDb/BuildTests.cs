/*
 * Decodes a test save into a DuckDB career file through DecodedCareerBuilder, then reads the file
 * back through PlayerQuery and through raw SQL counts. The Build helper writes a save named for
 * its game date, builds it into the given slot, and releases the writer's hold on the file so that
 * later readers can open it. The first test checks one build. The second builds twice into the
 * same slot, the second save dated later. It checks that each player keeps the holder id he was
 * first given and that the earlier season's rows are carried into the new file.
 */
using FMDatabaseTests;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Staff;
using Program.Tests.Contracts;

namespace FMPlayerDbTests;

/// <summary>The career build from a save into DuckDB, and the matching and carrying it rests on.</summary>
public sealed class BuildTests
{
    /// <summary>
    /// The save's file name carries the game date, so 2026-09-10 gives Career-20260910.fm. Two
    /// builds in one root therefore write two separate saves and never overwrite each other's
    /// input.
    /// </summary>
    private static async Task<BuildOutcome> Build(string root, DatabaseSlot slot, DateOnly gameDate)
    {
        var save = BuildFiles.Save(Path.Combine(root, "Career-" + gameDate.ToString("yyyyMMdd") + ".fm"), gameDate);
        var outcome = await new DecodedCareerBuilder().BuildIntoAsync(
            new FmDatabaseVersion(BuildFiles.Version, BuildFiles.GameDatabase(root)),
            new SaveGameFile(save, "Career", DateTime.Now), slot);
        // The writer's hold is let go before the outcome is returned, so the PlayerQuery and
        // Scalar reads that follow can open the file.
        DuckCareer.Release(slot.Path);
        return outcome;
    }

    /// <summary>
    /// Each call opens and disposes its own connection and converts the first value of the result
    /// to long. Both the COUNT(*) checks and the HolderId lookups go through this helper.
    /// </summary>
    private static long Scalar(string path, string sql)
    {
        using var connection = DuckBuild.Open(path);
        return Convert.ToInt64(DuckBuild.Scalar(connection, sql));
    }

    [Fact]
    public async Task ASaveBuildsIntoACareerDatabaseAndItsPlayerReadsBack()
    {
        var root = TestFolders.Scratch();
        var slot = new DatabaseSlot(BuildFiles.Version, "Career", false, Path.Combine(root, "careers", "Career.duckdb"));

        var outcome = await Build(root, slot, TestSave.GameDate);

        Assert.Equal(slot.Path, outcome.DatabasePath);
        // Once the build finishes, nothing is left at the slot's building path. The database
        // exists only at slot.Path, which is also the path the outcome reports.
        Assert.False(File.Exists(slot.BuildingPath));
        using (var query = new PlayerQuery(slot.Path))
        {
            var player = query.FindById(TestSave.Players[0].Uid)!;
            Assert.Equal(("Ann Striker", 120, 150, 21), (player.Name, player.CurrentAbility, player.PotentialAbility, player.Age));
            // The save located no biography for the others: they are set aside, not listed.
            Assert.Null(query.FindById(TestSave.Players[1].Uid));

            // He plays for the managed club's first team, on loan from the club his registrations name first.
            var squad = query.ReadSquadPlayers().Single();
            // The tuple shows four things: the first team (order 0) of club A is the managed
            // squad, club B is his registered club, and club A is where he is on loan.
            Assert.Equal((TestSave.ClubA, 0, TestSave.ClubB, TestSave.ClubA),
                ((uint)squad.ManagedClubId, squad.TeamOrder, (uint)squad.Player.ClubId, (uint?)squad.Player.LoanClubId));
            var label = FmSeason.Label(TestSave.GameDate);
            var season = query.QuerySeasonStats(new SeasonStatsFilter { Seasons = [label] }, null, 10).Rows.Single();
            Assert.Equal(((double)BuildFiles.Minutes, (double)BuildFiles.Goals), (season.Minutes, season.Goals));
            Assert.Equal(BuildFiles.StrikerSlot, query.ReadSeasonPositions([TestSave.Players[0].Uid], [label]).Single().Slot);
            // The staff read has no filter, no sort and a page of 10, and the save yields exactly
            // one staff member: the coach, with job code 2.
            var coach = query.QueryStaff(new StaffFilter(), [], 0, 10).Rows.Single();
            Assert.Equal((BuildFiles.CoachId, 2, TestSave.ClubA, BuildFiles.CoachWage, 15.0),
                ((uint)coach.StaffId, coach.JobCode, (uint?)coach.ClubId, coach.WageGbpPerWeek, coach.CoachingAttacking));
        }
        // These are raw table counts taken after the query has been disposed, because the query
        // holds the file while it is open.
        Assert.Equal(3, Scalar(slot.Path, "SELECT COUNT(*) FROM unidentified_players;"));
        Assert.Equal(4, Scalar(slot.Path, "SELECT COUNT(*) FROM player_holders;"));
    }

    [Fact]
    public async Task ALaterSaveKeepsEachPlayersHolderAndCarriesTheEarlierSeason()
    {
        var root = TestFolders.Scratch();
        var slot = new DatabaseSlot(BuildFiles.Version, "Career", false, Path.Combine(root, "careers", "Career.duckdb"));
        await Build(root, slot, TestSave.GameDate);
        var holder = Scalar(slot.Path, $"SELECT HolderId FROM players WHERE UniqueId = {TestSave.Players[0].Uid};");

        // This is the second build into the same slot, from a later save, so it runs over the
        // career file the first build left behind.
        var outcome = await Build(root, slot, new DateOnly(2026, 9, 10));

        // The summary reports zero new holders because every player in the later save matched a
        // holder that was already stored.
        Assert.Contains("0 new holders", outcome.Summary);
        Assert.Equal(holder, Scalar(slot.Path, $"SELECT HolderId FROM players WHERE UniqueId = {TestSave.Players[0].Uid};"));
        Assert.Equal(4, Scalar(slot.Path, "SELECT COUNT(*) FROM player_holders;"));
        // The earlier season's snapshot came across beside the new one, under the same holder.
        Assert.Equal(2, Scalar(slot.Path,
            $"SELECT COUNT(DISTINCT Season) FROM player_season_attributes WHERE PlayerUniqueId = {TestSave.Players[0].Uid} AND HolderId = {holder};"));
        // After the rebuild, nothing remains at the prior path derived from the building path.
        Assert.False(File.Exists(DecodedCareerBuilder.PriorPath(slot.BuildingPath)));
    }
}
