/*
 * Checks how staff projection rows from an earlier career file are reused in a later one. Each
 * test builds a prior DuckDB career with a staff table and a game data version, writes one row per
 * horizon for two staff, then opens a later career in which one of them differs. The first test
 * checks that only the unchanged person's rows are copied, and that a different game data version
 * counts everyone as changed. The second checks that CarryForward returns the number of rows
 * copied, skips an id whose person differs, and records carry-forward meta.
 */
using System.Data.Common;
using FMDbApp.Services;
using FMPlayerDb;
using IxreVia.Contracts.Staff;
using Program.Tests.Contracts;

namespace Program.Tests.App;

public class StaffProjectionStoreTests
{
    /// <summary>A career file with a staff table of (id, date of birth, current ability) and the game data version.</summary>
    private static string Career(params (long Id, string Born, int Ca)[] staff)
    {
        var path = Path.Combine(TestFolders.Scratch(), "career.duckdb");
        using var connection = DuckBuild.Open(path);
        // Age and the single coaching column are the same for every row, so careers differ only in
        // date of birth and current ability.
        DuckBuild.Execute(connection, "CREATE TABLE staff (StaffId BIGINT, DateOfBirth VARCHAR, Age INTEGER, CurrentAbility INTEGER, CoachingAttacking DOUBLE);");
        foreach (var (id, born, ca) in staff)
            DuckBuild.Execute(connection, "INSERT INTO staff VALUES ($id, $born, 40, $ca, 12);", ("id", id), ("born", born), ("ca", ca));
        // This version is what Unchanged compares with the version passed to it: "v1" matches and
        // "v2" does not.
        DuckBuild.WriteMeta(connection, new Dictionary<string, string> { ["GameDatabaseVersion"] = "v1" });
        return path;
    }

    /// <summary>
    /// Gives one point per horizon, with the derived values 100 + h and 13 + h, so each id
    /// contributes Horizons.Count rows.
    /// </summary>
    private static IEnumerable<StaffProjectionStore.Point> Path3(long id, string born) =>
        StaffProjectionModel.Horizons.Select(h => new StaffProjectionStore.Point(id, born, h, 100 + h, [13.0 + h]));

    private static List<long> ProjectedIds(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        // DISTINCT is needed because each staff member has one row per horizon.
        command.CommandText = "SELECT DISTINCT StaffId FROM staff_projection ORDER BY StaffId;";
        using var reader = command.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    [Fact]
    public void A_later_career_keeps_the_rows_of_staff_whose_inputs_are_unchanged_under_the_same_game_data()
    {
        var prior = Career((5, "1980-01-01", 120), (6, "1985-05-05", 80));
        using (var connection = DuckBuild.Open(prior))
            StaffProjectionStore.Write(connection, [.. Path3(5, "1980-01-01"), .. Path3(6, "1985-05-05")], "2030-07-01", "model-a");

        // Staff 6 has improved since; staff 5 is as he was.
        var next = Career((5, "1980-01-01", 120), (6, "1985-05-05", 95));
        using var career = DuckBuild.Open(next);
        var people = StaffProjectionStore.ReadInputs(career);
        // ReadPrior returns a nullable result, which the test dereferences after the model check.
        var before = StaffProjectionStore.ReadPrior(career, prior);

        Assert.Equal("model-a", before!.Model);
        // Staff 5 matches on id, birth date and ability under the same version, while staff 6's
        // ability rose from 80 to 95.
        var unchanged = StaffProjectionStore.Unchanged(people, before, "v1");
        Assert.Equal([5L], unchanged);
        // Other game data makes everyone changed.
        Assert.Empty(StaffProjectionStore.Unchanged(people, before, "v2"));

        StaffProjectionStore.KeepUnchanged(career, prior, unchanged);
        Assert.Equal([5L], ProjectedIds(career));
        // Only one horizon set is copied, which is staff 5's.
        Assert.Equal(StaffProjectionModel.Horizons.Count, DuckBuild.Count(career, "SELECT count(*) FROM staff_projection"));
    }

    [Fact]
    public void Carrying_a_projection_forward_skips_a_reused_staff_id_and_marks_the_career()
    {
        var prior = Career((5, "1980-01-01", 120), (6, "1985-05-05", 80));
        using (var connection = DuckBuild.Open(prior))
            StaffProjectionStore.Write(connection, [.. Path3(5, "1980-01-01"), .. Path3(6, "1985-05-05")], "2030-07-01", "model-a");

        // Id 6 now belongs to someone born on another day.
        var next = Career((5, "1980-01-01", 120), (6, "1999-09-09", 60));
        using var career = DuckBuild.Open(next);
        // Id 6 now has a different birth date (and ability), so the returned count is one horizon
        // set, staff 5's.
        var carried = StaffProjectionStore.CarryForward(career, prior);

        Assert.Equal(StaffProjectionModel.Horizons.Count, carried);
        Assert.Equal([5L], ProjectedIds(career));
        var meta = DuckBuild.ReadMeta(career);
        Assert.Equal("true", meta["StaffProjectionCarriedForward"]);
        // The meta values are strings, and the as-of date is the one given when the prior rows
        // were written.
        Assert.Equal("2030-07-01", meta["StaffProjectionAsOfGameDate"]);
    }
}
