/*
 * Splits the inputs into pages of 5000 and sends up to four pages to the server at once. Each
 * answer is stored in its page's slot, so the joined result keeps input order however the requests
 * finish. Progress reports a running count of players answered. A BackroomCallException becomes a
 * ProjectionUnavailableException.
 */
using System.Runtime.CompilerServices;
using IxreVia.Wire;
using FMTools.Projection;

namespace FMDbApp.Services.Pass;

// Sends players to the desktop server in pages and hands back their
// projections in the order they were sent.
public sealed class RemoteBatchAttributeProjector : IBatchAttributeProjector
{
    private readonly BackroomClient _client;

    // How many requests this device keeps in flight at once.
    private const int Parallel = 4;

    public RemoteBatchAttributeProjector(BackroomClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyList<ProjectionOutcome>> ProjectAsync(
        IReadOnlyList<HiddenProjectionInput> inputs,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // For example, 12,000 inputs give pages of 5000, 5000 and 2000, and answers gets three
        // slots.
        var pages = inputs.Chunk(5000).ToArray();
        var answers = new IReadOnlyList<ProjectionOutcome>[pages.Length];
        var done = 0;

        try
        {
            await System.Threading.Tasks.Parallel.ForEachAsync(Enumerable.Range(0, pages.Length),
                new ParallelOptions { MaxDegreeOfParallelism = Parallel, CancellationToken = cancellationToken },
                async (index, ct) =>
                {
                    var answered = DesktopWire.FromWire(await _client.ProjectAsync(DesktopWire.ToWire(pages[index]), ct));
                    // A short or long page would shift every later player onto the wrong
                    // projection once the pages are joined, so the page is rejected instead.
                    if (answered.Count != pages[index].Length)
                        throw new ProjectionUnavailableException(
                            "The server answered a different number of players than it was sent.", null);

                    answers[index] = answered;
                    // Interlocked.Add returns the new total, so the reports are cumulative: pages
                    // of 5000 and 2000 report 5000 then 7000, or 2000 then 7000.
                    progress?.Report(Interlocked.Add(ref done, answered.Count));
                });
        }
        catch (BackroomCallException ex)
        {
            throw new ProjectionUnavailableException(ex.Message, ex);
        }

        var rows = new List<ProjectionOutcome>(inputs.Count);
        // This is reached only after ForEachAsync completes without throwing, so every slot has
        // been filled; empty inputs give zero pages and an empty list.
        foreach (var page in answers)
            rows.AddRange(page);
        return rows;
    }
}
