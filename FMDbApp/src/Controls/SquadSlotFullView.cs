/*
 * Shows one roster slot on a MAUI pitch: a header with the in-possession and out-of-possession
 * position keys and role labels, an ability bar, a league badge, and under them fixed sets of
 * pitch rows for the first team and the youth band. Assigning Slot detaches every handler from the
 * old slot, attaches them to the new one and redraws everything. Later, slot property changes
 * redraw only the header, while entry and target-collection changes go through QueueRows, which
 * folds a burst of them into one RefreshRows pass. The rows are built once in the constructor and
 * are then only rebound to entries by index, with this view passed to each row as its host.
 */
using System.Collections.Specialized;
using System.Windows.Input;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>The whole-plan pitch for one roster cell. It shows the cell's role pair, its ability bar and the league's
/// best. Below them sit a first-team band and a youth band, each listing the squad's own ranked rows above this window's
/// targets. The youth band can be folded shut.</summary>
public sealed class SquadSlotFullView : ContentView, ISquadFullRowHost
{
    /// <summary>
    /// Its change callback is where all subscriptions to the slot and its entries are moved, so
    /// every slot swap must go through this property.
    /// </summary>
    public static readonly BindableProperty SlotProperty = BindableProperty.Create(
        nameof(Slot), typeof(SquadSlot), typeof(SquadSlotFullView),
        propertyChanged: OnSlotChanged);

    /// <summary>
    /// The change callback runs only when the value changes, so the constructor calls ApplyColumns
    /// itself to show the default pair.
    /// </summary>
    public static readonly BindableProperty ColumnsProperty = BindableProperty.Create(
        nameof(Columns), typeof(SquadStatColumnPair), typeof(SquadSlotFullView),
        defaultValue: SquadStatColumns.Default,
        propertyChanged: static (b, _, v) => ((SquadSlotFullView)b).ApplyColumns((SquadStatColumnPair)v));

    /// <summary>
    /// None of these command properties has a default value, so each stays null until bound; the
    /// rows reach them through the host interface this view implements.
    /// </summary>
    public static readonly BindableProperty AssignCommandProperty = Command(nameof(AssignCommand));
    public static readonly BindableProperty OpenPlayerCommandProperty = Command(nameof(OpenPlayerCommand));
    public static readonly BindableProperty ClearEntryCommandProperty = Command(nameof(ClearEntryCommand));
    public static readonly BindableProperty ToggleProspectCommandProperty = Command(nameof(ToggleProspectCommand));
    public static readonly BindableProperty ToggleRetrainingCommandProperty = Command(nameof(ToggleRetrainingCommand));
    /// <summary>
    /// Run with the current slot as its parameter when the league badge or the ability bar is
    /// tapped.
    /// </summary>
    public static readonly BindableProperty LeagueSpreadCommandProperty = Command(nameof(LeagueSpreadCommand));
    // Carried for the row host contract; this pitch offers no future-season toggle.
    public ICommand? ToggleFutureSeasonCommand => null;

    /// <summary>
    /// Header labels, rewritten by RefreshHead each time the slot or one of its role or position
    /// properties changes.
    /// </summary>
    private readonly Label _ipKey;
    private readonly Label _ipRole;
    private readonly Label _oopKey;
    private readonly Label _oopRole;
    private readonly CaBarView _caBar;
    private readonly Border _leagueBadge;
    private readonly Label _leagueTop;
    private readonly Label _abilityCaption;
    /// <summary>
    /// Each of the four row lists gets exactly two rows from AddRows, and RefreshRows binds them by
    /// index, so each band shows at most two entries per list.
    /// </summary>
    private readonly List<SquadPitchRow> _nowRows;
    private readonly List<SquadPitchRow> _youthRows;
    private readonly List<SquadPitchRow> _nowTargetRows;
    private readonly List<SquadPitchRow> _youthTargetRows;
    /// <summary>
    /// Holds both the youth rows and the youth target rows, so folding it hides them together.
    /// </summary>
    private readonly VerticalStackLayout _youthBand;
    private readonly Label _youthChevron;
    /// <summary>
    /// True from the moment QueueRows schedules a pass until RunQueuedRows starts it; while set,
    /// further requests are dropped.
    /// </summary>
    private bool _rowsQueued;

    public SquadSlot? Slot { get => (SquadSlot?)GetValue(SlotProperty); set => SetValue(SlotProperty, value); }
    public SquadStatColumnPair Columns { get => (SquadStatColumnPair)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public ICommand? AssignCommand { get => (ICommand?)GetValue(AssignCommandProperty); set => SetValue(AssignCommandProperty, value); }
    public ICommand? OpenPlayerCommand { get => (ICommand?)GetValue(OpenPlayerCommandProperty); set => SetValue(OpenPlayerCommandProperty, value); }
    public ICommand? ClearEntryCommand { get => (ICommand?)GetValue(ClearEntryCommandProperty); set => SetValue(ClearEntryCommandProperty, value); }
    public ICommand? ToggleProspectCommand { get => (ICommand?)GetValue(ToggleProspectCommandProperty); set => SetValue(ToggleProspectCommandProperty, value); }
    public ICommand? ToggleRetrainingCommand { get => (ICommand?)GetValue(ToggleRetrainingCommandProperty); set => SetValue(ToggleRetrainingCommandProperty, value); }
    public ICommand? LeagueSpreadCommand { get => (ICommand?)GetValue(LeagueSpreadCommandProperty); set => SetValue(LeagueSpreadCommandProperty, value); }

    /// <summary>
    /// Returns false for every entry, whatever the entry holds.
    /// </summary>
    public bool CanRemoveRow(SquadSlotEntry entry) => false;

    public Grid BuildRow(View name, View age, View column1, View column2, View actions) => new();

    /// <summary>
    /// Shared factory for the command properties: each is typed ICommand, owned by this view and
    /// has no default or callback.
    /// </summary>
    private static BindableProperty Command(string name) => BindableProperty.Create(name, typeof(ICommand), typeof(SquadSlotFullView));

    public SquadSlotFullView()
    {
        _ipKey = Key();
        _ipRole = RoleName();
        _oopKey = Key();
        _oopRole = RoleName();
        // Hidden until RefreshHead finds a CaBar on the slot, so a slot without one leaves no
        // empty bar on the pitch.
        _caBar = new CaBarView
        {
            ShowsLabels = true,
            Thickness = 10,
            HeightRequest = 46,
            IsVisible = false,
        };
        _leagueTop = new Label { FontSize = 11, FontFamily = "Mono", TextColor = ThemeColors.TextMuted, VerticalOptions = LayoutOptions.Center };
        _abilityCaption = Caption(string.Empty);
        _nowRows = [];
        _youthRows = [];
        _nowTargetRows = [];
        _youthTargetRows = [];
        _youthBand = new() { Spacing = 2 };
        // Starts with the glyph that the youth header tap shows while the band is visible,
        // matching the band's visible start.
        _youthChevron = new Label
        {
            Text = "\uEA5F",
            FontFamily = "TablerIcons",
            FontSize = 12,
            TextColor = ThemeColors.TextMuted,
            VerticalOptions = LayoutOptions.Center,
        };
        // Hidden until RefreshHead finds an in-possession league spread for the slot.
        _leagueBadge = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Stroke = ThemeColors.LineSoft,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(7, 3, 7, 3),
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            Content = new HorizontalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = "\uEB45",
                        FontFamily = "TablerIcons",
                        FontSize = 11,
                        TextColor = ThemeColors.Gold,
                        VerticalOptions = LayoutOptions.Center,
                    },
                    _leagueTop,
                },
            },
        };
        ToolTipProperties.SetText(_leagueBadge, "The league's best at this position. Click for every club");
        Tap(_leagueBadge, () =>
        {
            // Does nothing when there is no slot, no bound command, or the command refuses the
            // slot.
            if (Slot is { } slot && LeagueSpreadCommand is { } command && command.CanExecute(slot)) command.Execute(slot);
        });

        // Three columns hold a tag, a position key and a truncating role name; row 0 is in
        // possession and row 1 out of possession.
        var role = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(34)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 7,
            RowSpacing = 3,
        };
        role.Add(Tag("IP"), 0, 0);
        role.Add(_ipKey, 1, 0);
        role.Add(_ipRole, 2, 0);
        role.Add(Tag("OOP"), 0, 1);
        role.Add(_oopKey, 1, 1);
        role.Add(_oopRole, 2, 1);

        // The bar gets the same tap action as the league badge, so both open the league spread.
        ToolTipProperties.SetText(_caBar, "Our best here today (green), with this window's now targets (blue), our own projected once fully familiar with the position (gold), and the youth targets projected the same way (violet), against the league's best. Click for every club");
        Tap(_caBar, () =>
        {
            if (Slot is { } slot && LeagueSpreadCommand is { } command && command.CanExecute(slot)) command.Execute(slot);
        });

        // Header row for the stat columns: column 0 stays empty and column 4 carries no caption,
        // while the IP, OOP and ability captions sit in columns 1 to 3.
        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(32)),
                new ColumnDefinition(new GridLength(32)),
                new ColumnDefinition(new GridLength(SquadPitchRow.AbilityWidth(32))),
                new ColumnDefinition(new GridLength(17)),
            },
            ColumnSpacing = 6,
            Padding = new Thickness(6, 0),
        };
        var ip = Caption("IP");
        var oop = Caption("OOP");
        ToolTipProperties.SetText(ip, "Role fit in possession");
        ToolTipProperties.SetText(oop, "Role fit out of possession");
        _abilityCaption.HorizontalTextAlignment = TextAlignment.End;
        _abilityCaption.Margin = new Thickness(0, 0, 8, 0);
        columns.Add(ip, 1, 0);
        columns.Add(oop, 2, 0);
        columns.Add(_abilityCaption, 3, 0);

        var nowBand = new VerticalStackLayout { Spacing = 3 };
        // The squad's own rows are added before the target rows, which places them above the
        // targets; targets are built with the placeholder flag set.
        AddRows(nowBand, _nowRows, false);
        AddRows(nowBand, _nowTargetRows, true);
        AddRows(_youthBand, _youthRows, false);
        AddRows(_youthBand, _youthTargetRows, true);

        // The chevron and the eyebrow share one tappable header, so a click anywhere along it folds the youth rows.
        var youthHeader = new HorizontalStackLayout { Spacing = 5, BackgroundColor = Colors.Transparent, Children = { _youthChevron, Eyebrow("Youth") } };
        ToolTipProperties.SetText(youthHeader, "Show or hide the youth rows");
        Tap(youthHeader, () =>
        {
            // The fold state lives only in the band's IsVisible, so a new slot does not reopen a
            // folded band.
            _youthBand.IsVisible = !_youthBand.IsVisible;
            _youthChevron.Text = _youthBand.IsVisible ? "\uEA5F" : "\uEA61";
        });

        Content = new ContentView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    role,
                    _caBar,
                    new BoxView { HeightRequest = 1, Color = ThemeColors.LineSoft },
                    columns,
                    Eyebrow("First team"),
                    nowBand,
                    new BoxView { HeightRequest = 1, Color = ThemeColors.LineSoft, Margin = new Thickness(0, 2) },
                    youthHeader,
                    _youthBand,
                },
            },
        };
        // Needed because ColumnsProperty's callback does not fire for the default value.
        ApplyColumns(Columns);
    }

    /// <summary>
    /// Builds a fixed pair of rows and adds each row's view to the layout in order; the index order
    /// here is the order RefreshRows later binds entries in.
    /// </summary>
    private static void AddRows(Layout layout, List<SquadPitchRow> rows, bool placeholder)
    {
        for (var i = 0; i < 2; i++)
        {
            var row = new SquadPitchRow(true, placeholder, null);
            rows.Add(row);
            layout.Children.Add(row.View);
        }
    }

    private static Label Key() => new()
    {
        FontSize = 11,
        FontFamily = "Mono",
        CharacterSpacing = 0.6,
        TextColor = ThemeColors.AccentLight,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label RoleName() => new()
    {
        FontSize = 14,
        FontFamily = "InterSemiBold",
        TextColor = ThemeColors.TextHeading,
        LineBreakMode = LineBreakMode.TailTruncation,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label Tag(string text) => new()
    {
        Text = text,
        FontSize = 9,
        FontFamily = "Mono",
        CharacterSpacing = 0.8,
        TextColor = ThemeColors.LabelBlue,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label Caption(string text) => new()
    {
        Text = text,
        FontSize = 8.5,
        FontFamily = "Mono",
        CharacterSpacing = 0.8,
        TextColor = ThemeColors.LabelBlue,
        HorizontalTextAlignment = TextAlignment.Center,
        BackgroundColor = Colors.Transparent,
    };

    private static Label Eyebrow(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10,
        FontFamily = "Mono",
        CharacterSpacing = 1.0,
        TextColor = ThemeColors.LabelBlue,
        VerticalOptions = LayoutOptions.Center,
    };

    private static void Tap(View view, Action action)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// The caption shows only the first column's header, while the tooltip names both columns so
    /// the two colours of the ability figure can be read.
    /// </summary>
    private void ApplyColumns(SquadStatColumnPair columns)
    {
        _abilityCaption.Text = columns.First.Header;
        ToolTipProperties.SetText(_abilityCaption,
            columns.First.Name + " in green, rising to " + columns.Second.Name + " in amber");
    }

    /// <summary>
    /// Detaches from the old slot before attaching to the new one; otherwise a replaced slot and
    /// its entries would go on queuing rebuilds for this view.
    /// </summary>
    private static void OnSlotChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (SquadSlotFullView)bindable;
        if (oldValue is SquadSlot oldSlot)
        {
            oldSlot.PropertyChanged -= view.OnSlotPropertyChanged;
            // Entry handlers are attached one by one, so entries that arrive later are picked up
            // only through the target collections watched below.
            foreach (var entry in oldSlot.AllEntries) entry.PropertyChanged -= view.OnEntryPropertyChanged;
            oldSlot.TransferEntries.CollectionChanged -= view.OnTargetsChanged;
            oldSlot.YouthTargetEntries.CollectionChanged -= view.OnTargetsChanged;
        }
        if (newValue is SquadSlot newSlot)
        {
            newSlot.PropertyChanged += view.OnSlotPropertyChanged;
            foreach (var entry in newSlot.AllEntries) entry.PropertyChanged += view.OnEntryPropertyChanged;
            newSlot.TransferEntries.CollectionChanged += view.OnTargetsChanged;
            newSlot.YouthTargetEntries.CollectionChanged += view.OnTargetsChanged;
        }
        // Runs at once rather than through QueueRows, so a newly set slot is drawn in the same
        // call.
        view.RefreshAll();
    }

    /// <summary>
    /// Keeps the per-entry subscriptions in step with the target collections, then queues one row
    /// pass for the change.
    /// </summary>
    private void OnTargetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems or OldItems is null when the change carries no items of that kind, as on a
        // removal; the empty fallback skips the loop.
        foreach (var added in e.NewItems?.OfType<SquadSlotEntry>() ?? [])
            added.PropertyChanged += OnEntryPropertyChanged;
        foreach (var removed in e.OldItems?.OfType<SquadSlotEntry>() ?? [])
            removed.PropertyChanged -= OnEntryPropertyChanged;
        QueueRows();
    }

    /// <summary>Coalesces the rebuilds that a burst of entry and target changes would each trigger. They become one pass
    /// dispatched to the UI thread. When there is no dispatcher, or dispatching fails, the pass runs at once.</summary>
    private void QueueRows()
    {
        // Example: three entries change their Combined score in one burst. The first call sets the
        // flag and dispatches; the second and third return here, so RefreshRows runs once.
        if (_rowsQueued) return;
        _rowsQueued = true;
        // A missing dispatcher, or a Dispatch that returns false, runs the pass right away so no
        // change is lost.
        if (Dispatcher is not { } dispatcher || !dispatcher.Dispatch(RunQueuedRows))
            RunQueuedRows();
    }

    private void RunQueuedRows()
    {
        // The flag is cleared before the rebuild, so a change raised during RefreshRows queues a
        // new pass rather than being dropped.
        _rowsQueued = false;
        RefreshRows();
    }

    private void OnSlotPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these slot properties feed the header; any other slot change is ignored here.
        if (e.PropertyName is nameof(SquadSlot.CaBar) or nameof(SquadSlot.LeagueSpreads)
            or nameof(SquadSlot.SelectedInPossessionRole) or nameof(SquadSlot.SelectedOutOfPossessionRole)
            or nameof(SquadSlot.InPossessionPositionTypeName) or nameof(SquadSlot.OutOfPossessionPositionTypeName))
            RefreshHead();
    }

    private void OnEntryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Combined is the score the rows are sorted on, so its change can reorder them. Player, IsProspect and
        // IsRetraining change what a row shows. A null or empty name means everything changed.
        if (e.PropertyName is nameof(SquadSlotEntry.Combined) or nameof(SquadSlotEntry.Player)
            or nameof(SquadSlotEntry.IsProspect) or nameof(SquadSlotEntry.IsRetraining) or null or "")
            QueueRows();
    }

    private void RefreshAll()
    {
        // The header goes first, then the rows.
        RefreshHead();
        RefreshRows();
    }

    private void RefreshHead()
    {
        var slot = Slot;
        // With no slot, the labels, bar and badge keep whatever they last showed.
        if (slot is null) return;
        _ipKey.Text = slot.PositionFor(ScoringPhase.InPossession).Key;
        _ipRole.Text = slot.RoleLabelFor(ScoringPhase.InPossession);
        _oopKey.Text = slot.PositionFor(ScoringPhase.OutOfPossession).Key;
        _oopRole.Text = slot.RoleLabelFor(ScoringPhase.OutOfPossession);
        // All seven bar values are copied before the bar is shown, so it never appears with stale
        // figures from an earlier slot.
        if (slot.CaBar is { } ca)
        {
            _caBar.Min = ca.Min;
            _caBar.Max = ca.Max;
            _caBar.Current = ca.Current;
            _caBar.Projected = ca.Projected;
            _caBar.Planned = ca.Planned;
            _caBar.ProjectedTarget = ca.ProjectedTarget;
            _caBar.LeagueBest = ca.LeagueBest;
            _caBar.IsVisible = true;
        }
        else _caBar.IsVisible = false;

        // The badge uses the in-possession spread only and shows the top entry's EffectiveCa
        // formatted by that spread's Figure.
        if (slot.LeagueSpreadFor(ScoringPhase.InPossession) is { } league)
        {
            _leagueTop.Text = league.Figure(league.Top.EffectiveCa);
            _leagueBadge.IsVisible = true;
        }
        else _leagueBadge.IsVisible = false;
    }

    /// <summary>
    /// Binds each fixed row to the entry at the same index in its list, or to null past the list's
    /// end.
    /// </summary>
    private void RefreshRows()
    {
        var slot = Slot;
        if (slot is null) return;
        // Example: NowEntries holds one entry, so row 0 shows it and row 1 is bound to null; a
        // third entry would get no row.
        for (var i = 0; i < _nowRows.Count; i++)
            _nowRows[i].Bind(i < slot.NowEntries.Count ? slot.NowEntries[i] : null, this, withFutureSeasonColumn: false);
        for (var i = 0; i < _youthRows.Count; i++)
            _youthRows[i].Bind(i < slot.NextEntries.Count ? slot.NextEntries[i] : null, this, withFutureSeasonColumn: false);
        for (var i = 0; i < _nowTargetRows.Count; i++)
            _nowTargetRows[i].Bind(i < slot.TransferEntries.Count ? slot.TransferEntries[i] : null, this, withFutureSeasonColumn: false);
        for (var i = 0; i < _youthTargetRows.Count; i++)
            _youthTargetRows[i].Bind(i < slot.YouthTargetEntries.Count ? slot.YouthTargetEntries[i] : null, this, withFutureSeasonColumn: false);
    }
}
