/*
 * Checks the legend feature against a written test save and a query career database. Preview reads
 * a legend catalogue and plans a host player for each legend, mapping catalogue keys to
 * attributes, positions and personality and reporting unknown keys as problems. Apply writes the
 * selected placements into the save, keeps a backup and writes portraits. The tests also check
 * that catalogue reading drops attributes that are not numbers, and that Apply throws and leaves
 * the save unchanged when no selected legend has a host.
 */
using FMDatabase;
using FMDatabase.Save;
using FMDatabaseTests;
using FMPlayerDbTests;
using IxreVia.Application.Legends;
using Program.Tests.Contracts;

namespace Program.Tests.Application;

public class LegendFeatureTests
{
    /// <summary>
    /// Al's host is the young striker of club A; Bo's the young squad member of club B; Cy names no
    /// club. Every other player of the save is too old or too able to host anyone.
    /// </summary>
    private const string Catalogue =
        """
        {
          "players": [
            {
              "name": "Al Legend",
              "homeClub": { "clubId": 9001, "name": "Club A" },
              "authored": {
                "currentAbility": 170, "potentialAbility": 180,
                "attributes": {
                  "technical": { "finishing": 18, "first_touch": 17, "flying": 3 },
                  "goalkeeping": { "rushing_out": 4 }
                },
                "positions": { "striker": 20, "attacking_midfielder_centre": 14, "sweeper": 5 },
                "identity": { "height_cm": 185 }
              },
              "identity": { "personality": { "Adaptability": 10, "Ambition": 15, "Loyalty": 12, "Pressure": 14,
                "Professionalism": 18, "Sportsmanship": 11, "Temperament": 13, "Controversy": 5 } },
              "portrait": { "file": "al.png" }
            },
            {
              "name": "Bo Legend",
              "homeClub": { "clubId": 9002, "name": "Club B" },
              "abilityOverride": { "currentAbility": 150, "attributes": { "Passing": 17, "Nonsense": 3 } }
            },
            { "name": "Cy Nowhere", "homeClub": { "name": "Lost FC" } }
          ]
        }
        """;

    /// <summary>
    /// Each club has an older or more able player and one young, low-ability one; only the young
    /// ones, 100_001 and 100_003, can host.
    /// </summary>
    private static string Career() => QueryCareer.Create(c =>
    {
        QueryCareer.Player(c, 100_000, "Old Pro", 25, 120, ("ClubId", 9001), ("ClubName", "Club A"));
        QueryCareer.Player(c, 100_001, "Young Host", 17, 60, ("ClubId", 9001), ("ClubName", "Club A"),
            ("PotentialAbility", 100), ("HomeReputation", 50), ("BestPositionKey", "ST"));
        QueryCareer.Player(c, 100_002, "Star Kid", 19, 130, ("ClubId", 9002), ("ClubName", "Club B"));
        QueryCareer.Player(c, 100_003, "Squad Kid", 16, 50, ("ClubId", 9002), ("ClubName", "Club B"),
            ("PotentialAbility", 90), ("SquadStatusName", "First team"), ("BestPositionKey", "CM"));
    });

    /// <summary>
    /// The save as the app opens it, with no shipped database at hand: no name tables, no club table
    /// and no club map (so no squads are read).
    /// </summary>
    private static YouthIntakeSave Open(string savePath)
    {
        var gameDb = Path.Combine(TestFolders.Scratch(), "game_db.bin");
        // The save's game_db entry is copied into a scratch file so that it can be mapped.
        File.WriteAllBytes(gameDb, SaveContainer.ReadEntry(SaveContainer.Open(savePath), "game_db"));
        return YouthIntakeSave.Open(savePath, new MappedFile(gameDb), SaveHeaderReader.Read(savePath), NameTables.Empty,
            null!, NationTable.Load(), NationIndex.Load(), new Dictionary<uint, uint>());
    }

    private static LegendOptions Options(string folder, string? graphics = null)
    {
        var catalogue = Path.Combine(folder, "legends.json");
        File.WriteAllText(catalogue, Catalogue);
        var portraits = Directory.CreateDirectory(Path.Combine(folder, "portraits")).FullName;
        File.WriteAllBytes(Path.Combine(portraits, "al.png"), [0x89, 0x50, 0x4E, 0x47]);
        // The second catalogue path does not exist, and the preview is still expected to read the
        // first.
        return new LegendOptions([catalogue, Path.Combine(folder, "missing.json")], portraits, graphics);
    }

    [Fact]
    public void APreviewPlansAHostForEachLegendAndApplyWritesTheChosenOnesIntoTheSave()
    {
        var folder = TestFolders.Scratch();
        var savePath = TestSave.Write(Path.Combine(folder, "career.fm"));
        var graphics = Directory.CreateDirectory(Path.Combine(folder, "graphics")).FullName;
        var options = Options(folder, graphics);
        var database = Career();

        LegendPreview preview;
        using (var save = Open(savePath))
        {
            preview = LegendFeature.Preview(save, database, options);
        }

        Assert.Equal(["Al Legend", "Bo Legend", "Cy Nowhere"], preview.Plans.Select(p => p.Legend.Name));
        // Two legends are placeable, the one whose club has no id is blocked, and the save can be
        // written.
        Assert.Equal((2, 1, true), (preview.Placeable, preview.Blocked, preview.CanWrite));
        var al = preview.Plans[0];
        Assert.Equal(100_001u, al.Placement!.HostUid);
        // Snake-case keys under each group become attribute names, so first_touch becomes
        // FirstTouch and rushing_out becomes RushingOutTendency, while 'flying' is dropped.
        Assert.Equal(new Dictionary<string, int> { ["Finishing"] = 18, ["FirstTouch"] = 17, ["RushingOutTendency"] = 4 },
            al.Placement.Attributes);
        // Ability comes from the authored block and height from its identity section.
        Assert.Equal((170, 180, 185), (al.Placement.CurrentAbility, al.Placement.PotentialAbility, al.Placement.HeightCm));
        // Index 12 is the striker slot, and 'sweeper' is reported as a problem rather than
        // written.
        Assert.Equal(20, al.Placement.Positions![12]);
        // The personality keeps the order Adaptability, Ambition, Loyalty, Pressure,
        // Professionalism, Sportsmanship, Temperament, Controversy.
        Assert.Equal([10, 15, 12, 14, 18, 11, 13, 5], al.Placement.Personality!);
        // With empty name tables, no name ids are planned.
        Assert.Null(al.Placement.NameIds);
        Assert.Contains(al.Problems, p => p.Contains("'flying'"));
        Assert.Contains(al.Problems, p => p.Contains("'sweeper'"));
        var bo = preview.Plans[1];
        Assert.Equal((100_003u, 150), (bo.Placement!.HostUid, bo.Placement.CurrentAbility));
        // The override's ability and known attribute are used, and the unknown "Nonsense" key is
        // dropped.
        Assert.Equal(new Dictionary<string, int> { ["Passing"] = 17 }, bo.Placement.Attributes);
        Assert.Contains(bo.Notes, n => n.Contains("squad member"));
        Assert.Null(preview.Plans[2].Placement);
        Assert.Contains(preview.Plans[2].Problems, p => p.Contains("not resolved"));

        LegendRunResult run;
        using (var save = Open(savePath))
        {
            // Only the first legend is selected, so only its host is written.
            run = LegendFeature.Apply(save, preview, options, new HashSet<string> { "Al Legend" });
        }

        Assert.Equal((1, 0), (run.Write.Placed, run.Write.Skipped));
        Assert.Equal("Al Legend", Assert.Single(run.Applied).Legend.Name);
        Assert.Equal(1, run.Portraits!.Written);
        // One portrait is written, the first legend's file, and the backup exists after the write.
        Assert.True(File.Exists(run.Write.BackupPath));

        using var written = Open(savePath);
        var host = written.PlayerByUid(100_001)!.Record;
        Assert.Equal((170, 180), (host.CurrentAbility, host.PotentialAbility));
        Assert.Equal((90, 85, 20), (host.Attributes[2], host.Attributes[22], host.Attributes[32]));
        // The other host was not selected, so its ability still matches the original save.
        Assert.Equal(TestSave.Players[3].Ca, written.PlayerByUid(100_003)!.Record.CurrentAbility);
    }

    [Fact]
    public void AnAttributeThatIsNotANumberIsDroppedAndTheCatalogueStillReads()
    {
        var catalogue = Path.Combine(TestFolders.Scratch(), "legends.json");
        File.WriteAllText(catalogue, """
            { "players": [ { "name": "Di Legend", "authored": { "attributes": { "technical": { "finishing": "high", "passing": 15 } } } } ] }
            """);

        var legend = Assert.Single(LegendCatalogue.Read(catalogue));

        // The key "passing" is read as the attribute name Passing.
        Assert.Equal(15, Assert.Single(legend.Attributes, a => a.Key == "Passing").Value);
        Assert.DoesNotContain("Finishing", legend.Attributes.Keys);
    }

    [Fact]
    public void NothingIsWrittenWhenNoSelectedLegendHasAHost()
    {
        var folder = TestFolders.Scratch();
        var savePath = TestSave.Write(Path.Combine(folder, "career.fm"));
        var options = Options(folder);
        var before = File.ReadAllBytes(savePath);

        using var save = Open(savePath);
        var preview = LegendFeature.Preview(save, Career(), options);

        // Selecting only the legend with no host throws, and so does an empty selection.
        Assert.Throws<InvalidOperationException>(() => LegendFeature.Apply(save, preview, options, new HashSet<string> { "Cy Nowhere" }));
        Assert.Throws<InvalidOperationException>(() => LegendFeature.Apply(save, preview, options, new HashSet<string>()));
        // Neither call changed a byte of the save.
        Assert.Equal(before, File.ReadAllBytes(savePath));
    }
}
