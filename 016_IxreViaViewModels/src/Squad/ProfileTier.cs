namespace IxreVia.ViewModels.Squad;

/// <summary>Which of a slot's two profiles: the players for now, or the youth ones for later.</summary>
public enum ProfileTier
{
    Now,
    Youth,

    /// <summary>The squad-side tier: the same as <see cref="Now"/>.</summary>
    Squad = Now,
}
