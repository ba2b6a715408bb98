using IxreVia.ViewModels.Competitions;

namespace FMDbApp.Views;

// Every square on the board is a picked competition except the last one, which
// is always the add square. The board itself is a FlexLayout (see
// CompetitionTrackerPage.xaml) whose bindable items source drives the cells.
// Rebuilding the source is cheap (a handful of cards), so the board simply
// follows the ViewModel's Tracked list.
public partial class CompetitionTrackerPage : ContentPage
{
    private const string ChoosePlaceholder = "Choose a competition";
    private const string NothingLeftPlaceholder = "Everything loaded is already on the board";
    private const string NoMatchPlaceholder = "No competition matches";

    private readonly CompetitionTrackerViewModel _viewModel;
    private readonly AddCompetitionTile _addTile;

    public CompetitionTrackerPage(CompetitionTrackerViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        BindingContext = viewModel;

        _addTile = new AddCompetitionTile(viewModel);

        viewModel.PropertyChanged += OnViewModelChanged;
        RefreshCustomBoard();
        ApplyAddFilter();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.LoadCommand.Execute(null);
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CompetitionTrackerViewModel.Tracked):
                RefreshCustomBoard();
                break;
            case nameof(CompetitionTrackerViewModel.Available):
                ApplyAddFilter();
                break;
            // Only opening resets the filter; closing leaves it as it is.
            case nameof(CompetitionTrackerViewModel.IsAddOpen)
                when _viewModel.IsAddOpen:
                AddFilter.Text = string.Empty;
                ApplyAddFilter();
                break;
        }
    }

    private void RefreshCustomBoard()
    {
        // The extra slot is for the add square, which always goes last.
        var items = new List<object>(_viewModel.Tracked.Count + 1);
        items.AddRange(_viewModel.Tracked);
        items.Add(_addTile);
        BindableLayout.SetItemsSource(CustomBoard, items);
    }

    private void OnAddFilterChanged(object sender, TextChangedEventArgs e)
    {
        ApplyAddFilter();
    }

    // Recompute what the dropdown offers from the current filter text. The
    // chosen competition survives a rebuild whenever it still matches.
    private void ApplyAddFilter()
    {
        IReadOnlyList<CompetitionCard> all = _viewModel.Available;
        // Null text counts as empty, and an empty or all-space term matches every card.
        string term = AddFilter.Text?.Trim() ?? string.Empty;
        var filtered = all
            .Where(card => term.Length == 0 || card.PickerLabel.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Read before ItemsSource is swapped, so the earlier pick is checked against the new list.
        // If it no longer matches, the first match takes its place, or null when nothing matches.
        CompetitionCard? chosen = _viewModel.CompetitionToAdd;
        AddPicker.ItemsSource = filtered;
        _viewModel.CompetitionToAdd = chosen is not null && filtered.Contains(chosen)
            ? chosen
            : filtered.FirstOrDefault();

        AddPicker.Title = all.Count == 0
            ? NothingLeftPlaceholder
            : filtered.Count == 0 ? NoMatchPlaceholder : ChoosePlaceholder;
        AddPicker.IsEnabled = filtered.Count > 0;
        // The filter stays enabled while anything is available, so a term that matches nothing can
        // still be edited.
        AddFilter.IsEnabled = all.Count > 0;
    }

    private void OnCardPointerEntered(object sender, PointerEventArgs e) => SetDropOpacity(sender, 1);

    private void OnCardPointerExited(object sender, PointerEventArgs e) => SetDropOpacity(sender, 0);

    // Pointer hover shows the drop button on its square and hides it again on exit.
    private static void SetDropOpacity(object sender, double opacity)
    {
        // Senders without this Border-over-Grid shape are ignored.
        if (sender is Border { Content: Grid grid } &&
            grid.Children.OfType<Button>().FirstOrDefault() is { } drop)
        {
            drop.Opacity = opacity;
        }
    }
}
