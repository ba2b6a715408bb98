using DuckDB.NET.Data;
using IxreVia.Contracts.Desktop;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;
using FMPlayerDb;
using System.Data.Common;

namespace FMDbApp.Services.Pass;

/// <summary>
/// Charts the savegame's staff through time and writes the projections into the career database.
///
/// Staff whose inputs did not change since the prior career keep their earlier rows; only the
/// changed ones are projected. When the model that answers differs from the one that charted the
/// prior rows, the unchanged staff are projected again as well.
/// </summary>
public sealed class StaffProjectionFill(RemoteStaffProjector projector, EntitlementService entitlements)
{
    readonly RemoteStaffProjector _projector = projector;
    readonly EntitlementService _entitlements = entitlements;

    /// <summary>How far staff are charted.</summary>
    public static int Seasons => StaffProjectionModel.Horizons.Max();

    public bool CanProject => _entitlements.Has("projection");

    /// <summary>Begins the fill and waits for it to finish.</summary>
    public async Task<string> FillAsync(
        string careerPath, string? priorPath, IProgress<(int Charted, int Needed)>? progress, CancellationToken cancellationToken) =>
        await Begin(careerPath, priorPath, progress, cancellationToken)();

    /// <summary>
    /// Reads the staff and decides what needs projecting, starts the projection, and returns
    /// the step that waits for it and writes the result.
    /// </summary>
    public Func<Task<string>> Begin(
        string careerPath,
        string? priorPath,
        IProgress<(int Charted, int Needed)>? progress,
        CancellationToken cancellationToken)
    {
        HashSet<long> unchanged;
        List<StaffRow> people;
        StaffGame game;
        string? gameDate;
        StaffProjectionStore.Prior? prior;

        using (DuckDBConnection connection = DuckCareer.OpenForWrite(careerPath))
        {
            // A database from before staff, or a minimal one — nothing to chart.
            if (!DuckBuild.TableExists(connection, "staff"))
            {
                return () => Task.FromResult("");
            }

            if (!CanProject)
            {
                // Without the entitlement, the prior projection is carried over instead of
                // charting.
                return () => Task.FromResult(KeepIn(careerPath, priorPath, "no pass"));
            }

            people = StaffProjectionStore.ReadInputs(connection);
            Dictionary<string, string?> meta = DuckBuild.ReadMeta(connection);

            game = StaffRoles.GameOf(meta.GetValueOrDefault("GameDatabaseVersion"));
            gameDate = meta.GetValueOrDefault("SaveGameDate");

            prior = StaffProjectionStore.ReadPrior(connection, priorPath);

            unchanged = StaffProjectionStore.Unchanged(people, prior, meta.GetValueOrDefault("GameDatabaseVersion"));
        }

        // A staff table with no rows yields an empty result, and no prior rows are carried
        // forward.
        if (people.Count == 0)
        {
            return () => Task.FromResult("");
        }

        // Project at least one staff member, so the call reports which model answers.
        var changed = people.Where(p => !unchanged.Contains(p.StaffId)).ToList();
        if (changed.Count == 0)
        {
            // Example: with 40 staff all unchanged, 1 is projected and 39 are kept, and the
            // answering model is still compared with the prior one.
            changed.Add(people[0]);
            unchanged.Remove(people[0].StaffId);
        }

        // Start the call now; the returned step awaits it.
        Task<(Dictionary<long, IReadOnlyList<StaffProjectionWirePoint>> Paths, string? Model)> calls =
            Task.Run(() => CallAsync(game, people, changed, unchanged, prior, progress, cancellationToken), cancellationToken);

        // Observe a fault, so it is not reported as unobserved.
        _ = calls.ContinueWith(
            t => t.Exception,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

        return async () =>
        {
            Dictionary<long, IReadOnlyList<StaffProjectionWirePoint>> paths;
            string? model;
            try
            {
                (paths, model) = await calls;
            }
            catch (StaffProjectionUnavailableException exception)
            {
                // Only this exception falls back to the prior rows. Any other fault propagates.
                return KeepIn(careerPath, priorPath, exception.Message);
            }

            using DuckDBConnection write = DuckCareer.OpenForWrite(careerPath);
            StaffProjectionStore.Write(
                write,
                Points(people.Where(p => !unchanged.Contains(p.StaffId)), paths),
                gameDate,
                model);

            if (unchanged.Count > 0)
            {
                StaffProjectionStore.KeepUnchanged(write, priorPath, unchanged);
            }

            return unchanged.Count > 0
                ? $"projected {paths.Count:N0} staff, kept {unchanged.Count:N0} unchanged"
                : $"projected {paths.Count:N0} staff";
        };
    }

    async Task<(Dictionary<long, IReadOnlyList<StaffProjectionWirePoint>> Paths, string? Model)> CallAsync(
        StaffGame game,
        List<StaffRow> people,
        List<StaffRow> changed,
        HashSet<long> unchanged,
        StaffProjectionStore.Prior? prior,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken cancellationToken)
    {
        var paths = new Dictionary<long, IReadOnlyList<StaffProjectionWirePoint>>();
        int total = people.Count;
        // Progress counts against all staff. Example: 100 staff with 30 unchanged report (30 +
        // done, 100) for the changed ones, and a re-projection reports (done, 100).
        Func<int, Progress<int>?> progressOf = offset => progress is null
            ? null
            : new Progress<int>(done => progress.Report((offset + done, total)));

        (IReadOnlyDictionary<long, IReadOnlyList<StaffProjectionWirePoint>> Paths, string? Model) carried =
            await _projector.ProjectPathsAsync(game, changed, Seasons, progressOf(unchanged.Count), cancellationToken, StaffProjectionModel.Horizons);
        foreach ((long staffId, IReadOnlyList<StaffProjectionWirePoint> path) in carried.Paths)
        {
            paths[staffId] = path;
        }

        // A null model counts as a change, so the unchanged staff are projected again under the
        // model that answers now.
        if (unchanged.Count > 0 && (carried.Model is null || carried.Model != prior!.Model))
        {
            List<StaffRow> reprojected = people.Where(p => unchanged.Contains(p.StaffId)).ToList();
            // Emptying the set makes Begin write these people as projected and skip KeepUnchanged.
            unchanged.Clear();
            (IReadOnlyDictionary<long, IReadOnlyList<StaffProjectionWirePoint>> Paths, string? Model) again =
                await _projector.ProjectPathsAsync(game, reprojected, Seasons, progressOf(0), cancellationToken, StaffProjectionModel.Horizons);
            foreach ((long staffId, IReadOnlyList<StaffProjectionWirePoint> path) in again.Paths)
            {
                paths[staffId] = path;
            }

            // When the two calls were answered by different models, no single model is recorded.
            carried = (paths, carried.Model == again.Model ? carried.Model : null);
        }

        return (paths, carried.Model);
    }

    /// <remarks>
    /// Only the model's horizons are written, and an attribute the staff member has no value for stays empty.
    /// </remarks>
    internal static IEnumerable<StaffProjectionStore.Point> Points(
        IEnumerable<StaffRow> people, IReadOnlyDictionary<long, IReadOnlyList<StaffProjectionWirePoint>> paths)
    {
        HashSet<int> horizons = [.. StaffProjectionModel.Horizons];
        foreach (StaffRow person in people)
        {
            // Staff the projector returned no path for are skipped and get no rows.
            if (!paths.TryGetValue(person.StaffId, out IReadOnlyList<StaffProjectionWirePoint>? path))
            {
                continue;
            }

            bool[] measured = StaffProjectionModel.Attributes.Select(a => StaffColumns.Value(person, a) is not null).ToArray();
            // Seasons outside the model's horizons are dropped.
            foreach (StaffProjectionWirePoint p in path.Where(p => horizons.Contains(p.Season)))
            {
                double?[] attributes = new double?[measured.Length];
                // Stops at the shorter of the two lengths. Extra returned values are ignored, and
                // missing ones stay null.
                for (int i = 0; i < measured.Length && i < p.Attributes.Length; i++)
                {
                    attributes[i] = measured[i] ? p.Attributes[i] : null;
                }

                yield return new StaffProjectionStore.Point(
                    person.StaffId,
                    person.DateOfBirth,
                    p.Season,
                    p.CurrentAbility,
                    attributes);
            }
        }
    }

    static string KeepIn(string careerPath, string? priorPath, string why)
    {
        using DuckDBConnection connection = DuckCareer.OpenForWrite(careerPath);
        return Keep(connection, priorPath, why);
    }

    static string Keep(DuckDBConnection connection, string? priorPath, string why)
    {
        long kept = priorPath is null ? 0 : StaffProjectionStore.CarryForward(connection, priorPath);
        // Empty when nothing was carried, including when there is no prior path.
        return kept > 0 ? $"kept the last staff projection ({why})" : "";
    }
}
