/*
 * Ties a player search view model to one squad profile slot and tier, with every read and write
 * going through the squad planner. Request marks a slot before navigation and ConsumeRequest hands
 * that mark over once. Pin and Load restore the profile's stored search into the view model and
 * record a baseline: normalised snapshot JSON plus the shared-key set. IsDirty compares the live
 * search against that baseline, and SaveAsync resets it after writing. Target toggling covers all
 * of the slot's twins for the current tier.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.ViewModels.Squad;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// A free-roaming player search that can work on a squad profile.
/// </summary>
public sealed partial class ProfileSearchSession : ObservableObject
{
    private readonly SquadPlannerViewModel planner;
    private string _baseline = string.Empty;
    private HashSet<string> _sharedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Copy of the shared keys taken at Load or Save, so IsDirty can see a shared-set change that
    /// leaves the snapshot itself unchanged.
    /// </summary>
    private HashSet<string> _sharedKeysAtOpen = new(StringComparer.Ordinal);

    /// <summary>
    /// One-shot flag: Request sets it and ConsumeRequest clears it.
    /// </summary>
    private bool _requested;

    public ProfileSearchSession(SquadPlannerViewModel planner)
        => this.planner = planner;

    [ObservableProperty] public partial SquadSlot? Slot { get; private set; }
    [ObservableProperty] public partial ProfileTier Tier { get; private set; }

    public bool IsPinned => Slot is not null;

    /// <summary>Every section occurrence, in document order, for target buttons.</summary>
    public IReadOnlyList<SquadSlot> Slots => planner.ProfileSlots;

    public Task EnsurePlanAsync() => planner.EnsureLoadedAsync();

    /// <summary>Attach before navigation; the destination consumes it once.</summary>
    public void Request(SquadSlot slot, ProfileTier tier = ProfileTier.Now)
    {
        // Stores the slot's profile owner rather than the slot passed in, so every slot sharing a
        // profile pins the same one.
        Slot = planner.ProfileOwner(slot);
        Tier = tier;
        _requested = true;
    }

    public bool ConsumeRequest()
    {
        // Reads then clears, so only the first call after a Request returns true.
        var requested = _requested;
        _requested = false;
        return requested;
    }

    public void Pin(PlayerSearchViewModel search, SquadSlot? slot, ProfileTier tier)
    {
        Slot = slot is null ? null : planner.ProfileOwner(slot);
        Tier = tier;
        // Unpinning leaves the search's current values in place; only pinning restores a profile.
        if (slot is not null)
            Load(search);
        // IsPinned is derived from Slot and has no generated notification, so it is raised by
        // hand.
        OnPropertyChanged(nameof(IsPinned));
    }

    public void Load(PlayerSearchViewModel search)
    {
        if (Slot is not { } slot) return;
        search.ShowsProfileScores = true;

        search.RestoreSnapshot(slot.Profile.SearchFor(slot, Tier));
        _sharedKeys = ProfileFilters.Keys(slot.Profile.Shared).ToHashSet(StringComparer.Ordinal);
        _sharedKeysAtOpen = new HashSet<string>(_sharedKeys);
        // The baseline is taken from the view model after RestoreSnapshot, so it matches what the
        // search actually holds rather than the raw profile snapshot.
        _baseline = Normalised(search.TakeSnapshot());
    }

    /// <remarks>
    /// The shared set is part of the dirty check: flipping a Shared lock must enable
    /// Save exactly like moving a slider does.
    /// </remarks>
    public bool IsDirty(PlayerSearchViewModel search)
        => IsPinned && (Normalised(search.TakeSnapshot()) != _baseline
            || !_sharedKeys.SetEquals(_sharedKeysAtOpen));

    public IReadOnlyList<ProfileFilterChip> Chips(PlayerSearchViewModel search)
    {
        if (Slot is not { } slot) return Array.Empty<ProfileFilterChip>();
        var snapshot = search.TakeSnapshot();
        var scopeTier = Tier == ProfileTier.Now ? ProfileFilterTier.Now : ProfileFilterTier.Youth;

        var chips = new List<ProfileFilterChip>();
        foreach (var key in ProfileFilters.Keys(snapshot))
        {
            var tier = scopeTier;
            var text = ProfileFilters.IsScopeKey(key)
                ? (snapshot.Scopes.FirstOrDefault() is { MinRoleFit: > 0 } scope
                    ? $"Role fit {scope.MinRoleFit}+"
                    : string.Empty)
                : ProfileFilters.Describe(snapshot, key);
            if (text.Length > 0)
                chips.Add(new ProfileFilterChip(key, text, tier));
        }

        // The other tier's filters are listed too, coloured by that tier.
        var other = Tier == ProfileTier.Now ? ProfileTier.Youth : ProfileTier.Now;
        // The other tier's chips come from the stored profile, not the live search, so unsaved
        // edits show only for the current tier.
        var stack = slot.Profile.TierFilters(other);
        foreach (var key in ProfileFilters.Keys(stack))
        {
            var text = ProfileFilters.Describe(stack, key);
            if (text is { Length: > 0 })
                chips.Add(new ProfileFilterChip(key, text, other == ProfileTier.Now
                    ? ProfileFilterTier.Now : ProfileFilterTier.Youth));
        }
        return chips;
    }

    /// <summary>Kept for bindings only.</summary>
    public void ToggleShared(string key) { }

    public async Task SaveAsync(PlayerSearchViewModel search)
    {
        if (Slot is not { } slot) return;
        await planner.SaveProfileAsync(slot, Tier, search.TakeSnapshot(), _sharedKeys);
        // Both baselines are reset after the write, so IsDirty turns false until the next change.
        _sharedKeysAtOpen = new HashSet<string>(_sharedKeys);
        _baseline = Normalised(search.TakeSnapshot());
    }

    public IReadOnlyList<SquadSlot> CopySources() =>
        Slot is { } slot ? planner.CopySourcesFor(slot) : Array.Empty<SquadSlot>();

    public async Task CopyFromAsync(PlayerSearchViewModel search, SquadSlot source, bool now, bool youth)
    {
        if (Slot is not { } slot) return;
        await planner.CopyProfileAsync(slot, source, now, youth);

        // Reloads because the copy can overwrite the stored profile that the current tier shows.
        Load(search);
    }

    public void Revert(PlayerSearchViewModel search) => Load(search);

    public IReadOnlyList<SquadSlot> TargetSlots =>
        Slot is { } slot ? planner.ProfileTwins(slot) : Array.Empty<SquadSlot>();

    /// <summary>
    /// A player counts as a target when any twin follows them for the current tier.
    /// </summary>
    public bool IsTarget(long uniqueId) => TargetSlots.Any(slot => slot.IsFollowing(uniqueId, Tier));

    public async Task<AddTargetOutcome> ToggleTargetAsync(long uniqueId, SquadSlot? into = null)
    {
        if (Slot is not { } slot) return AddTargetOutcome.Unavailable;

        // A twin already following the player toggles it off instead of
        // appending a duplicate.
        if (TargetSlots.FirstOrDefault(twin => twin.IsFollowing(uniqueId, Tier)) is { } existing)
        {
            // The player is removed from the twin that follows them, yet the result is still
            // reported as AlreadyTarget.
            await planner.RemoveTargetAsync(existing.SlotKey, uniqueId, Tier);
            return AddTargetOutcome.AlreadyTarget;
        }

        // The requested slot is used only when it is one of the twins; otherwise the pinned slot
        // receives the target.
        var destination = into is not null && TargetSlots.Contains(into) ? into : slot;
        return await planner.AddTargetAsync(destination.SlotKey, uniqueId, Tier);
    }

    /// <summary>
    /// Canonical for the clean/dirty equality test: the projection toggle is
    /// ignored and the filter lists are compared in ordinal order.
    /// </summary>
    private static string Normalised(PlayerSearchSnapshot snapshot) =>
        JsonSerializer.Serialize(snapshot with
        {
            UseProjectedAttributes = false,
            DedicatedFilters = snapshot.DedicatedFilters.Order(StringComparer.Ordinal).ToList(),
            IdentityFilters = snapshot.IdentityFilters.Order(StringComparer.Ordinal).ToList(),
        }, Json);

    /// <summary>
    /// Used only by Normalised, so these settings affect the dirty comparison and not what is
    /// saved.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
