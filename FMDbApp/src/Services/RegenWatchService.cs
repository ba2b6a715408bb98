using System.Text.Json;
using IxreVia.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace FMDbApp.Services;

/// <summary>
/// The New Regens watch's store: the loaded career's <see cref="RegenWatchDocument"/> kept in the page-state store,
/// and the regens the database has first seen after a holder id.
/// </summary>
public sealed class RegenWatchService(ICareerContext careers, IPageStateStore pages, PlayerDatabaseService database)
{
    /// <summary>Web defaults: camelCase names, read case-insensitively.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The loaded career's key and its watch document, or null when no career is open.</summary>
    public async Task<(string Key, RegenWatchDocument Document)?> LoadAsync(CancellationToken ct = default)
    {
        var career = await careers.EnsureLoadedAsync();
        if (career is not { IsReady: true } || career.Key.Length == 0)
            return null;
        return (career.Key, Parse(await pages.RegenWatcherAsync(career.Key, ct)));
    }

    public Task SaveAsync(string careerKey, RegenWatchDocument document, CancellationToken ct = default)
        => pages.SaveRegenWatcherAsync(careerKey, JsonSerializer.Serialize(document, Json), ct);

    /// <summary>Every regen sighting with a holder id above <paramref name="afterHolderId"/>.</summary>
    public Task<IReadOnlyList<NewRegenSighting>> ReadNewAsync(long afterHolderId)
        => Task.Run(() => database.ReadNewRegens(afterHolderId));

    /// <summary>A missing, blank or unreadable document starts a fresh one.</summary>
    private static RegenWatchDocument Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new();
        try { return JsonSerializer.Deserialize<RegenWatchDocument>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
