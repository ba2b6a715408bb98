/*
 * Checks that a career database the app holds open through AppCareer keeps reading correctly after
 * something else writes into the same file. One test files a page document through
 * SavePageDocuments against the open database's path. The other rebuilds a table through a
 * separate write connection, and the app sees that table only after Open is called on the same
 * path again.
 */
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMPlayerDbTests;

namespace Program.Tests.App;

/// <summary>Writes into the career the app has open, and the app's reads of it afterwards.</summary>
public class CareerWritesTests
{
    [Fact]
    public void The_open_career_is_read_on_after_a_page_document_is_written_into_it()
    {
        using var database = AppCareer.Open(AppCareer.NewId());
        var save = Path.ChangeExtension(database.DatabasePath, ".fm");
        // The save sits beside the database with the .fm extension and is written first, so
        // SaveStamp has a real file to take its stamp from.
        File.WriteAllText(save, "save");

        SavePageDocuments.Write(database.DatabasePath, SavePagePreparation.HolidayKind, save, SavePageDocuments.SaveStamp(save), new[] { "filed" });

        // The meta still reads after the write, so the open handle survived another writer on its
        // file.
        Assert.StartsWith("Career ", database.ReadMeta()["SaveName"]);
        Assert.Equal(["filed"], SavePageDocuments.ReadFiled<string[]>(database.DatabasePath, SavePagePreparation.HolidayKind)!.Document);
    }

    [Fact]
    public void A_career_reopened_after_a_write_is_read_with_the_tables_the_write_gave_it()
    {
        // The career starts without save_tactics, so the first read finds no tactics. The table is
        // added later through its own write connection.
        var path = QueryCareer.Create(c => DuckBuild.Execute(c, "DROP TABLE save_tactics;"));
        using var database = AppCareer.Open(path);
        Assert.Empty(database.Read(q => q.SavedTactics())!);

        using (var write = DuckCareer.OpenForWrite(path))
            DuckBuild.Execute(write, """
                CREATE TABLE save_tactics (TacticIndex INTEGER PRIMARY KEY, Name TEXT NOT NULL,
                    TeamInstructionsLow BIGINT NOT NULL, TeamInstructionsHigh BIGINT NOT NULL);
                INSERT INTO save_tactics VALUES (0, 'Press', 0, 0);
                """);

        // Reopening the same path is what brings in the new table. StatusLine supplies the failure
        // reason if the reopen fails.
        Assert.True(database.Open(path), database.StatusLine);
        Assert.Equal(["Press"], database.Read(q => q.SavedTactics())!.Select(t => t.Name));
    }
}
