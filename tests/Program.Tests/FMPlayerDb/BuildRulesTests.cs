/*
 * Tests the career build's rules directly, with no save files: holder resolution through
 * HolderResolver and HolderMatch, schema creation and SQL translation against scratch DuckDB
 * files, and season carrying between two such files. Each test builds its own resolver or
 * connection, so no state passes between tests. Ability numbers and dates are chosen so each
 * assertion has exactly one holder, row or type it can match.
 */
using FMPlayerDb;
using FMPlayerDb.Ingest.Holders;
using Program.Tests.Contracts;

namespace FMPlayerDbTests;

/// <summary>The rules the career build rests on: holder matching, the schema, and the season carry.</summary>
public sealed class BuildRulesTests
{
    private static readonly DateOnly Born = new(2004, 5, 1);

    /// <summary>
    /// Every sighting is of uid 5; the first-name and surname ids (7 and 9) are set only when a
    /// birth date is given, so a null born yields a sighting with no identity.
    /// </summary>
    private static HolderSighting Sighting(DateOnly date, int potential, DateOnly? born = null, long? first = 7, string? name = "Ann Striker")
        => new(5, date, born, born is null ? null : first, born is null ? null : 9, potential, false, false, name);

    [Fact]
    public void IdentityDecidesWhereASightingHasItAndTheLiveRecordWhereItHasNot()
    {
        var march = new DateOnly(2026, 3, 1);
        var resolver = new HolderResolver([]);
        var ann = resolver.Resolve(Sighting(march, 150, Born)).HolderId;

        // The same person with a changed potential: the identity still matches.
        var again = resolver.Resolve(Sighting(march.AddMonths(6), 160, Born));
        // Six months on, potential 150 became 160, yet the birth date and name ids still match
        // Ann.
        Assert.Equal((ann, false, HolderRule.Identity), (again.HolderId, again.IsNew, again.Rule));

        // The uid reused by someone born elsewhere: a new holder, though the live record agrees.
        var other = resolver.Resolve(Sighting(march.AddMonths(12), 160, new DateOnly(2010, 1, 1)));
        Assert.True(other.IsNew);

        // Without identity only the live record decides; of the two holders that fit, the one
        // seen nearest the sighting's date wins.
        var later = resolver.Resolve(Sighting(march.AddMonths(13), 160));
        // Months 6 and 12 both hold potential 160; month 12's holder is one month from month 13,
        // Ann five, so it wins.
        Assert.Equal((other.HolderId, HolderRule.LiveRecord, false), (later.HolderId, later.Rule, later.Conflict));
        var earlier = resolver.Resolve(Sighting(march.AddMonths(7), 160));
        // Month 7 is one month from Ann's month 6 and five from the other holder's month 12.
        Assert.Equal((ann, false), (earlier.HolderId, earlier.Conflict));

        // A match that skips over the other holder's sightings is counted as a conflict, and a
        // live record no holder fits starts a new one.
        resolver.Resolve(Sighting(march.AddMonths(14), 170, new DateOnly(2010, 1, 1)));
        var skipping = resolver.Resolve(Sighting(march.AddMonths(15), 160));
        // The other holder was just seen at 170 in month 14; Ann's last sighting is month 7, so
        // matching her skips the other's sightings in months 12 to 14.
        Assert.Equal((ann, true), (skipping.HolderId, skipping.Conflict));
        // Neither holder has been seen with potential 999, so no live record fits.
        Assert.True(resolver.Resolve(Sighting(march.AddMonths(20), 999)).IsNew);
    }

    [Fact]
    public void TheShippedPersonIsReplacedOnlyByASightingWhoseIdentitySaysSo()
    {
        // The shipped person is born 300 days after Born, so an identity with Born contradicts it.
        var shipped = new ShippedPerson("Ann Striker", Born.AddDays(300));
        var resolver = new HolderResolver([], uid => uid == 5 ? shipped : null);

        Assert.False(resolver.Resolve(Sighting(new DateOnly(2026, 3, 1), 150, Born)).ShippedPersonReplaced);
        // With no identity, a different shipped name ("Bo") still matches.
        Assert.True(HolderMatch.IsShippedPerson(Sighting(new DateOnly(2026, 3, 1), 150), shipped with { Name = "Bo" }));
        Assert.False(HolderMatch.IsShippedPerson(Sighting(new DateOnly(2026, 3, 1), 150, Born, name: "Bo Back"), shipped));
        Assert.False(HolderMatch.IsShippedPerson(Sighting(new DateOnly(2026, 3, 1), 150, Born.AddYears(-3)), shipped));
    }

    [Fact]
    public void TheSchemaIsCreatedOnceAndKeepsItsKeysAndCaseFreeText()
    {
        // Create runs twice; between the calls the player row shows the second call keeps data and
        // the primary key (inserting id 1 again throws), and the upper-case lookup proves
        // case-free text.
        var path = Path.Combine(TestFolders.Scratch(), "schema.duckdb");
        using var connection = DuckBuild.Open(path);
        DuckSchema.Create(connection);
        QueryCareer.Player(connection, 1, "Ann", 20, 100);
        DuckSchema.Create(connection);

        Assert.Empty(DuckSchema.MissingColumns(connection));
        Assert.Equal(1, DuckBuild.Count(connection, "SELECT COUNT(*) FROM players WHERE Name = 'ANN';"));
        Assert.ThrowsAny<Exception>(() => QueryCareer.Player(connection, 1, "Bo", 20, 100));
        Assert.Equal(PlayerDbSchema.SchemaVersion, DuckBuild.ReadMeta(connection)["SchemaVersion"]);
    }

    [Fact]
    public void SQLiteStyleDefinitionsTranslateForDuckDB()
    {
        // The default 'a;b' and the commented semicolon test that statements split only on real
        // terminators; indexes: false must drop the CREATE INDEX.
        var ddl = DuckDdl.CreateTable("""
            -- a comment; with a semicolon
            CREATE TABLE IF NOT EXISTS t (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT COLLATE NOCASE DEFAULT 'a;b',
                Score REAL,
                ClubId INTEGER REFERENCES clubs(Id) ON DELETE CASCADE,
                FOREIGN KEY (ClubId) REFERENCES clubs(Id)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS ix_t ON t(Name);
            PRAGMA foreign_keys = ON;
            """, catalog: null, indexes: false);

        using var connection = DuckBuild.Open(Path.Combine(TestFolders.Scratch(), "ddl.duckdb"));
        DuckBuild.Execute(connection, ddl);
        // No clubs table exists, yet this insert with ClubId 99 succeeds.
        DuckBuild.Execute(connection, "INSERT INTO t (Id, ClubId) VALUES (1, 99);");
        // The NOCASE column compares 'A;B' equal to the stored default 'a;b'.
        Assert.Equal("a;b", DuckBuild.Scalar(connection, "SELECT Name FROM t WHERE Name = 'A;B';"));
        Assert.Equal(new Dictionary<string, string> { ["Id"] = "BIGINT", ["Name"] = "VARCHAR", ["Score"] = "DOUBLE", ["ClubId"] = "BIGINT" },
            DuckBuild.ColumnTypes(connection, "t"));
        Assert.DoesNotContain("INDEX", ddl);
    }

    [Fact]
    public void ACarriedSeasonNeverReplacesTheBuildsOwnRowAndTheSavesSeasonStaysTheBuilds()
    {
        var folder = TestFolders.Scratch();
        string Career(string name, params (string Season, int Ability)[] rows)
        {
            var path = Path.Combine(folder, name);
            using var connection = DuckBuild.Open(path);
            DuckSchema.Create(connection);
            foreach (var (season, ability) in rows)
                DuckBuild.Execute(connection,
                    "INSERT INTO player_season_attributes (PlayerUniqueId, HolderId, Season, GameDate, CurrentAbility) VALUES (1, 1, $s, '2026-01-01', $a);",
                    ("s", season), ("a", ability));
            return path;
        }
        var prior = Career("prior.duckdb", ("2024/25", 100), ("2025/26", 110), ("2026/27", 120));
        var build = Career("build.duckdb", ("2025/26", 115));
        DuckCareer.Release(prior);

        // Prior has 2024/25, 2025/26 and 2026/27; only 2024/25 carries, since the build already
        // owns 2025/26 (115 stays, not 110) and 2026/27 is the save's own season.
        var carried = SeasonHistory.CarryIntoBuild(prior, build, "2026/27");

        Assert.Equal(1, carried.AttributeRows);
        using var connection = DuckBuild.Open(build);
        Assert.Equal("2024/25:100,2025/26:115", DuckBuild.Scalar(connection,
            "SELECT string_agg(Season || ':' || CurrentAbility, ',' ORDER BY Season) FROM player_season_attributes;"));
    }
}
