/*
 * Queries the staff search over a staff table made by hand from CareerReadSchema.StaffColumns,
 * then checks page documents filed into a career file. The expected role ratings are worked out
 * through StaffRoleWeights.RoleCa from the same attributes the table holds, so the test follows
 * whatever the role weights are. The second test writes a document twice and shows that reads
 * match only the save path and stamp it was filed with.
 */
using FMPlayerDb;
using IxreVia.Contracts;
using IxreVia.Contracts.Staff;

namespace FMPlayerDbTests;

/// <summary>The staff search over a career file's staff table, and the page documents filed in it.</summary>
public sealed class QueryStaffTests
{
    [Fact]
    public void TheStaffSearchRatesEachRoleAsTheRoleWeightsDo()
    {
        // Fitness coaching at 20 is his highest attribute. The best-role check expects the role
        // that weights it most to come out on top.
        var coach = new Dictionary<string, double> { ["CoachingAttacking"] = 15, ["CoachingTactical"] = 12, ["Motivating"] = 14, ["JudgingPlayerAbility"] = 11, ["CoachingFitness"] = 20 };
        var path = QueryCareer.Create(c =>
        {
            // The staff table as a build stores it: each StaffRow column the search reads that is not computed.
            var stored = CareerReadSchema.StaffColumns.Where(s => !StaffRow.DerivedColumns.Contains(s.Property)).Select(s =>
                $"\"{s.Property}\" {((Nullable.GetUnderlyingType(s.Type) ?? s.Type) == typeof(string) ? "VARCHAR" : (Nullable.GetUnderlyingType(s.Type) ?? s.Type) == typeof(double) ? "DOUBLE" : "BIGINT")}");
            // Each column type is unwrapped from Nullable and mapped: string to VARCHAR, double to
            // DOUBLE, anything else to BIGINT. None of the columns is declared NOT NULL.
            DuckBuild.Execute(c, $"CREATE TABLE staff ({string.Join(", ", stored)});");
            QueryCareer.Insert(c, "staff", [("StaffId", 5), ("Name", "Hal Coach"), ("JobCode", 2), ("CurrentAbility", 120),
                .. coach.Select(a => (a.Key, (object?)a.Value))]);
            // Ivy has no job code and no coaching attributes. Her columns stay null, so her coach
            // rating is null (checked further down).
            QueryCareer.Insert(c, "staff", ("StaffId", 6), ("Name", "Ivy Blank"), ("CurrentAbility", 60));
        });

        using var query = new PlayerQuery(path);
        // The sort is coach rating descending. Hal, who has a rating, comes before Ivy, who has
        // none.
        var page = query.QueryStaff(new StaffFilter(), [new SortSpec("RoleCaCoach", true)], 0, 10);
        Assert.Equal([5L, 6L], page.Rows.Select(r => r.StaffId));
        var hal = page.Rows[0];
        // An attribute missing from the dictionary is passed to RoleCa as null, matching the null
        // columns in the table.
        int RoleCa(string role) => StaffRoleWeights.RoleCa(StaffGame.Fm26, role, a => coach.TryGetValue(a, out var v) ? v : null);
        // The expected best role is the label of whichever role in StaffRoles.All scores highest
        // on Hal's attributes.
        var best = StaffRoles.All.MaxBy(r => RoleCa(r.Key))!.Label;
        Assert.Equal((RoleCa("Coach"), RoleCa("Coach"), best), (hal.RoleCaCoach, hal.JobRoleCa, hal.BestRole));
        // His best role reads as its name ("Fitness Coach"), the name the search finds the role to target him as by.
        Assert.Equal("FitnessCoach", IxreVia.ViewModels.Staff.StaffSearchViewModel.TargetRoleFor(new StaffRow { BestRole = hal.BestRole }, null));
        Assert.Null(page.Rows[1].RoleCaCoach);

        // Only Hal matches the employed filter, so the total is 1.
        var employed = query.QueryStaff(new StaffFilter { Employed = true }, [], 0, 10);
        Assert.Equal((1L, 5L), (employed.TotalCount, employed.Rows.Single().StaffId));
    }

    [Fact]
    public void APageDocumentIsServedOnlyForTheSaveAndStampItWasBuiltFrom()
    {
        var path = QueryCareer.Create(_ => { });
        var save = Path.Combine(Path.GetDirectoryName(path)!, "career.fm");
        File.WriteAllText(save, "save");
        // The stamp is taken from the save file on disk, and every write and read below is keyed
        // by it.
        var stamp = SavePageDocuments.SaveStamp(save);

        SavePageDocuments.Write(path, "holiday", save, stamp, new[] { "first" });
        // The second write under the same kind replaces the first, so a read returns only
        // "second".
        SavePageDocuments.Write(path, "holiday", save, stamp, new[] { "second" });

        Assert.Equal(["second"], SavePageDocuments.Read<string[]>(path, "holiday", save, stamp));
        // A different stamp or a different save path each give null, even though a document is
        // filed.
        Assert.Null(SavePageDocuments.Read<string[]>(path, "holiday", save, stamp + "x"));
        Assert.Null(SavePageDocuments.Read<string[]>(path, "holiday", save + ".other", stamp));
        // ReadFiled needs only the kind and returns the save path and stamp the document was filed
        // with.
        Assert.Equal((save, stamp), SavePageDocuments.ReadFiled<string[]>(path, "holiday") is { } filed ? (filed.SavePath, filed.Stamp) : default);
    }
}
