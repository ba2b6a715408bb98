/*
 * Runs page jobs end to end through app services over career databases built with QueryCareer and
 * saves built with TestSave. The manager test appends a hand-made profile to the save's game_db,
 * imports the save with SavePagePreparation, and edits the filed profile through
 * ManagerEditorService. It then writes the draft back with ManagerProfiles.WriteOver and checks
 * exact bytes. The regen test saves a mark before reading regens past the watermark. The staff
 * test seeds staff, club divisions and meta, so the planner can rank the managed club's coaching
 * against its division.
 */
using System.Buffers.Binary;
using System.Text;
using FMDatabase;
using FMDatabase.Save;
using FMDatabaseTests;
using FMDbApp.Services;
using FMPlayerDb;
using FMPlayerDb.Decode;
using FMPlayerDb.Pages;
using FMPlayerDbTests;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Staff;

namespace Program.Tests.App;

/// <summary>Page jobs through the app services their pages call, over small career files and saves.</summary>
public class PageJobsTests
{
    /// <summary>
    /// The human manager's profile as the save keeps it: his staff row (stamp, code, a 1, no
    /// attachments; reputations 5000/4000/3000, every attribute 50, the 12 at +19), then his
    /// length-prefixed name, his birth date and, 22 bytes on (the 27 layout), eight personality bytes of 10.
    /// </summary>
    private static byte[] ManagerProfile()
    {
        // The array's length also locates the profile later, since the block is appended at the
        // very end of game_db.
        var block = new byte[ProfilePersonality + 8 + 500];
        void Put(int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(at), value);
        // All three ids of the row header get one value, and byte 12 is the 1 after them.
        foreach (var at in new[] { 0, 4, 8 }) Put(at, 3_000_500);
        block[12] = 1;
        // 16-bit little-endian fields at the record's start; the 5000 at +0 is what the editor
        // reports as HomeReputation.
        foreach (var (at, value) in new[] { (0, 5000), (2, 4000), (4, 3000), (6, 150), (8, 160) })
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(ProfileRecord + at), (ushort)value);
        block[ProfileRecord + 19] = 12;
        // All 52 attribute bytes from +20 hold 50, so a single changed byte is easy to spot on
        // read-back.
        block.AsSpan(ProfileRecord + 20, 52).Fill(50);
        // The name's length goes at 100 and its bytes from 104. TestSave.Manager is 12 bytes,
        // which the 104 + 12 in ProfilePersonality relies on.
        var name = Encoding.UTF8.GetBytes(TestSave.Manager);
        Put(100, (uint)name.Length);
        name.CopyTo(block, 104);
        Put(104 + name.Length, FmDate.Encode(new DateOnly(1980, 5, 5)));
        // Eight personality bytes of 10; the second is the trait the test sets to 18.
        block.AsSpan(ProfilePersonality, 8).Fill(10);
        return block;
    }

    /// <summary>Where the staff record and the personality bytes stand in <see cref="ManagerProfile"/>: the
    /// record after the 11-byte row header, the personality after the name (its length at 100, its 12
    /// bytes) and 22 bytes into the biography.</summary>
    private const int ProfileRecord = 15, ProfilePersonality = 104 + 12 + 22;

    [Fact]
    public async Task The_manager_editor_loads_the_manager_the_import_filed_and_his_queued_change_is_written_into_the_save()
    {
        using var scratch = new Scratch();
        var sections = TestSave.Sections();
        var gameDb = sections.FindIndex(s => s.Name == "game_db");
        // Appending keeps every TestSave record where it was, and the profile sits last in the
        // section.
        sections[gameDb] = ("game_db", [.. sections[gameDb].Payload, .. ManagerProfile()]);
        var save = TestSave.Write(scratch["career.fm"], sections);
        // A new, empty career that Prepare fills from the save, filing the profile the editor then
        // loads.
        using var database = AppCareer.Open(AppCareer.NewId());
        using (var youth = new YouthIntakeService())
            SavePagePreparation.Prepare(database.DatabasePath, save, ZstdContainer.EnsureDecompressed(save, scratch["career.image"]),
                TestSave.ClubA, youth, new IntakeSaveReader(new SaveIntakeService(youth), youth), null, default);

        var editor = new ManagerEditorService(database, new PendingSaveChanges(database));
        var load = await editor.LoadAsync();
        // Problem carries the reason when the profile cannot be written.
        Assert.True(load.CanWrite, load.Problem);
        Assert.Equal((TestSave.Manager, (ushort)5000, StaffGame.Fm27), (load.Profile!.Name, load.Profile.HomeReputation, load.Game));
        var draft = new ManagerProfileDraft(load.Profile);
        // Attributes are stored in fifths, so 17 becomes byte 85 (17 × 5), beside untouched bytes
        // of 50.
        draft.SetAttribute(11, 17); // coaching: attacking
        draft.SetTrait(1, 18);
        // Queue leaves the draft on editor.Queued, which the write below takes.
        editor.Queue(draft);

        // The save writer hands the queued draft to ManagerEditorService.WriteOver, which is this call.
        var written = ManagerProfiles.WriteOver(editor.Queued!, save, scratch["work"]);

        // Exactly two bytes differ: one attribute byte and one personality byte.
        Assert.Equal(2, written!.BytesChanged);
        Assert.True(SaveSectionWriter.VerifyContainer(save).Sound);
        // Read back from the written save: attacking (offset 11, byte 34 of the attribute block, in fifths) and the second trait.
        var after = SaveContainer.ReadEntry(SaveContainer.Open(save), "game_db");
        // The section kept its length, so the profile still starts at its length minus the block's
        // length.
        var profile = after.Length - ManagerProfile().Length;
        Assert.Equal(after.Length, sections[gameDb].Payload.Length);
        // The bytes on each side still hold 50, so only the attacking byte moved.
        Assert.Equal([50, 85, 50], after[(profile + ProfileRecord + 20 + 33)..(profile + ProfileRecord + 20 + 36)]);
        // Of the first three personality bytes, only the second changed.
        Assert.Equal([10, 18, 10], after[(profile + ProfilePersonality)..(profile + ProfilePersonality + 3)]);
    }

    [Fact]
    public async Task The_regen_watch_reads_only_the_confirmed_regens_first_seen_after_its_last_mark()
    {
        var path = QueryCareer.Create(c =>
        {
            QueryCareer.Player(c, 1, "Old Pro", 30, 140, ("HolderId", 1));
            QueryCareer.Player(c, 2_002_000_005, "Marked Regen", 16, 80, ("HolderId", 2));
            QueryCareer.Player(c, 2_002_000_006, "New Regen", 15, 70, ("HolderId", 3));
            // This player carries IsNewgen and a PersonFlags value but must not appear among the
            // regens read.
            QueryCareer.Player(c, 4, "Unconfirmed", 15, 70, ("HolderId", 4), ("IsNewgen", 1), ("PersonFlags", 1048576));
            // Only holder 3 gets a first-seen date, and the result must carry that date.
            QueryCareer.Insert(c, "player_holders", ("HolderId", 3), ("UniqueId", 2_002_000_006), ("FirstSeenGameDate", "2026-03-14"));
        });
        using var database = AppCareer.Open(path);
        var watch = new RegenWatchService(new LocalCareerContext(database), new LocalPageStateStore(database), database);

        var (key, document) = (await watch.LoadAsync())!.Value;
        // After this mark is saved and reloaded, the document's Watermark reads 2.
        document.Marks.Add(new RegenMark(2, "2026-01-10", DateTime.UtcNow, 1));
        await watch.SaveAsync(key, document);
        var watermark = (await watch.LoadAsync())!.Value.Document.Watermark;
        // Holder 2 sits at the watermark and drops out, leaving only holder 3 with its first-seen
        // date.
        var regens = await watch.ReadNewAsync(watermark);

        Assert.Equal(2, watermark);
        Assert.Equal([(2_002_000_006L, 3L, "2026-03-14")], regens.Select(r => (r.UniqueId, r.HolderId, r.FirstSeenGameDate)));
    }

    [Fact]
    public async Task The_staff_planner_shows_the_clubs_backroom_by_role_ranked_against_its_division()
    {
        // Every coach has job code 2 and all four coaching attributes at one level, so coaches
        // differ only by club and level.
        static (string, object?)[] Coach(long id, string name, long club, int level) =>
        [
            ("StaffId", id), ("Name", name), ("JobCode", 2), ("ClubId", club), ("CurrentAbility", 120),
            ("CoachingAttacking", level), ("CoachingTactical", level), ("CoachingTechnical", level), ("Motivating", level),
        ];
        var path = QueryCareer.Create(c =>
        {
            DuckBuild.Execute(c, CareerSchema.CreateStaffTable);
            // The meta names club 7, Rovers, as the managed club, which the status line reports.
            DuckBuild.WriteMeta(c, new Dictionary<string, string> { ["SaveManagedClubId"] = "7", ["SaveManagedClub"] = "Rovers", ["SaveGameDate"] = "2026-03-14" });
            QueryCareer.Insert(c, "staff", Coach(5, "Hal Coach", 7, 12));
            QueryCareer.Insert(c, "staff", Coach(6, "Ivy Rival", 8, 16));
            QueryCareer.Insert(c, "staff", Coach(9, "Jo Abroad", 9, 19));
            // Clubs 7 and 8 share division 3, and club 9 is in division 4, so its level-19 coach
            // stays outside the ranking.
            QueryCareer.Insert(c, "club_state", ("ClubId", 7), ("DivisionId", 3));
            QueryCareer.Insert(c, "club_state", ("ClubId", 8), ("DivisionId", 3));
            QueryCareer.Insert(c, "club_state", ("ClubId", 9), ("DivisionId", 4));
        });
        using var database = AppCareer.Open(path);
        // The planner reads no shortlist, so the gateway is given none.
        var planner = new StaffPlannerViewModel(new LocalCareerGateway(database, new SquadScoreSheet(), null!),
            new LocalCareerContext(database), new StaffPlanStore(new LocalPageStateStore(database)), null!);

        // LoadAsync fills StatusLine, RoleView and Departments, which the assertions below read.
        await planner.LoadAsync();

        Assert.StartsWith("1 staff at Rovers", planner.StatusLine);
        var coaches = planner.RoleView("Coach")!;
        Assert.Equal(["Hal Coach"], coaches.Holders.Select(h => h.Name));
        // Division 3 holds 2 clubs; Rovers' level 12 is below club 8's level 16, giving rank 2 of
        // 2.
        Assert.Equal((2, 2), (coaches.Rank, coaches.RankedClubs));
        // Within Coaching, only one role has a holder.
        Assert.Equal(1, planner.Departments.Single(d => d.Department.Key == "Coaching").Roles.Count(r => r.Holders.Count > 0));
    }
}
