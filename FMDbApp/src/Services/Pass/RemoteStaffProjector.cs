/*
 * ProjectPathsAsync filters and deduplicates the people and sends them in pages of 2000, up to
 * eight at once. It merges the returned season paths by StaffId and reports a model name only when
 * every page agrees on it. ProjectAsync builds on those paths: it turns the last point of each
 * path into a projected row for that person. Request maps each person to the wire shape.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using IxreVia.Contracts.Desktop;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace FMDbApp.Services.Pass;

// Sends the Staff screen's people to the desktop server in pages and hands
// back their projected paths, or the row each path ends on.
public sealed class RemoteStaffProjector : IStaffProjector
{
    private readonly BackroomClient _client;

    private const int Parallel = 8;

    public RemoteStaffProjector(BackroomClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyDictionary<long, StaffRow>> ProjectAsync(
        StaffGame game, IReadOnlyList<StaffRow> people, int seasons,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(people);

        // The first row per StaffId is kept here, matching the deduplication in ProjectPathsAsync.
        var byId = people.GroupBy(p => p.StaffId).ToDictionary(g => g.Key, g => g.First());
        var paths = (await ProjectPathsAsync(game, people, seasons, ct: ct)).Paths;
        var result = new Dictionary<long, StaffRow>(paths.Count);
        foreach (var (id, points) in paths)
        {
            // Ids with an empty path, and ids the server returned but that were not among the
            // people, are skipped rather than given a row.
            if (points.Count == 0 || !byId.TryGetValue(id, out var row)) continue;
            var last = points[^1];
            result[id] = StaffProjectionModel.At(row, game, last.Season, last.CurrentAbility, last.Attributes);
        }
        return result;
    }

    public async Task<(IReadOnlyDictionary<long, IReadOnlyList<StaffProjectionWirePoint>> Paths, string? Model)> ProjectPathsAsync(
        StaffGame game, IReadOnlyList<StaffRow> people, int seasons,
        IProgress<int>? progress = null, CancellationToken ct = default,
        IReadOnlyList<int>? only = null)
    {
        ArgumentNullException.ThrowIfNull(people);
        // Only people with an age and a current ability (what the request reads) are sent, and a
        // repeated StaffId keeps its first row.
        var distinct = people
            .Where(p => p.Age is not null && p.CurrentAbility is not null)
            .GroupBy(p => p.StaffId).Select(g => g.First()).ToList();
        var result = new ConcurrentDictionary<long, IReadOnlyList<StaffProjectionWirePoint>>();
        // Used as a concurrent set of the model names the pages reported.
        var models = new ConcurrentDictionary<string, bool>();
        // With nobody to send, no request is made and no model is reported.
        if (distinct.Count == 0) return (result, null);

        // For example, 4500 people become pages of 2000, 2000 and 500.
        var pages = distinct.Chunk(2000).ToArray();
        var done = 0;
        try
        {
            await System.Threading.Tasks.Parallel.ForEachAsync(pages,
                new ParallelOptions { MaxDegreeOfParallelism = Parallel, CancellationToken = ct },
                async (page, token) =>
                {
                    // Request always sets Only to null; the with expression then replaces it with
                    // the caller's filter.
                    var response = await _client.StaffProjectionAsync(
                        Request(game, seasons, page) with { Only = only }, token);
                    // Ids are unique across pages after deduplication, so pages never overwrite
                    // each other's paths.
                    foreach (var path in response.People) result[path.Id] = path.Seasons;
                    // A missing model is recorded as "", so it counts as its own value when
                    // deciding whether the pages agree.
                    models[response.Model ?? ""] = true;
                    // Progress counts the people sent in each page, not the paths that came back.
                    progress?.Report(Interlocked.Add(ref done, page.Length));
                });
        }
        catch (BackroomCallException ex)
        {
            // needsPass is passed into the exception as well as choosing the message, so callers
            // can tell a pass problem from other failures.
            var needsPass = ex.NeedsPass || ex.Code == "signed_out";
            throw new StaffProjectionUnavailableException(
                needsPass
                    ? "Projecting staff is part of the pass. Sign in with a pass in the settings (the gear) to use it."
                    : ex.Message, needsPass, ex);
        }

        // Disagreeing pages give null: "a" and "" are two keys, so no model is reported.
        var model = models.Count == 1 ? models.Keys.Single() : null;
        // A single agreed "" means no page named a model, so it is returned as null.
        return (result, string.IsNullOrEmpty(model) ? null : model);
    }

    private static StaffProjectionRequest Request(
        StaffGame game, int seasons, IReadOnlyList<StaffRow> page)
    {
        // StaffGame.Fm27 is sent as 27; every other game is sent as 26. Seasons are clamped to 1
        // through 10, so 0 becomes 1 and 15 becomes 10.
        return new StaffProjectionRequest(
            game == StaffGame.Fm27 ? 27 : 26,
            Math.Clamp(seasons, 1, 10),
            StaffProjectionModel.Attributes,
            page.Select(p =>
            {
                // The role is matched by its label; when no label matches, the person is sent with
                // a null job code.
                var role = StaffRoles.All.FirstOrDefault(r => r.Label == p.PreferredJob);
                // The Age and CurrentAbility values rely on the filter in ProjectPathsAsync. For
                // potential, a range (flag 1) sends its maximum and anything else sends the fixed
                // value; if that value is missing, current ability is used, so a range with no
                // maximum and a current ability of 120 sends 120.
                return new StaffProjectionWirePerson(
                    p.StaffId, p.Age!.Value, p.JobCode, p.CurrentAbility!.Value,
                    p.PotentialAbilityIsRange == 1
                        ? p.PotentialAbilityMax ?? p.CurrentAbility.Value
                        : p.PotentialAbility ?? p.CurrentAbility.Value,
                    StaffProjectionModel.AttributeArray(p),
                    role?.JobCodes[0], p.HomeReputation, p.CurrentReputation, p.WorldReputation, p.WageGbpPerWeek,
                    [p.Adaptability, p.Ambition, p.Loyalty, p.Pressure,
                     p.Professionalism, p.Sportsmanship, p.Temperament, p.Controversy]);
            }).ToList(),
            null);
    }
}
