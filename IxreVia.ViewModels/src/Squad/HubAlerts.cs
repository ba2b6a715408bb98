/*
 * Keeps the squad planner's profile-slot match counts current and stores, per career, which Hub
 * alerts were already seen. CheckAsync loads the planner, the career and a lazily built search,
 * then runs each slot's Now and Youth searches and counts only players not in the squad. SaveAsync
 * writes nothing until LoadAsync has set the career key. LoadAsync re-reads the stored JSON only
 * when the career changes, and empty or malformed JSON gives an empty document.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>What the Hub has already reported for one career.</summary>
public sealed class HubAlertsDocument
{
    public List<string> SeenStaffContracts { get; set; } = [];
    public List<string> SeenPlayerContracts { get; set; } = [];
    public List<string> SeenIntake { get; set; } = [];
}

/// <summary>Counts each profile slot's searches against the player
/// search, leaving out players already at the club, and keeps per
/// career what the Hub has already shown.</summary>
public sealed class ProfileMatchWatch
{
    private readonly SquadPlannerViewModel planner;
    private readonly IPageStateStore pages;
    private readonly ICareerContext careers;
    private readonly Func<PlayerSearchViewModel> newSearch;
    private PlayerSearchViewModel? _search;
    private HubAlertsDocument _document = new();
    private string? _careerKey;

    public ProfileMatchWatch(
        SquadPlannerViewModel planner,
        IPageStateStore pages,
        ICareerContext careers,
        Func<PlayerSearchViewModel> newSearch)
    {
        this.planner = planner;
        this.pages = pages;
        this.careers = careers;
        this.newSearch = newSearch;
    }

    /// <summary>What the Hub has already shown for the loaded career.</summary>
    public HubAlertsDocument Document => _document;

    /// <summary>Counts the matches of every profile slot in both tiers,
    /// leaving out players already at the club, and copies the counts
    /// onto the slot's twins.</summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        await planner.EnsureLoadedAsync();
        var career = await careers.EnsureLoadedAsync();
        // Without a ready career, the slots keep whatever counts they already had.
        if (career is null || !career.IsReady)
        {
            return;
        }
        // One search is built once and reused; each tier restores its own snapshot over it, so
        // settings left by the previous slot are overwritten.
        _search ??= newSearch();
        await _search.EnsureLoadedAsync();
        _search.ShowsProfileScores = true;
        // Matches already in the squad are not counted: for example, 5 matching ids with 2 of them
        // at the club give a count of 3.
        var atClub = planner.SquadPlayers.Select(p => p.UniqueId).ToHashSet();
        foreach (var slot in planner.ProfileSlots)
        {
            foreach (var tier in new[] { ProfileTier.Now, ProfileTier.Youth })
            {
                _search.RestoreSnapshot(slot.Profile.SearchFor(slot, tier));
                var matched = (await _search.ReadMatchingIdsAsync(ct))
                    .Count(id => !atClub.Contains(id));
                if (tier == ProfileTier.Now)
                {
                    slot.NowMatches = matched;
                }
                else
                {
                    slot.YouthMatches = matched;
                }
            }
            // Twins receive the slot's counts without running their own searches.
            foreach (var twin in planner.ProfileTwins(slot))
            {
                (twin.NowMatches, twin.YouthMatches) = (slot.NowMatches, slot.YouthMatches);
            }
        }
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        if (_careerKey is { } key)
        {
            await pages.SaveHubAlertsAsync(key, JsonSerializer.Serialize(_document, Json), ct);
        }
    }

    public async Task<HubAlertsDocument> LoadAsync(CancellationToken ct = default)
    {
        var handle = await careers.EnsureLoadedAsync();
        // When the career is not ready, the current document is returned and the key is left
        // unchanged.
        if (handle is not { IsReady: true })
        {
            return _document;
        }
        // Re-parsing happens only on a career switch, so in-memory changes for the same career are
        // kept.
        if (_careerKey != handle.Key)
        {
            _careerKey = handle.Key;
            _document = Parse(await pages.HubAlertsAsync(handle.Key, ct));
        }
        return _document;
    }

    private static HubAlertsDocument Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        // Unreadable stored JSON becomes an empty document instead of throwing.
        try
        {
            return JsonSerializer.Deserialize<HubAlertsDocument>(json, Json) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
