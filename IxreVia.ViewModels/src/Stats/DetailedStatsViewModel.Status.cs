using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts.Careers;

namespace IxreVia.ViewModels.Stats;

public sealed partial class DetailedStatsViewModel
{
    /// <summary>The label of the loaded save.</summary>
    [ObservableProperty]
    public partial string SaveName { get; private set; } = string.Empty;

    /// <summary>Season stat rows the loaded career's database holds.</summary>
    [ObservableProperty]
    public partial long StoredRowCount { get; private set; }

    /// <summary>True while a search query is in flight.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>False until a ready career is read; the filters are kept in the meantime.</summary>
    [ObservableProperty]
    public partial bool IsDatabaseAvailable { get; private set; }

    /// <summary>True when the selected career has at least one season captured.</summary>
    [ObservableProperty]
    public partial bool HasSeasons { get; private set; }
}
