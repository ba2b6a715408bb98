namespace IxreVia.ViewModels.Ambitions;

/// <summary>The tabs of the ambitions page.</summary>
public enum AmbitionsTab
{
    All,
    Season,
    Career,
    Past,
}
