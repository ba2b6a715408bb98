using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;

namespace IxreVia.ViewModels;

/// <summary>
/// The base class for the app's pages. It inherits the property-changed notification from <see cref="ObservableObject"/>.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>
    /// Raises property changed for every property of the page at once.
    /// </summary>
    protected void RaiseChanged() => OnPropertyChanged(string.Empty);
}
