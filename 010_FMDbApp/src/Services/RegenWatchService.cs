using System.Text.Json;
using IxreVia.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace FMDbApp.Services;

/// <summary>
/// The New Regens watch's document, one per career in the page-state store, and the regens the
/// database has seen since a mark.
/// </summary>
public sealed class RegenWatchService(ICareerContext careers, IPageStateStore pages, PlayerDatabaseService database)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The open career's key and its watch document, a new one when none is saved. Null when no
    /// career is open.
    /// </summary>
    public async Task<(string Key, RegenWatchDocument Document)?> LoadAsync()
    {
        var career = await careers.EnsureLoadedAsync();
        if (!career.IsReady || career.Key.Length == 0)
        {
            return null;
        }
        var json = await pages.RegenWatcherAsync(career.Key);
        var document = json is null ? null : JsonSerializer.Deserialize<RegenWatchDocument>(json, Json);
        return (career.Key, document ?? new RegenWatchDocument());
    }

    public Task SaveAsync(string careerKey, RegenWatchDocument document) =>
        pages.SaveRegenWatcherAsync(careerKey, JsonSerializer.Serialize(document, Json));

    /// <summary>Every regen sighting with a holder id above <paramref name="afterHolderId"/>, read off the calling thread.</summary>
    public Task<IReadOnlyList<NewRegenSighting>> ReadNewAsync(long afterHolderId) =>
        Task.Run(() => database.ReadNewRegens(afterHolderId));
}
