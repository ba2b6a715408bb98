using FMDatabase.Save;
using FMPlayerDb.Legends;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Application.Legends;

/// <summary>The outcome of applying legends to a save: the save writer's result, plus the portrait pack.</summary>
public sealed record LegendRunResult(
    LegendWriteResult Write,
    PortraitPackResult? Portraits,  // null when no graphics folder was chosen
    IReadOnlyList<LegendPlan> Applied);

/// <summary>
/// Adding legends to a save: a preview that plans a host for every catalogued legend, then an apply step
/// that writes the selected plans and, optionally, their portraits.
/// </summary>
public static class LegendFeature
{
    public static LegendPreview Preview(YouthIntakeSave save, string databasePath, LegendOptions options)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        var inventory = LegendCatalogue.Read(options.CataloguePaths.ToArray());

        var plans = LegendPlacementPlanner.Plan(
            inventory, databasePath, save.SaveNameRows,
            options.ReputationCap, options.MaxHostAge, options.MaxHostCurrentAbility);

        return new LegendPreview(plans);
    }

    public static LegendRunResult Apply(YouthIntakeSave save, LegendPreview preview, LegendOptions options,
        IReadOnlySet<string>? only = null,
        IProgress<YouthIntakeProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(options);

        // A plan with no Placement has no host, so it is dropped. A null `only` keeps every plan
        // that has a host; otherwise the legend's name must be in the set.
        var toWrite = preview.Plans
            .Where(p => p.Placement != null)
            .Where(p => only == null || only.Contains(p.Legend.Name))
            .ToList();
        // This throws before the save writer is called, so an empty or fully filtered selection
        // never reaches the save.
        if (toWrite.Count == 0)
            throw new InvalidOperationException("Nothing to write: no legend in this preview has a host, or none was selected.");

        var write = LegendSaveWriter.Apply(save,
            [.. toWrite.Select(p => p.Placement!)],
            progress);

        PortraitPackResult? portraits = null;
        // With no graphics folder, Portraits stays null.
        if (options.GraphicsFolder is not null)
        {
            // Keyed on the host's unique id of each placement that was actually written.
            var placed = write.Placements.Where(p => p.Placed).Select(p => p.HostUid).ToHashSet();

            // A legend with no portrait file, or whose host the writer did not place, is left out
            // of the pack.
            portraits = LegendPortraitPack.Write(
                [.. toWrite
                    .Where(p => p.Legend.PortraitFile != null && placed.Contains(p.Placement!.HostUid))
                    .Select(p => new LegendPortrait(p.Legend.Name, p.Placement!.HostUid, p.Legend.PortraitFile!))],
                options.PortraitFolder, options.GraphicsFolder);
        }

        // Applied lists every selected plan, including any the writer did not place. Check
        // write.Placements to see which were written.
        return new LegendRunResult(write, portraits, toWrite);
    }
}
