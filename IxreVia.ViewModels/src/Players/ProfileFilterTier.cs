namespace IxreVia.ViewModels.Players;

/// <summary>Where a profile filter lives: shared by both tiers, or on one tier only.</summary>
public enum ProfileFilterTier
{
    Shared,
    Now,
    Youth,
}
