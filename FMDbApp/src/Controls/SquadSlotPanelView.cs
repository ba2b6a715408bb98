/*
 * Builds, in code, a fixed-width pitch tile for one squad slot and keeps it in step with the bound
 * SquadSlot. Slot, Phase and Columns are bindable properties, and each runs a static change
 * callback that leads to a refresh method. Setting Slot moves the collection and property
 * subscriptions from the old slot to the new one, then runs RefreshAll. Later slot and entry
 * notifications go to RefreshDisplay, which rebinds the two now rows, recolours the border and
 * recounts the footer. Gestures never change the slot directly: taps and drops run the bound
 * commands, and the header grip raises drag events for the page.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// As the ISquadRowHost, this view passes itself to every SquadPitchRow.Bind call, and it answers
/// that interface's layout and remove-row questions.
/// </summary>
public sealed class SquadSlotPanelView : ContentView, ISquadRowHost
{
    /// <summary>
    /// Fixed widths of the FIT, CA and actions columns at the end of a pitch row.
    /// </summary>
    private const double PitchFitWidth = 28;
    /// <summary>
    /// Besides sizing the CA column, this width is the height of the header grip and the league
    /// badge, so both line up with the row figures.
    /// </summary>
    private const double PitchCaWidth = 26;
    private const double ActionsWidth = 16;

    /// <summary>
    /// Setting Slot runs OnSlotChanged, which must unhook the previous slot before it hooks the new
    /// one, so that a detached slot no longer refreshes this tile.
    /// </summary>
    public static readonly BindableProperty SlotProperty = BindableProperty.Create(
        nameof(Slot), typeof(SquadSlot), typeof(SquadSlotPanelView), null, BindingMode.OneWay,
        propertyChanged: OnSlotChanged);

    /// <summary>
    /// Defaults to "IP". RefreshRoleLabel compares it with the exact strings "IP" and "OOP", so any
    /// other value leaves both phase tags muted and both role rows at full opacity.
    /// </summary>
    public static readonly BindableProperty PhaseProperty = BindableProperty.Create(
        nameof(Phase), typeof(string), typeof(SquadSlotPanelView), "IP", BindingMode.OneWay,
        propertyChanged: OnPhaseChanged);

    /// <summary>
    /// Defaults to SquadStatColumns.Default. A change to a non-null pair rewrites the caption texts
    /// and tooltips through ApplyColumns.
    /// </summary>
    public static readonly BindableProperty ColumnsProperty = BindableProperty.Create(
        nameof(Columns), typeof(SquadStatColumnPair), typeof(SquadSlotPanelView), SquadStatColumns.Default, BindingMode.OneWay,
        propertyChanged: OnColumnsChanged);

    public SquadSlot? Slot
    {
        get => (SquadSlot?)GetValue(SlotProperty);
        set => SetValue(SlotProperty, value);
    }

    public string Phase
    {
        get => (string)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }

    public SquadStatColumnPair Columns
    {
        get => (SquadStatColumnPair)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// Raised with true when the pointer enters the league badge or the CA bar, and with false when
    /// it leaves either one.
    /// </summary>
    public event EventHandler<bool>? SummaryHoverChanged;

    public static readonly BindableProperty AssignCommandProperty = BindableProperty.Create(
        nameof(AssignCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    public static readonly BindableProperty OpenPlayerCommandProperty = BindableProperty.Create(
        nameof(OpenPlayerCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    public static readonly BindableProperty ClearEntryCommandProperty = BindableProperty.Create(
        nameof(ClearEntryCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    public static readonly BindableProperty ToggleProspectCommandProperty = BindableProperty.Create(
        nameof(ToggleProspectCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    public static readonly BindableProperty ToggleFutureSeasonCommandProperty = BindableProperty.Create(
        nameof(ToggleFutureSeasonCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    /// <summary>Pitch rows offer no remove action.</summary>
    public bool CanRemoveRow(SquadSlotEntry entry) => false;

    /// <summary>
    /// Runs with the slot as its parameter when the role button is tapped. Its CanExecute result
    /// also decides whether the role tooltip ends with the click hint.
    /// </summary>
    public static readonly BindableProperty EditRoleCommandProperty = BindableProperty.Create(
        nameof(EditRoleCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    /// <summary>
    /// Runs with the slot as its parameter when the league badge is tapped, if CanExecute allows
    /// it.
    /// </summary>
    public static readonly BindableProperty LeagueSpreadCommandProperty = BindableProperty.Create(
        nameof(LeagueSpreadCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    /// <summary>
    /// Receives a SquadSlotMove, built from the current drag, when a player dragged from another
    /// slot is dropped on the tile.
    /// </summary>
    public static readonly BindableProperty DropPlayerCommandProperty = BindableProperty.Create(
        nameof(DropPlayerCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    /// <summary>
    /// Runs with the slot through OpenSlot, which either now row or the footer's expand chip can
    /// trigger.
    /// </summary>
    public static readonly BindableProperty SelectCommandProperty = BindableProperty.Create(
        nameof(SelectCommand), typeof(ICommand), typeof(SquadSlotPanelView));

    public ICommand? AssignCommand
    {
        get => (ICommand?)GetValue(AssignCommandProperty);
        set => SetValue(AssignCommandProperty, value);
    }

    public ICommand? OpenPlayerCommand
    {
        get => (ICommand?)GetValue(OpenPlayerCommandProperty);
        set => SetValue(OpenPlayerCommandProperty, value);
    }

    public ICommand? ClearEntryCommand
    {
        get => (ICommand?)GetValue(ClearEntryCommandProperty);
        set => SetValue(ClearEntryCommandProperty, value);
    }

    public ICommand? ToggleProspectCommand
    {
        get => (ICommand?)GetValue(ToggleProspectCommandProperty);
        set => SetValue(ToggleProspectCommandProperty, value);
    }

    public ICommand? ToggleFutureSeasonCommand
    {
        get => (ICommand?)GetValue(ToggleFutureSeasonCommandProperty);
        set => SetValue(ToggleFutureSeasonCommandProperty, value);
    }

    public ICommand? EditRoleCommand
    {
        get => (ICommand?)GetValue(EditRoleCommandProperty);
        set => SetValue(EditRoleCommandProperty, value);
    }

    public ICommand? LeagueSpreadCommand
    {
        get => (ICommand?)GetValue(LeagueSpreadCommandProperty);
        set => SetValue(LeagueSpreadCommandProperty, value);
    }

    public ICommand? DropPlayerCommand
    {
        get => (ICommand?)GetValue(DropPlayerCommandProperty);
        set => SetValue(DropPlayerCommandProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    /// <summary>
    /// Whether this panel is the selected one.
    /// </summary>
    private bool _isSelected;
    private readonly Label _positionKeyLabel;
    private readonly Label _roleNameLabel;
    private readonly Label _column1HeaderLabel;
    private readonly Label _column2HeaderLabel;
    private readonly Grid _header;
    private readonly Border _roleButton;
    private readonly Border _leagueBadge;
    private readonly CaBarView _caBar;
    private readonly Label _youthLabel;
    private readonly Label _leagueTopLabel;
    private readonly Border _frame;
    /// <summary>
    /// The hover, drop-target and dragging flags below are read only by RefreshFrame to pick the
    /// border colour.
    /// </summary>
    private bool _isHovered;
    private bool _isDropTarget;
    private bool _isDragging;
    /// <summary>
    /// BuildRows fills this with exactly two rows during construction, and RefreshDisplay rebinds
    /// them by index on every refresh.
    /// </summary>
    private readonly List<SquadPitchRow> _nowRows = [];
    private readonly Label _oopTagLabel;
    private readonly Label _ipTagLabel;
    private readonly Label _oopKeyLabel;
    private readonly Label _oopRoleLabel;
    /// <summary>
    /// Every grid that BuildRow returns is appended here.
    /// </summary>
    private readonly List<Grid> _rowGrids = [];
    private readonly Label _abilityCaption;
    private readonly Label _targetsLabel;
    private readonly Label _targetsCaption;
    private readonly Label _youthCaption;
    private readonly Label _shadowKeyLabel;
    private readonly Label _shadowRoleLabel;
    private readonly Label _shadowPhaseLabel;
    private readonly Border _shadow;
    private readonly Label _targetNowCount;
    private readonly Label _targetFutureCount;
    private readonly Label _monitorNowCount;
    private readonly Label _monitorFutureCount;

    /// <summary>
    /// Builds the whole visual tree once. Every later refresh only changes text, colours, opacity,
    /// tooltips and visibility on the stored labels and borders; it never rebuilds the tree.
    /// </summary>
    public SquadSlotPanelView()
    {
        // The four footer counts are created first and start with no text; RefreshFooter fills
        // them through SetCount.
        _targetNowCount = FooterCount();
        _targetFutureCount = FooterCount();
        _monitorNowCount = FooterCount();
        _monitorFutureCount = FooterCount();
        /// <summary>
        /// The drag grip in the header: the only part of the header that starts a drag.
        /// </summary>
        var gripLabel = new Label
        {
            Text = "\uEC01",
            FontFamily = "TablerIcons",
            FontSize = 13,
            TextColor = ThemeColors.TextMoreMuted,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        // The grip wraps the icon in a padded, transparent content view, so that the whole padded
        // area takes the pan and hover gestures, not just the glyph.
        var grip = new ContentView
        {
            Padding = new Thickness(5, 2, 3, 2),
            HeightRequest = PitchCaWidth,
            VerticalOptions = LayoutOptions.Start,
            // A transparent background still catches the pointer.
            BackgroundColor = Colors.Transparent,
            Content = gripLabel,
        };
        // The pan recognizer is attached only to the grip. A press on the role button therefore
        // counts as a tap, not the start of a drag.
        var header = new PanGestureRecognizer();
        header.PanUpdated += OnHeaderPanUpdated;
        grip.GestureRecognizers.Add(header);
        // The grip icon brightens from TextMoreMuted to TextMuted while the pointer is over it.
        var gripHover = new PointerGestureRecognizer();
        gripHover.PointerEntered += (_, _) => gripLabel.TextColor = ThemeColors.TextMuted;
        gripHover.PointerExited += (_, _) => gripLabel.TextColor = ThemeColors.TextMoreMuted;
        grip.GestureRecognizers.Add(gripHover);
        // The in-possession position key, shown in row 0 of the identity grid; _oopKeyLabel is its
        // out-of-possession twin in row 1.
        _positionKeyLabel = new Label
        {
            FontSize = 9,
            FontFamily = "Mono",
            CharacterSpacing = 0.6,
            TextColor = ThemeColors.AccentLight,
            VerticalOptions = LayoutOptions.Center,
        };
        _roleNameLabel = new Label
        {
            FontSize = 10.5,
            TextColor = ThemeColors.TextMuted,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        // The fixed "IP" and "OOP" tags. RefreshRoleLabel lights one of them according to Phase.
        _ipTagLabel = PhaseTag("IP");
        _oopTagLabel = PhaseTag("OOP");
        _oopKeyLabel = new Label
        {
            FontSize = 9,
            FontFamily = "Mono",
            CharacterSpacing = 0.6,
            TextColor = ThemeColors.AccentLight,
            VerticalOptions = LayoutOptions.Center,
        };
        _oopRoleLabel = new Label
        {
            FontSize = 10.5,
            TextColor = ThemeColors.TextMuted,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        // Two rows, one per phase. Each row has a 22-wide tag column, an auto-width key column and
        // a star-width role name that truncates at its tail.
        var identity = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(22)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 5,
            RowSpacing = 1,
            Padding = new Thickness(6, 3),
            BackgroundColor = ThemeColors.Surface2,
        };
        identity.Add(_ipTagLabel, 0, 0);
        identity.Add(_positionKeyLabel, 1, 0);
        identity.Add(_roleNameLabel, 2, 0);
        identity.Add(_oopTagLabel, 0, 1);
        identity.Add(_oopKeyLabel, 1, 1);
        identity.Add(_oopRoleLabel, 2, 1);
        /// <summary>
        /// The role pair, drawn as a button that opens the role editor.
        /// </summary>
        _roleButton = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
            Stroke = ThemeColors.LineSoft,
            StrokeThickness = 1,
            Padding = 0,
            Content = identity,
        };
        // Does nothing unless a slot is bound, EditRoleCommand is set and its CanExecute accepts
        // the slot.
        var identityTap = new TapGestureRecognizer();
        identityTap.Tapped += (_, _) =>
        {
            if (Slot is { } slot && EditRoleCommand is { } command && command.CanExecute(slot))
            {
                command.Execute(slot);
            }
        };
        _roleButton.GestureRecognizers.Add(identityTap);
        // The role button's border turns AccentEdge on hover and returns to LineSoft on exit.
        var identityHover = new PointerGestureRecognizer();
        identityHover.PointerEntered += (_, _) => _roleButton.Stroke = ThemeColors.AccentEdge;
        identityHover.PointerExited += (_, _) => _roleButton.Stroke = ThemeColors.LineSoft;
        _roleButton.GestureRecognizers.Add(identityHover);
        _leagueTopLabel = new Label
        {
            FontSize = 9.5,
            FontFamily = "Mono",
            TextColor = ThemeColors.TextMuted,
            VerticalOptions = LayoutOptions.Center,
        };
        // Starts hidden; RefreshLeagueBadge is the only place that sets its visibility after
        // construction.
        _leagueBadge = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
            Stroke = ThemeColors.LineSoft,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(5, 0, 6, 0),
            HeightRequest = PitchCaWidth,
            VerticalOptions = LayoutOptions.Start,
            IsVisible = false,
            Content = new HorizontalStackLayout
            {
                Spacing = 3,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = "\uEB45", FontFamily = "TablerIcons", FontSize = 10, TextColor = ThemeColors.Gold, VerticalOptions = LayoutOptions.Center },
                    _leagueTopLabel,
                },
            },
        };
        // Follows the same guard as the role tap: a bound slot, a set LeagueSpreadCommand and a
        // CanExecute that accepts the slot.
        var badgeTap = new TapGestureRecognizer();
        badgeTap.Tapped += (_, _) =>
        {
            if (Slot is { } slot && LeagueSpreadCommand is { } command && command.CanExecute(slot))
            {
                command.Execute(slot);
            }
        };
        _leagueBadge.GestureRecognizers.Add(badgeTap);
        // Besides highlighting the badge border, hover is reported to the page through
        // SummaryHoverChanged.
        var badgeHover = new PointerGestureRecognizer();
        badgeHover.PointerEntered += (_, _) =>
        {
            _leagueBadge.Stroke = ThemeColors.AccentEdge;
            SummaryHoverChanged?.Invoke(this, true);
        };
        badgeHover.PointerExited += (_, _) =>
        {
            _leagueBadge.Stroke = ThemeColors.LineSoft;
            SummaryHoverChanged?.Invoke(this, false);
        };
        _leagueBadge.GestureRecognizers.Add(badgeHover);
        /// <summary>
        /// The header: the role button takes the width, the grip sits at the end.
        /// </summary>
        var headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 4,
        };
        // The role button goes in star column 0 and the grip in auto column 2; this code places
        // nothing in column 1.
        _header = headerRow;
        Grid.SetColumn(_roleButton, 0);
        Grid.SetColumn(grip, 2);
        _header.Add(_roleButton);
        _header.Add(grip);
        /// <summary>
        /// The column captions, renamed with the chosen stat columns.
        /// </summary>
        _column1HeaderLabel = ColumnCaption(string.Empty, TextAlignment.End);
        _column2HeaderLabel = ColumnCaption(string.Empty, TextAlignment.End);
        /// <summary>
        /// The caption of the ability column.
        /// </summary>
        _abilityCaption = ColumnCaption(string.Empty, TextAlignment.Center);
        // These four footer labels are created with the same helpers as the rest of the footer,
        // but the grid below is built only from the headings, sub-captions, counts, rule and chip.
        _targetsLabel = FooterValue();
        _youthLabel = FooterValue();
        _targetsCaption = FooterCaption("Targets");
        _youthCaption = FooterCaption("Youth");
        // Six columns: target Now and Future, a 1-wide rule, monitoring Now and Future, then an
        // auto column for the expand chip. Three auto rows carry the heading, the sub-caption and
        // the count.
        var footerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 4,
            RowSpacing = 0,
            Padding = new Thickness(2, 4, 0, 1),
            BackgroundColor = Colors.Transparent,
        };
        var targetsHeading = FooterHeading("Targets");
        var monitoringHeading = FooterHeading("Monitoring");
        // Each heading spans its pair of count columns, so "TARGETS" centres over columns 0 and 1
        // and "MONITORING" over columns 3 and 4.
        footerGrid.Add(targetsHeading, 0, 0);
        footerGrid.SetColumnSpan(targetsHeading, 2);
        footerGrid.Add(monitoringHeading, 3, 0);
        footerGrid.SetColumnSpan(monitoringHeading, 2);
        footerGrid.Add(FooterSub("Now"), 0, 1);
        footerGrid.Add(FooterSub("Future"), 1, 1);
        footerGrid.Add(FooterSub("Now"), 3, 1);
        footerGrid.Add(FooterSub("Future"), 4, 1);
        footerGrid.Add(_targetNowCount, 0, 2);
        footerGrid.Add(_targetFutureCount, 1, 2);
        footerGrid.Add(_monitorNowCount, 3, 2);
        footerGrid.Add(_monitorFutureCount, 4, 2);
        // The vertical rule sits in the 1-wide column 2 and spans all three rows, splitting the
        // footer into its two halves.
        var footerRule = new BoxView { WidthRequest = 1, Color = ThemeColors.LineSoft, Margin = new Thickness(0, 2) };
        footerGrid.Add(footerRule, 2, 0);
        footerGrid.SetRowSpan(footerRule, 3);
        // The tooltips state which collection each count is read from; RefreshFooter must stay
        // consistent with them.
        ToolTipProperties.SetText(_targetNowCount, "Now targets: players in the slot's now target rows");
        ToolTipProperties.SetText(_targetFutureCount, "Future targets: players in the slot's youth target rows");
        ToolTipProperties.SetText(_monitorNowCount, "Monitored for now: starred in Scouting on the Now tab");
        ToolTipProperties.SetText(_monitorFutureCount, "Monitored for the future: starred in Scouting on the Youth tab");
        /// <summary>
        /// The expand chip at the footer's end opens the slot's profile.
        /// </summary>
        var expand = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Stroke = ThemeColors.LineSoft,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(5, 3),
            VerticalOptions = LayoutOptions.End,
            Content = new Label
            {
                Text = "\uEA28",
                FontFamily = "TablerIcons",
                FontSize = 15,
                TextColor = ThemeColors.AccentLight,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };
        ToolTipProperties.SetText(expand, "Open the tactical profile: every figure, its youth, targets and shortlist");
        var expandTap = new TapGestureRecognizer();
        // The chip goes through OpenSlot, so it runs SelectCommand under the same guard as a tap
        // on a row.
        expandTap.Tapped += (_, _) => OpenSlot();
        expand.GestureRecognizers.Add(expandTap);
        var expandHover = new PointerGestureRecognizer();
        expandHover.PointerEntered += (_, _) => expand.Stroke = ThemeColors.AccentEdge;
        expandHover.PointerExited += (_, _) => expand.Stroke = ThemeColors.LineSoft;
        expand.GestureRecognizers.Add(expandHover);
        // The chip sits in column 5 and spans rows 1 and 2, which lines it up with the
        // sub-captions and counts and leaves the heading row free.
        footerGrid.Add(expand, 5, 1);
        footerGrid.SetRowSpan(expand, 2);
        // Hidden until RefreshCaBar finds a CA bar on the bound slot.
        _caBar = new CaBarView
        {
            Margin = new Thickness(2, 3, 2, 2),
            IsVisible = false,
        };
        // Hovering the CA bar raises SummaryHoverChanged in the same way as hovering the league
        // badge.
        var caHover = new PointerGestureRecognizer();
        caHover.PointerEntered += (_, _) => SummaryHoverChanged?.Invoke(this, true);
        caHover.PointerExited += (_, _) => SummaryHoverChanged?.Invoke(this, false);
        _caBar.GestureRecognizers.Add(caHover);
        // Top to bottom: header, caption row, the two now rows, a 1-high divider, then the footer.
        var body = new VerticalStackLayout { Spacing = 5 };
        body.Add(_header);
        body.Add(BuildCaptions());
        body.Add(BuildRows(_nowRows));
        body.Add(new BoxView { HeightRequest = 1, Color = ThemeColors.LineSoft, Margin = new Thickness(0, 2, 0, 0) });
        body.Add(footerGrid);
        /// <summary>
        /// The formation tile, with its own target and monitoring counts in the footer.
        /// </summary>
        _frame = new Border
        {
            WidthRequest = 236,
            Padding = new Thickness(9, 7),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
            BackgroundColor = ThemeColors.Surface.WithAlpha(0.94f),
            Stroke = ThemeColors.Line,
            ZIndex = 1,
            Content = body,
        };
        /// <summary>
        /// The opposite phase's role, shown as a ledger under the tile.
        /// </summary>
        _shadowPhaseLabel = new Label
        {
            FontSize = 8,
            FontFamily = "Mono",
            CharacterSpacing = 0.8,
            TextColor = ThemeColors.TextMoreMuted,
            VerticalOptions = LayoutOptions.Center,
        };
        _shadowKeyLabel = new Label
        {
            FontSize = 9.5,
            FontFamily = "InterSemiBold",
            TextColor = ThemeColors.TextMuted,
            VerticalOptions = LayoutOptions.Center,
        };
        _shadowRoleLabel = new Label
        {
            FontSize = 9.5,
            TextColor = ThemeColors.TextMoreMuted,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        // The negative top margin of -9 pulls the ledger up under the tile, and ZIndex 1 on the
        // frame keeps the tile drawn on top. The top padding of 11 keeps the ledger text below the
        // overlap, and only the bottom corners are rounded.
        _shadow = new Border
        {
            Margin = new Thickness(10, -9, 10, 0),
            Padding = new Thickness(8, 11, 8, 4),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 8, 8) },
            Stroke = ThemeColors.TextMoreMuted,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            BackgroundColor = ThemeColors.Surface.WithAlpha(0.72f),
            Content = new HorizontalStackLayout
            {
                Spacing = 5,
                Children =
                {
                    _shadowPhaseLabel,
                    _shadowKeyLabel,
                    _shadowRoleLabel,
                },
            },
            IsVisible = false,
        };
        // The frame and the ledger are stacked with no spacing, so the overlap comes only from the
        // ledger's negative margin.
        var pitchBody = new VerticalStackLayout { Spacing = 0 };
        pitchBody.Add(_frame);
        pitchBody.Add(_shadow);
        Content = pitchBody;
        // Hover is tracked on the frame only, so the pointer over the ledger does not light the
        // tile.
        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => { _isHovered = true; RefreshFrame(); };
        pointer.PointerExited += (_, _) => { _isHovered = false; RefreshFrame(); };
        _frame.GestureRecognizers.Add(pointer);
        // Both the drop handling and the highlight belong to the frame. SquadPlayerDrag.Current
        // supplies the dragged player, because the drag event arguments are not read.
        var drop = new DropGestureRecognizer { AllowDrop = true };
        drop.DragOver += (_, e) =>
        {
            // A drag is accepted only when one is in progress, a slot is bound, and the source
            // slot is a different instance. For example, dragging a player out of this same slot
            // over it yields None and no highlight.
            if (SquadPlayerDrag.Current is { } dragged && Slot is { } slot && !ReferenceEquals(dragged.From, slot))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                _isDropTarget = true;
            }
            else
            {
                e.AcceptedOperation = DataPackageOperation.None;
                _isDropTarget = false;
            }

            RefreshFrame();
        };
        // Leaving the tile clears the drop highlight right away, without waiting for a drop.
        drop.DragLeave += (_, _) => { _isDropTarget = false; RefreshFrame(); };
        drop.Drop += (_, _) =>
        {
            // The highlight is cleared before the conditions are checked again, so it goes off
            // even when the drop runs no command.
            _isDropTarget = false;
            RefreshFrame();
            if (SquadPlayerDrag.Current is { } dragged && Slot is { } slot && !ReferenceEquals(dragged.From, slot)
                && DropPlayerCommand is { } command)
            {
                // The move carries the source slot, the player's UniqueId, this slot as the
                // target, and the tier the drag started from.
                var move = new SquadSlotMove(dragged.From, dragged.UniqueId, slot, dragged.Tier);
                if (command.CanExecute(move))
                {
                    command.Execute(move);
                }
            }
        };
        _frame.GestureRecognizers.Add(drop);
        // A bindable property's change callback does not run for its default value, so the
        // constructor applies the default columns itself.
        ApplyColumns(Columns);
    }

    /// <summary>
    /// Set by the owner. The equality guard skips a redraw when the value does not change.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            RefreshFrame();
        }
    }

    /// <summary>
    /// Set by the owner while this tile is being moved. It forces the accent border just as
    /// selection does.
    /// </summary>
    public bool IsDragging
    {
        get => _isDragging;
        set
        {
            if (_isDragging == value) return;
            _isDragging = value;
            RefreshFrame();
        }
    }

    /// <summary>
    /// The grip's drag, reported to the page.
    /// </summary>
    public event EventHandler? DragStarted;
    /// <summary>
    /// Carries TotalX and TotalY, which are the offset from where the pan started, not from the
    /// previous update. Both Completed and Canceled end the drag with DragCompleted.
    /// </summary>
    public event EventHandler<Point>? DragDelta;
    public event EventHandler? DragCompleted;

    /// <summary>
    /// Priority order: dragging, selected or drop target gives AccentLight; otherwise a slot whose
    /// now position is covered gives RagGood; otherwise hover gives AccentEdge; otherwise Line. For
    /// example, a covered slot under the pointer stays RagGood, but the same slot as a drop target
    /// turns AccentLight.
    /// </summary>
    private void RefreshFrame()
    {
        _frame.Stroke = _isDragging || _isSelected || _isDropTarget
            ? ThemeColors.AccentLight
            : (Slot?.IsNowCovered == true
                ? ThemeColors.RagGood
                : _isHovered ? ThemeColors.AccentEdge : ThemeColors.Line);
    }

    /// <summary>
    /// The two now rows of the panel; a row opens the slot.
    /// </summary>
    private View BuildRows(List<SquadPitchRow> rows)
    {
        // Always builds exactly two rows. Each row is created with both flags false and is given
        // OpenSlot as its callback.
        var stack = new VerticalStackLayout { Spacing = 1 };
        for (var n = 0; n < 2; n++)
        {
            var row = new SquadPitchRow(false, false, OpenSlot);
            rows.Add(row);
            stack.Add(row.View);
        }

        return stack;
    }

    /// <summary>
    /// The caption row: the FIT caption with its tooltip, then the ability caption.
    /// </summary>
    private View BuildCaptions()
    {
        // The FIT caption goes in the 32-wide middle column; the ability caption goes in a column
        // sized by SquadPitchRow.AbilityWidth(32).
        var fitCaption = ColumnCaption("FIT", TextAlignment.Center);
        ToolTipProperties.SetText(fitCaption, "Role fit, in and out of possession averaged, familiarity included");
        // The ability caption is created centred, but here it is switched to end alignment with a
        // 6-wide right margin.
        _abilityCaption.HorizontalTextAlignment = TextAlignment.End;
        _abilityCaption.Margin = new Thickness(0, 0, 6, 0);
        var captionGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(32)),
                new ColumnDefinition(new GridLength(SquadPitchRow.AbilityWidth(32))),
            },
            ColumnSpacing = 6,
            Margin = new Thickness(0, 1, 0, -3),
        };
        captionGrid.Add(fitCaption, 1, 0);
        captionGrid.Add(_abilityCaption, 2, 0);
        return captionGrid;
    }

    /// <summary>
    /// Opens the slot's profile, from a row or from the expand chip.
    /// </summary>
    private void OpenSlot()
    {
        // Runs SelectCommand with the slot only when a slot is bound and CanExecute accepts it;
        // otherwise the tap does nothing.
        if (Slot is { } slot && SelectCommand is { } command && command.CanExecute(slot))
        {
            command.Execute(slot);
        }
    }

    /// <summary>
    /// Small mono tags, muted by default; RefreshRoleLabel recolours them by phase.
    /// </summary>
    private static Label PhaseTag(string text) => new()
    {
        Text = text,
        FontSize = 7.5,
        FontFamily = "Mono",
        CharacterSpacing = 0.6,
        TextColor = ThemeColors.TextMoreMuted,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label ColumnCaption(string text, TextAlignment alignment) => new()
    {
        Text = text,
        FontSize = 8,
        FontFamily = "Mono",
        CharacterSpacing = 0.8,
        TextColor = ThemeColors.LabelBlue,
        HorizontalTextAlignment = alignment,
        BackgroundColor = Colors.Transparent,
    };

    /// <summary>
    /// A null text becomes an empty caption, and any other text is upper-cased with invariant
    /// culture.
    /// </summary>
    private static Label SmallCaption(string text) => new()
    {
        Text = (text ?? string.Empty).ToUpperInvariant(),
        FontSize = 8,
        FontFamily = "Mono",
        TextColor = ThemeColors.LabelBlue,
        CharacterSpacing = 1,
    };

    /// <summary>The five-column grid a pitch row runs on: name, age, the two stat columns and the actions.</summary>
    public Grid BuildRow(View name, View age, View column1, View column2, View actions)
    {
        // The age column has a width of 0, so the age view takes no width. The fixed columns use
        // 28 + 26 + 16 plus four gaps of 4, or 86 in total, and the name gets whatever width
        // remains.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(0)),
                new ColumnDefinition(new GridLength(PitchFitWidth)),
                new ColumnDefinition(new GridLength(PitchCaWidth)),
                new ColumnDefinition(new GridLength(ActionsWidth)),
            },
            ColumnSpacing = 4,
        };
        Grid.SetColumn(name, 0);
        Grid.SetColumn(age, 1);
        Grid.SetColumn(column1, 2);
        Grid.SetColumn(column2, 3);
        Grid.SetColumn(actions, 4);
        grid.Add(name);
        grid.Add(age);
        grid.Add(column1);
        grid.Add(column2);
        grid.Add(actions);
        // Each grid is recorded in _rowGrids before it is returned to the caller.
        _rowGrids.Add(grid);
        return grid;
    }

    /// <summary>
    /// Header is the short text shown and Name is the long text used in tooltips. For example, a
    /// pair named A and B gives the ability caption the tooltip "A in green, rising to B in amber".
    /// </summary>
    private void ApplyColumns(SquadStatColumnPair columns)
    {
        _column1HeaderLabel.Text = columns.First.Header;
        _column2HeaderLabel.Text = columns.Second.Header;
        /// <summary>
        /// The tooltip carries the long name behind the short one.
        /// </summary>
        ToolTipProperties.SetText(_column1HeaderLabel, columns.First.Name);
        ToolTipProperties.SetText(_column2HeaderLabel, columns.Second.Name);
        /// <summary>
        /// The ability caption shows the first column's header; its tooltip names both columns.
        /// </summary>
        _abilityCaption.Text = columns.First.Header;
        ToolTipProperties.SetText(_abilityCaption, $"{columns.First.Name} in green, rising to {columns.Second.Name} in amber");
    }

    /// <summary>
    /// Moves the subscriptions from the old slot to the new one and refreshes the panel.
    /// </summary>
    private static void OnSlotChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // The callback is static because bindable property callbacks receive the owning object as
        // a parameter.
        if (bindable is not SquadSlotPanelView view)
        {
            return;
        }

        // The handlers come off the same four collections and the same entries that were hooked
        // when this slot was attached.
        if (oldValue is SquadSlot oldSlot)
        {
            oldSlot.NowMonitoring.CollectionChanged -= view.OnFollowedChanged;
            oldSlot.YouthMonitoring.CollectionChanged -= view.OnFollowedChanged;
            oldSlot.TransferEntries.CollectionChanged -= view.OnFollowedChanged;
            oldSlot.YouthTargetEntries.CollectionChanged -= view.OnFollowedChanged;
            oldSlot.PropertyChanged -= view.OnSlotPropertyChanged;
            // Entry-level subscriptions cover the now entries and the transfer entries, so a
            // change to a player or a combined score in either one redraws the rows.
            foreach (var entry in oldSlot.NowEntries.Concat(oldSlot.TransferEntries))
            {
                entry.PropertyChanged -= view.OnEntryPropertyChanged;
            }
        }

        if (newValue is SquadSlot newSlot)
        {
            newSlot.NowMonitoring.CollectionChanged += view.OnFollowedChanged;
            newSlot.YouthMonitoring.CollectionChanged += view.OnFollowedChanged;
            newSlot.TransferEntries.CollectionChanged += view.OnFollowedChanged;
            newSlot.YouthTargetEntries.CollectionChanged += view.OnFollowedChanged;
            newSlot.PropertyChanged += view.OnSlotPropertyChanged;
            foreach (var entry in newSlot.NowEntries.Concat(newSlot.TransferEntries))
            {
                entry.PropertyChanged += view.OnEntryPropertyChanged;
            }
        }

        // RefreshAll runs even when the new value is null, so the CA bar and the role labels react
        // to clearing the slot.
        view.RefreshAll();
    }

    private static void OnPhaseChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is SquadSlotPanelView view)
        {
            view.RefreshRoleLabel();
        }
    }

    private static void OnColumnsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // A null new value fails the pattern match and leaves the previous captions in place.
        if (bindable is SquadSlotPanelView view && newValue is SquadStatColumnPair pair)
        {
            view.ApplyColumns(pair);
        }
    }

    private void OnFollowedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        /// <summary>
        /// Entries that leave drop their subscription; arriving transfer entries get one.
        /// </summary>
        foreach (var old in (e.OldItems ?? Array.Empty<object>()).OfType<SquadSlotEntry>())
        {
            // Any SquadSlotEntry that leaves any of the four watched collections loses its
            // handler. On a Reset notification OldItems is null, so this loop does nothing.
            old.PropertyChanged -= OnEntryPropertyChanged;
        }

        foreach (var neu in (e.NewItems ?? Array.Empty<object>()).OfType<SquadSlotEntry>())
        {
            // Only transfer entries that are not youth targets get a handler, which matches the
            // transfer entries hooked in OnSlotChanged.
            if (neu.IsTransfer && !neu.IsYouthTarget)
            {
                neu.PropertyChanged += OnEntryPropertyChanged;
            }
        }

        // Every add, remove or move in the watched collections redraws the rows and recounts the
        // footer.
        RefreshDisplay();
    }

    /// <summary>
    /// Refreshes the part of the card that the changed slot property feeds.
    /// </summary>
    private void OnSlotPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored, so they cause no redraw.
        switch (e.PropertyName)
        {
            case nameof(SquadSlot.InPossessionPositionTypeName):
            case nameof(SquadSlot.OutOfPossessionPositionTypeName):
            case nameof(SquadSlot.SelectedInPossessionRole):
            case nameof(SquadSlot.SelectedOutOfPossessionRole):
                RefreshRoleLabel();
                break;
            case nameof(SquadSlot.LeagueSpreads):
                RefreshLeagueBadge();
                break;
            case nameof(SquadSlot.CaBar):
                RefreshCaBar();
                break;
            case nameof(SquadSlot.TargetSummary):
                RefreshDisplay();
                break;
            case nameof(SquadSlot.YouthText):
                RefreshFooter();
                break;
        }
    }

    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that all properties changed, so it also redraws the
        // rows.
        if (e.PropertyName is nameof(SquadSlotEntry.Combined) or nameof(SquadSlotEntry.Player) or null or "")
        {
            RefreshDisplay();
        }
    }

    private void OnHeaderPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                DragStarted?.Invoke(this, EventArgs.Empty);
                break;
            case GestureStatus.Running:
                DragDelta?.Invoke(this, new Point(e.TotalX, e.TotalY));
                break;
            case GestureStatus.Completed or GestureStatus.Canceled:
                DragCompleted?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// RefreshRoleLabel also refreshes the league badge, and RefreshDisplay also recolours the
    /// frame and recounts the footer, so these three calls cover every part of the tile.
    /// </summary>
    private void RefreshAll()
    {
        RefreshCaBar();
        RefreshRoleLabel();
        RefreshDisplay();
    }

    /// <summary>
    /// Fills the in- and out-of-possession role rows, the shadow ledger and the role button's tooltip.
    /// </summary>
    private void RefreshRoleLabel()
    {
        // With no slot, only the in-possession key, the role name and the role button tooltip are
        // cleared before returning.
        if (Slot is not { } slot)
        {
            _positionKeyLabel.Text = string.Empty;
            _roleNameLabel.Text = string.Empty;
            ToolTipProperties.SetText(_roleButton, null);
            return;
        }

        _positionKeyLabel.Text = slot.PositionFor(ScoringPhase.InPossession).Key;
        _roleNameLabel.Text = slot.RoleLabelFor(ScoringPhase.InPossession);
        _oopKeyLabel.Text = slot.PositionFor(ScoringPhase.OutOfPossession).Key;
        _oopRoleLabel.Text = slot.RoleLabelFor(ScoringPhase.OutOfPossession);
        /// <summary>
        /// The active phase's tag is lit and its role row shown at full strength; the other is dimmed.
        /// </summary>
        _ipTagLabel.TextColor = Phase == "IP" ? ThemeColors.AccentLight : ThemeColors.TextMoreMuted;
        _oopTagLabel.TextColor = Phase == "OOP" ? ThemeColors.AccentLight : ThemeColors.TextMoreMuted;
        // For example, with Phase "OOP" the IP tag is muted, the OOP tag is lit, the IP row drops
        // to 0.45 opacity and the OOP row stays at 1. With "IP" the reverse applies.
        _positionKeyLabel.Opacity = _roleNameLabel.Opacity = Phase == "OOP" ? 0.45 : 1;
        _oopKeyLabel.Opacity = _oopRoleLabel.Opacity = Phase != "IP" ? 1 : 0.45;
        // The ledger phase is fixed to out of possession here, so the ledger always shows "OOP"
        // with that phase's key and role.
        ScoringPhase shadowPhase = ScoringPhase.OutOfPossession;
        _shadowPhaseLabel.Text = shadowPhase == ScoringPhase.InPossession ? "IP" : "OOP";
        _shadowKeyLabel.Text = slot.PositionFor(shadowPhase).Key;
        _shadowRoleLabel.Text = slot.RoleLabelFor(shadowPhase);
        ToolTipProperties.SetText(
            _shadow,
            $"{(shadowPhase == ScoringPhase.InPossession ? "In possession" : "Out of possession")}: "
            + $"{slot.RoleTitleFor(shadowPhase)}. Switch phase at the top to rate the players in this role");
        // A command that is missing or refuses the slot counts as not editable, and then the
        // "Click to change" line is left off.
        var editable = EditRoleCommand?.CanExecute(slot) == true;
        ToolTipProperties.SetText(
            _roleButton,
            $"In possession: {slot.RoleTitleFor(ScoringPhase.InPossession)}\nOut of possession: {slot.RoleTitleFor(ScoringPhase.OutOfPossession)}" + (editable ? "\nClick to change" : string.Empty));
        RefreshLeagueBadge();
    }

    /// <summary>
    /// A caption label for the footer.
    /// </summary>
    private static Label FooterCaption(string text) => new()
    {
        Text = text,
        FontSize = 9.5,
        TextColor = ThemeColors.TextMuted,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label FooterValue() => new()
    {
        FontSize = 10,
        FontFamily = "InterSemiBold",
        TextColor = ThemeColors.TextMoreMuted,
        VerticalOptions = LayoutOptions.Center,
        LineBreakMode = LineBreakMode.TailTruncation,
    };

    private void RefreshCaBar()
    {
        // The bar is hidden and its tooltip cleared when either the slot or its CaBar is null.
        var bar = Slot?.CaBar;
        if (bar is null)
        {
            _caBar.IsVisible = false;
            ToolTipProperties.SetText(_caBar, null);
            return;
        }

        // All seven values are copied onto the view before it is shown, so the bar never appears
        // with stale figures.
        _caBar.Min = bar.Min;
        _caBar.Max = bar.Max;
        _caBar.Current = bar.Current;
        _caBar.Projected = bar.Projected;
        _caBar.Planned = bar.Planned;
        _caBar.ProjectedTarget = bar.ProjectedTarget;
        _caBar.LeagueBest = bar.LeagueBest;
        _caBar.IsVisible = true;
    }

    private void RefreshLeagueBadge()
    {
        /// <summary>
        /// The league badge stays hidden.
        /// </summary>
        _leagueBadge.IsVisible = false;
        // The badge tooltip is cleared together with the visibility, so no old tooltip remains.
        ToolTipProperties.SetText(_leagueBadge, null);
    }

    private void RefreshDisplay()
    {
        // With no slot, the rows, border and footer are left as they were.
        if (Slot is not { } slot)
        {
            return;
        }

        /// <summary>
        /// Empty now rows are filled with the slot's targets, highest current ability first.
        /// </summary>
        var queued = new Queue<SquadSlotEntry>(slot.TransferEntries
            .Where(e => e.Player is not null && e.Combined is not null)
            .OrderByDescending(e => e.Combined!.Ability.Max(a => a.Now) ?? int.MinValue));
        // For example, suppose NowEntries holds a player in position 0 and an empty entry in
        // position 1, and the targets are A (best now 140) and B (best now 150). Row 0 shows its
        // own player and row 1 shows B as a target. Targets whose abilities have no now value sort
        // last, through int.MinValue.
        for (var n = 0; n < _nowRows.Count; n++)
        {
            // A NowEntries list shorter than the two rows gives a null entry for the missing
            // positions.
            var entry = n < slot.NowEntries.Count ? slot.NowEntries[n] : null;
            // Each target is dequeued once, so no target fills two rows.
            if (entry?.Player is null && queued.Count > 0)
            {
                _nowRows[n].Bind(queued.Dequeue(), this, asTarget: true);
            }
            else
            {
                // When no targets are left, the entry is bound as it is, even if it is null or has
                // no player.
                _nowRows[n].Bind(entry, this, asTarget: false);
            }
        }

        // The border and footer are refreshed last, so both reflect the slot after the rows have
        // been rebound.
        RefreshFrame();
        RefreshFooter();
    }

    private void RefreshFooter()
    {
        if (Slot is not { } slot)
        {
            return;
        }

        // Target counts include only entries that have a player, while the monitoring counts are
        // the raw collection sizes.
        SetCount(_targetNowCount, slot.TransferEntries.Count(e => e.Player is not null));
        SetCount(_targetFutureCount, slot.YouthTargetEntries.Count(e => e.Player is not null));
        SetCount(_monitorNowCount, slot.NowMonitoring.Count);
        SetCount(_monitorFutureCount, slot.YouthMonitoring.Count);
    }

    /// <summary>
    /// Formats with the current culture and colours the label green for any positive count; a count
    /// of zero stays muted.
    /// </summary>
    internal static void SetCount(Label label, int n)
    {
        label.Text = n.ToString(CultureInfo.CurrentCulture);
        label.TextColor = n > 0 ? ThemeColors.Green : ThemeColors.TextMoreMuted;
    }

    /// <summary>The label for one of the footer's counts.</summary>
    private static Label FooterCount() => new()
    {
        FontSize = 12,
        FontFamily = "InterSemiBold",
        HorizontalTextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// Heads each half of the two-half footer: the set this side counts, so the half is read
    /// as a unit rather than as two loose sub-labels above the numbers.
    /// </summary>
    private static Label FooterHeading(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 8,
        FontFamily = "Mono",
        CharacterSpacing = 0.8,
        TextColor = ThemeColors.LabelBlue,
        HorizontalTextAlignment = TextAlignment.Center,
    };

    /// <summary>
    /// The muted "Now" and "Future" sub-captions that sit under each footer heading.
    /// </summary>
    private static Label FooterSub(string text) => new()
    {
        Text = text,
        FontSize = 9,
        TextColor = ThemeColors.TextMoreMuted,
        HorizontalTextAlignment = TextAlignment.Center,
    };
}
