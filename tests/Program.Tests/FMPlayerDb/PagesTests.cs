/*
 * Files the pages read from a save into a career DuckDB file and reads them back through
 * SavePageDocuments. Career writes a test save with an extra section, and a career file in which
 * club A manages a first team holding Ann and Bo, with Bo out on loan to club B. The tests cover
 * filing the Holiday View and refusing an older one, a full Prepare pass that files some pages and
 * lists the ones that failed, a JSON round trip of the career read sent to the build helper, and
 * how the phone DTO reduces competition tables.
 */
using System.Text.Json;
using FMDatabase;
using FMDatabase.Save;
using FMDatabaseTests;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using FMPlayerDb.Pages;
using IxreVia.Contracts.Shortlists;
using Program.Tests.Contracts;

namespace FMPlayerDbTests;

/// <summary>The save pages filed into the career file: the Holiday View, and how it travels.</summary>
public sealed class PagesTests
{
    /// <summary>A career managing club A with two players in its first team, the second of them out on loan;
    /// <paramref name="more"/> adds rows.</summary>
    internal static (string Database, string Save) Career(Action<System.Data.Common.DbConnection>? more = null)
    {
        // Each call gets its own scratch folder, so the save and its ".image" file never clash
        // between tests.
        var root = TestFolders.Scratch();
        // An extra fix_man section is appended after the test save's own sections.
        var save = TestSave.Write(Path.Combine(root, "Career.fm"), [.. TestSave.Sections(), ("fix_man", [3, 1, .. "tad."u8, .. new byte[64]])]);
        var database = QueryCareer.Create(c =>
        {
            // The managed club is stored in the meta table as the text of club A's id.
            DuckBuild.WriteMeta(c, new Dictionary<string, string> { ["SaveManagedClubId"] = TestSave.ClubA.ToString() });
            // Ann's stored summary "DL, DC, DM" is the long form. The Holiday View shows it
            // shortened as "D (LC), DM" and keeps it whole in PositionInFull.
            QueryCareer.Player(c, 100_000, "Ann Striker", 24, 120, ("ClubId", (long)TestSave.ClubA), ("PositionSummary", "DL, DC, DM"));
            // Bo is registered to club A with a loan club of B. This places him in the view's
            // loans squad, not in the first team.
            QueryCareer.Player(c, 100_001, "Bo Back", 22, 95, ("ClubId", (long)TestSave.ClubA),
                ("LoanClubId", (long)TestSave.ClubB), ("LoanClub", "Club B"));
            QueryCareer.Insert(c, "save_squads", ("Id", 1), ("ManagedClubId", (long)TestSave.ClubA), ("ManagedClubName", "Club A"),
                ("ManagedClubShortName", "A"), ("TeamCode", (long)TestSave.TeamA), ("TeamOrder", 0), ("DisplayName", "First Team"));
            // Both players are linked to squad 1 under team A. Bo still ends up only in the loans
            // squad.
            foreach (var uid in new[] { 100_000, 100_001 })
                QueryCareer.Insert(c, "save_squad_players", ("SquadId", 1), ("UniqueId", uid), ("TeamCode", (long)TestSave.TeamA));
            // The caller's extra rows are written last, on the same connection, before the file is
            // released.
            more?.Invoke(c);
        });
        return (database, save);
    }

    [Fact]
    public async Task TheHolidayViewIsFiledForTheSaveAndReadsBack()
    {
        var (database, save) = Career();
        var image = save + ".image";

        // The image path sits beside the save.
        var filing = await SavePagePreparation.FileHolidayAsync(database, save, TestSave.GameDate, image, null!);

        Assert.True(filing.Filed);
        var view = SavePageDocuments.ReadFiled<HolidayView>(database, SavePagePreparation.HolidayKind)!.Document;
        Assert.Equal(("A", TestSave.GameDate), (view.Club, view.GameDate));
        var first = view.Squads.Single(s => s.Name == "First Team");
        var ann = Assert.Single(first.Players);
        Assert.Equal(("Ann Striker", "D (LC), DM", "DL, DC, DM"), (ann.Name, ann.Position, ann.PositionInFull));
        var loaned = Assert.Single(view.Squads.Single(s => s.IsLoans).Players);
        Assert.Equal(("Bo Back", "Club B"), (loaned.Name, loaned.LoanClub));

        // A page already filed for a later game date is kept.
        Assert.Equal(TestSave.GameDate, SavePagePreparation.FiledHolidayDate(database));
        // A filing one day earlier than the page already filed is refused (Filed is false), and
        // the stored date stays at TestSave.GameDate.
        Assert.False((await SavePagePreparation.FileHolidayAsync(database, save, TestSave.GameDate.AddDays(-1), image, null!)).Filed);
    }

    [Fact]
    public void AnImportFilesEveryPageItCanReadInOnePassAndListsTheRest()
    {
        var (database, save) = Career();
        // The save is decompressed to save + ".image", and the path returned is handed to Prepare.
        var image = ZstdContainer.EnsureDecompressed(save, save + ".image");
        using var youth = new YouthIntakeService();

        var result = SavePagePreparation.Prepare(database, save, image, TestSave.ClubA, youth,
            new IntakeSaveReader(new SaveIntakeService(youth), youth), null, default);

        // The pages that were filed are listed by name, in this order. The intake is the only one
        // in Failed.
        Assert.Equal(["Holiday View", "Shortlists", "Tactics", "Manager Editor"], result.Prepared);
        // The intake needs the game's installed database, which this machine has not got.
        Assert.StartsWith("Youth Intake (", Assert.Single(result.Failed));
        var lists = SavePageDocuments.ReadFiled<SaveShortlistSnapshotDto>(database, SavePagePreparation.ShortlistsKind)!.Document;
        Assert.Equal(TestSave.OriginalListName, Assert.Single(lists.Lists).Name);
        // A manager the save does not hold is filed as a page saying so, never as writable.
        var manager = SavePageDocuments.ReadFiled<ManagerPageDocument>(database, SavePagePreparation.ManagerKind)!.Document;
        // The page is filed with no profile and CanWrite false. It carries the problem text in
        // place of a profile.
        Assert.Equal((null, false, 27), (manager.Profile, manager.CanWrite, manager.Edition));
        Assert.StartsWith("Could not read your manager", manager.Problem);
        Assert.NotNull(SavePageDocuments.FiledJson(database, SavePagePreparation.HolidayKind));
    }

    [Fact]
    public void TheCareerReadTravelsToTheBuildHelperWhole()
    {
        var (database, save) = Career();
        var career = HolidaySaveReader.ReadCareer(database);

        // The message goes through BuildHelperJson.Default, the same serializer context used on
        // both sides, so what comes back is what the helper would receive.
        var line = JsonSerializer.Serialize(new BuildHelperMessage(BuildHelperMessage.TypeJob,
            Holiday: new HolidayHelperJob(save, save + ".image", career)), BuildHelperJson.Default.BuildHelperMessage);
        var back = JsonSerializer.Deserialize(line, BuildHelperJson.Default.BuildHelperMessage)!.Holiday!.Career;

        Assert.Equal((career.ManagedClubId, career.ClubShortName), (back.ManagedClubId, back.ClubShortName));
        // The collections are compared element by element, so the members, loanees and team names
        // must survive in full and in order.
        Assert.Equal(career.Members, back.Members);
        Assert.Equal(career.Loanees, back.Loanees);
        Assert.Equal(career.TeamNames, back.TeamNames);
    }

    [Fact]
    public void ThePhoneGetsTheFirstTableAndEveryGroupOnlyWhenThereAreSeveral()
    {
        // Row makes a one-line table for the named club; only the club name changes between calls.
        HolidayTableRow Row(string club) => new(1, 1, club, 1, 1, 0, 0, 2, 0, 3, false);
        // The past week has two groups, A and B, while the league's current table has one group,
        // A.
        var week = new HolidayWeekTable(1, new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 7), [[Row("A")], [Row("B")]]);
        var league = new HolidayCompetition(1, "League", 1, true, true, [[Row("A")]], [], [], [week]);
        var read = new DateTime(2026, 3, 14, 18, 30, 0);
        var view = new HolidayView("A", null, read, new HolidayWorld([league], []), [], new Dictionary<uint, string>());

        var dto = HolidayWorldDtoMapper.ToDto(view);

        var competition = Assert.Single(dto.Competitions);
        Assert.Equal("A", Assert.Single(competition.Table).Team);
        // With a single group, the current standing carries Table only and leaves Tables null. The
        // past week has two groups, so it carries both the first group in Table and all of them in
        // Tables.
        Assert.Null(competition.Tables);
        var past = Assert.Single(competition.PastWeeks);
        Assert.Equal(("A", 2), (Assert.Single(past.Table).Team, past.Tables!.Count));
        // The view has no game date, so the DTO takes the read time as UTC (offset zero) and its
        // date part as the game date, here 2026-03-14.
        Assert.Equal((new DateTimeOffset(read, TimeSpan.Zero), DateOnly.FromDateTime(read)), (dto.ReadAtUtc, dto.GameDate));
    }
}
