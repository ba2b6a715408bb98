namespace IxreVia.ViewModels.Players;

/// <summary>Where a profile filter lives: shared by both tiers, or on one tier only.</summary>
public enum ProfileFilterTier
{
    Shared,
    Now,
    Youth,

    /// <summary>The shared filters under the names the pages use.</summary>
    Core = Shared,
    NowAndYouth = Shared,

    /// <summary>The tier-specific (now) filters.</summary>
    Specific = Now,
}
