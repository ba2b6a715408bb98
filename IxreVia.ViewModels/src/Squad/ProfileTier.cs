namespace IxreVia.ViewModels.Squad;

/// <summary>Which of a slot's two profiles: the players for now, or the youth ones for later.</summary>
public enum ProfileTier
{
    Now,
    Youth,
}
