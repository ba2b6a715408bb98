using System.Globalization;
using System.Windows.Input;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>One chip on the Team activity tab strip.</summary>
public sealed record AmbitionTabItem(
    AmbitionsTab Tab,
    string Label,
    int Count,
    bool IsSelected,
    ICommand SelectCommand)
{
    /// <summary>
    /// Formatted in the user's culture, like the strip's counts.
    /// </summary>
    public string CountText => Count.ToString(CultureInfo.CurrentCulture);
}
