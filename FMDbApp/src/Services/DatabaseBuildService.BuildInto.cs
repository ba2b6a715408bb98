using IxreVia.Contracts.Import;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using FMScoring;

namespace FMDbApp.Services;

public sealed partial class DatabaseBuildService
{
    /// <summary>
    /// Builds the career from the save into <paramref name="slot"/>: the decoded core pass (in the build helper when
    /// there is one, which also runs the derived passes), then the derived passes in-process, the staff projection
    /// alongside them, and the managed club's pages; the finished file replaces the held one and is opened.
    /// </summary>
    private async Task<BuildOutcome> BuildIntoAsync(FmDatabaseVersion source, SaveGameFile save, DatabaseSlot slot,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
    {
        // A first import splits the bar as a full rebuild; a rebuild over a held file is incremental.
        StageShares shares = slot.InSaveOnly ? StageShares.InSaveOnly
            : slot.Exists ? StageShares.Incremental : StageShares.Everyone;
        var staff = new StaffOverlap(_staffProjection, progress, shares.AfterProject, cancellationToken);
        IProgress<BuildProgress>? bar = staff.Bar;
        var projector = _projection?.Invoke();

        string? derived = null, staffSummary = null, pages = null;

        // With the helper, the core and the derived passes run out of process; its derived stages
        // land on the same bar as the in-process ones would.
        DecodedCoreRunner? core = _helper is not { } helper ? null : async (job, relay, build, afterCore, token) =>
        {
            var relayDerived = DerivedRelay(shares, bar);
            var (result, summary, _) = await helper.Client.RunAsync(job, derive: true, pages: false, relay,
                relayDerived is null ? null : (stage, detail, fraction, finished, waiting) =>
                {
                    if (Enum.TryParse(stage, out DerivedStage known))
                        relayDerived.Report(new DerivedProgress(known, detail, fraction, finished, waiting));
                },
                projector is null ? null : helper.PageProjector(projector), token, afterCore);
            derived = summary;
            return result;
        };

        BuildFinishStep finish = async (working, from, span, clock, token) =>
        {
            // The staff walk reads the core's file; it projects while the derived passes run.
            staff.Begin(working);
            if (derived is null)
                derived = (await RunDerivedPassesAsync(working, shares.RebasedTo(from, span), clock, token)).Summary;
            staffSummary = await staff.StoreAsync(working);
        };

        BuildOutcome built = await new DecodedCareerBuilder().BuildIntoAsync(source, save, slot, bar, cancellationToken,
            finish, shares.FinishShare,
            afterFinish: async (working, token) => pages = await PreparePagesAsync(working, source, save, progress, token),
            beforeReplace: held =>
            {
                // The held file is about to be replaced: let go of it first.
                if (string.Equals(_database.DatabasePath, held, StringComparison.OrdinalIgnoreCase))
                    _database.Close();
            },
            core: core);

        _database.Open(built.DatabasePath);
        string extra = string.Join(", ", new[] { derived, staffSummary, pages }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return extra.Length == 0 ? built : built with { Summary = built.Summary + " " + extra };
    }
}
