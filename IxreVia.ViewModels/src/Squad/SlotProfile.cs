using System.Collections.Immutable;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <remarks>The saved form of a slot profile: its name, its shared
/// filters, both tiers' searches and whether it raises alerts.</remarks>
public sealed class SlotProfileState
{
    public string? Name { get; set; }
    public PlayerSearchSnapshot? Shared { get; set; }
    public PlayerSearchSnapshot? Now { get; set; }
    public PlayerSearchSnapshot? Youth { get; set; }
    public bool Alerts { get; set; } = true;
}

/// <summary>Two searches for every slot - current and youth - with the
/// filters both agree on kept apart in <see cref="Shared"/>.</summary>
public sealed partial class SlotProfile : ObservableObject
{
    /// <summary>A youth search's age ceiling.</summary>
    public const int YouthMaxAge = 19;

    [ObservableProperty] public partial string? Name { get; set; }

    /// <summary>What sits over either search rather than inside one.</summary>
    [ObservableProperty] public partial PlayerSearchSnapshot Shared { get; set; } = ProfileFilters.Empty;

    [ObservableProperty] public partial PlayerSearchSnapshot Now { get; set; } = ProfileFilters.Empty;
    [ObservableProperty] public partial PlayerSearchSnapshot Youth { get; set; } = ProfileFilters.Empty;
    [ObservableProperty] public partial bool Alerts { get; set; } = true;

    /// <summary>The chips drawn for the shared filters and both tiers.</summary>
    public IReadOnlyList<ProfileFilterChip> Chips =>
        ProfileFilters.Chips(Shared, Now, Youth);

    /// <summary>The tier's own filters.</summary>
    public PlayerSearchSnapshot TierFilters(ProfileTier tier) =>
        tier is ProfileTier.Now ? Now : Youth;

    /// <summary>The tier's search with the shared filters laid over it,
    /// restricted to the slot's positions and roles; a youth search reads
    /// projected attributes.</summary>
    public PlayerSearchSnapshot SearchFor(SquadSlot slot, ProfileTier tier)
    {
        var filters = TierFilters(tier);
        var search = WithShared(filters);
        return search with
        {
            Scopes = ScopesFor(slot, search.Scopes),
            UseProjectedAttributes = tier is ProfileTier.Youth,
        };
    }

    /// <summary>Stores an edited search for one tier: the shared filters
    /// are folded into the other tier and cleared, and the edit is kept
    /// without projected attributes.</summary>
    public void Save(ProfileTier tier, PlayerSearchSnapshot edited)
    {
        // The other tier takes the shared filters before Shared is cleared; clearing first would
        // drop them from that tier.
        if (tier is ProfileTier.Now)
        {
            Youth = WithShared(Youth);
        }
        else
        {
            Now = WithShared(Now);
        }
        Shared = ProfileFilters.Empty;
        // Projected attributes are set by SearchFor on every read, so the stored tier never
        // carries the flag.
        var kept = edited with { UseProjectedAttributes = false };
        if (tier is ProfileTier.Now)
        {
            // The edited tier is replaced outright, so any shared filters it should keep must
            // already be in edited.
            Now = kept;
        }
        else
        {
            Youth = kept;
        }
    }

    public void Save(ProfileTier tier, PlayerSearchSnapshot edited, IReadOnlySet<string> sharedKeys) =>
        Save(tier, edited);

    private PlayerSearchSnapshot WithShared(PlayerSearchSnapshot tier)
    {
        // With no shared keys and no shared scopes the tier comes back unchanged.
        if (ProfileFilters.Keys(Shared).Count == 0 && Shared.Scopes.Count == 0)
        {
            return tier;
        }
        var merged = ProfileFilters.Merge(Shared, tier);
        // A tier that has its own scopes keeps them over the shared ones.
        return tier.Scopes.Count > 0 ? merged with { Scopes = tier.Scopes } : merged;
    }

    /// <summary>Copies the chosen tiers of source onto this profile. Name
    /// and Alerts are never copied. Profile score filters are re-keyed
    /// from fromPositions to toPositions, and this profile's own scopes
    /// are kept.</summary>
    public void CopyFrom(SlotProfile source,
        bool now, bool youth,
        IReadOnlyList<string> fromPositions, IReadOnlyList<string> toPositions)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (now)
        {
            // Both sides are merged with their shared filters first, so the copy and the kept
            // scopes include what sat in Shared.
            Now = Adopt(source.WithShared(source.Now), WithShared(Now), fromPositions, toPositions);
        }
        if (youth)
        {
            Youth = Adopt(source.WithShared(source.Youth), WithShared(Youth), fromPositions, toPositions);
        }
        if (now || youth)
        {
            if (!now) Now = WithShared(Now);
            if (!youth) Youth = WithShared(Youth);
            Shared = ProfileFilters.Empty;
        }
    }

    /// <summary>Copies the chosen tiers of source, re-keying score filters
    /// from the source tier's positions to this tier's positions.</summary>
    public void CopyFrom(SlotProfile source, bool now, bool youth)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (now)
        {
            // Positions come from each tier's own scopes, not the merged ones.
            Now = Adopt(source.WithShared(source.Now), WithShared(Now),
                PositionsOf(source.Now.Scopes), PositionsOf(Now.Scopes));
        }
        if (youth)
        {
            Youth = Adopt(source.WithShared(source.Youth), WithShared(Youth),
                PositionsOf(source.Youth.Scopes), PositionsOf(Youth.Scopes));
        }
        if (now || youth)
        {
            if (!now) Now = WithShared(Now);
            if (!youth) Youth = WithShared(Youth);
            Shared = ProfileFilters.Empty;
        }
    }

    /// <remarks>The distinct position keys of the scopes, in order.</remarks>
    public static IReadOnlyList<string> PositionsOf(IEnumerable<PlayerSearchScopeSnapshot> scopes) =>
        scopes.Select(static scope => scope.PositionKey).Distinct(StringComparer.Ordinal).ToList();

    /// <remarks>Copied filters with this search's scopes, their profile
    /// score criteria moved from fromPositions to toPositions, at most
    /// one per key; criteria that cannot be moved are dropped.</remarks>
    private static PlayerSearchSnapshot Adopt(
        PlayerSearchSnapshot copied, PlayerSearchSnapshot own,
        IReadOnlyList<string> fromPositions, IReadOnlyList<string> toPositions)
    {
        var scores = new List<PlayerSearchRowSnapshot>();
        foreach (var row in copied.ScoreFilters)
        {
            // Rows whose key cannot be moved are dropped, and the first row for a moved key wins
            // over later ones.
            var key = PlayerColumns.MoveProfileScoreKey(row.Key, fromPositions, toPositions);
            if (key is not null && scores.All(r => r.Key != key))
            {
                scores.Add(row with { Key = key });
            }
        }
        // The target keeps its own scopes, because the copied positions belong to the source slot.
        return copied with { Scopes = own.Scopes, ScoreFilters = scores, UseProjectedAttributes = false };
    }

    /// <summary>Moves a criteria row to the tier the person chose.</summary>
    public void Move(string key, ProfileFilterTier to) =>
        (Shared, Now, Youth) = ProfileFilters.Move(Shared, Now, Youth, key, to);

    /// <summary>The scopes a slot's search is asked under: its in- and
    /// out-of-possession positions with the selected roles, keeping the
    /// saved minimum role fit.</summary>
    public static List<PlayerSearchScopeSnapshot> ScopesFor(
        SquadSlot slot, IReadOnlyList<PlayerSearchScopeSnapshot> saved)
    {
        var inPos = slot.PositionFor(ScoringPhase.InPossession).Key;
        var outPos = slot.PositionFor(ScoringPhase.OutOfPossession).Key;
        string? inKey = slot.SelectedInPossessionRole?.RoleId is { } inRole
            ? PlayerScoreColumns.Role(inPos, ScoringPhase.InPossession, inRole) : null;
        string? outKey = slot.SelectedOutOfPossessionRole?.RoleId is { } outRole
            ? PlayerScoreColumns.Role(outPos, ScoringPhase.OutOfPossession, outRole) : null;
        // The in-possession scope is always present, with a null role key when no role is picked.
        // The out-of-possession scope is added only with a selected role.
        List<PlayerSearchScopeSnapshot> scopes =
        [
            new(inPos, inKey, saved.ElementAtOrDefault(0)?.MinRoleFit ?? 0),
        ];
        if (outKey is not null)
        {
            scopes.Add(new(outPos, outKey, saved.ElementAtOrDefault(1)?.MinRoleFit ?? 0));
        }
        return scopes;
    }

    /// <summary>A new profile whose thresholds start from the best
    /// effective CA at the slot's position, when there is one.</summary>
    public static SlotProfile Default(int? bestEffectiveCa)
    {
        var now = ProfileFilters.Empty;
        var youth = ProfileFilters.Empty with { MaxAge = YouthMaxAge };
        youth.IdentityFilters = ["Age"];
        // Null, zero or negative leaves both tiers at their defaults. For example, best 120 gives
        // Now a minimum effective CA of 121 and Youth a minimum potential of 120.
        if (bestEffectiveCa is > 0 and var best)
        {
            now = now with { MinEffectiveCa = best + 1 };
            // Set on the copy made by with, so ProfileFilters.Empty itself is not changed.
            now.DedicatedFilters = ["effectiveCa"];
            youth = youth with { MinPotentialAbility = best };
            youth.IdentityFilters = ["Age", "PotentialAbility"];
        }
        return new() { Now = now, Youth = youth };
    }

    public SlotProfileState ToState() => new()
    {
        Name = Name,
        Shared = Shared,
        Now = Now,
        Youth = Youth,
        Alerts = Alerts,
    };

    /// <summary>Restores a saved profile, folding its shared filters into
    /// both tiers.</summary>
    public static SlotProfile FromState(SlotProfileState state)
    {
        SlotProfile profile = new()
        {
            Name = state.Name,
            Shared = state.Shared ?? ProfileFilters.Empty,
            Now = state.Now ?? ProfileFilters.Empty,
            Youth = state.Youth ?? ProfileFilters.Empty,
            Alerts = state.Alerts,
        };
        // A restored profile always starts with an empty Shared; the saved shared filters live on
        // only inside the two tiers.
        profile.Now = profile.WithShared(profile.Now);
        profile.Youth = profile.WithShared(profile.Youth);
        profile.Shared = ProfileFilters.Empty;
        return profile;
    }

    /// <summary>
    /// Chips is derived from all three searches, so a change to any of them must raise its
    /// notification.
    /// </summary>
    partial void OnSharedChanged(PlayerSearchSnapshot value) => OnPropertyChanged(nameof(Chips));

    partial void OnNowChanged(PlayerSearchSnapshot value) => OnPropertyChanged(nameof(Chips));

    partial void OnYouthChanged(PlayerSearchSnapshot value) => OnPropertyChanged(nameof(Chips));
}
