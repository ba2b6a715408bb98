using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.ViewModels.Hosting;
using FMReader.Models;
using FMPlayerDb;

namespace FMDbApp.Services.Pass;

/// <summary>
/// Warms the portrait cache for the generated players a search page shows, a moment after
/// the page appears. A newer page cancels the warm-up still waiting for the previous one.
/// </summary>
public sealed class SearchFacePrefetch
{
    /// <summary>
    /// How long the rows' own requests get to run before this asks on their behalf.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(1.5);

    readonly RemoteFacePortraits _faces;
    readonly PlayerDatabaseService _database;
    CancellationTokenSource? _waiting;

    public SearchFacePrefetch(RemoteFacePortraits faces, PlayerDatabaseService database)
    {
        _faces = faces;
        _database = database;
    }

    /// <summary>A page shows these rows — warm the portraits of its generated players.</summary>
    public void PageShown(IEnumerable<PlayerRow> rows)
    {
        // A fresh call abandons the last one.
        var settled = new CancellationTokenSource();
        // Swaps in the new source and cancels the previous one in one step, so two racing calls
        // each cancel exactly one earlier warm-up. This happens before the draw check, so a page
        // that warms nothing still stops the last page's wait.
        Interlocked.Exchange(ref _waiting, settled)?.Cancel();

        // Nothing to warm when no portrait source can draw.
        if (!_faces.CanDrawAny)
        {
            return;
        }

        var ids = rows.Where(row => row.IsNewgen).Select(row => row.UniqueId).ToList();
        if (ids.Count > 0)
        {
            // Not awaited. PrefetchAsync catches everything it throws, so the discarded task never
            // faults.
            _ = PrefetchAsync(ids, settled.Token);
        }
    }

    async Task PrefetchAsync(IReadOnlyList<long> uniqueIds, CancellationToken settled)
    {
        try
        {
            // A newer page within Settle cancels here, before any database query is made.
            await Task.Delay(Settle, settled);

            var players = await Task.Run(
                () =>
                {
                    IReadOnlyDictionary<long, PlayerRow> rows = _database.Read(query => query.FindByIds(uniqueIds)) ?? new Dictionary<long, PlayerRow>();
                    // Ids missing from the database are dropped, and the rest keep the order of
                    // the page.
                    return uniqueIds.Where(rows.ContainsKey).Select(uid => PlayerRowMapper.ToFoundPlayer(rows[uid])).ToList();
                },
                settled);

            // Once portraits are requested, a newer page no longer stops them.
            await _faces.PrefetchAsync(players, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
}
