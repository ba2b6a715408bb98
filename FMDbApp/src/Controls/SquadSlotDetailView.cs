/*
 * Shows one squad slot's detail: a header with the profile name, in- and out-of-possession
 * positions and a league-best badge, the profile's filter chips split by tier, two fixed Now and
 * Youth depth rows, and rebuildable target and monitoring bands. Setting Slot moves event handlers
 * from the old slot to the new one, and every later change is queued as Redo flags and repainted
 * in one dispatched pass. RefreshAll runs the header, then the chips, then the target rebuild,
 * which in turn rebuilds monitoring and rebinds every row. Drags record their origin in
 * SquadPlayerDrag.Current, and drops are accepted only from this same slot before going to
 * DropTargetCommand. Every grid built by BuildRow is tracked, so ApplyColumns can resize the stat
 * columns in place.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using FMDbApp.Popups;
using IxreVia.Contracts;
using IxreVia.ViewModels;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Controls;

/// <summary>
/// The selected position's detail — Now / Youth depth rows plus its transfer
/// targets and monitored players, with filters copyable from other positions.
/// </summary>
public sealed class SquadSlotDetailView : ContentView, ISquadRowHost
{
    // Row widths, named so the set block's padding and every row stay in step.
    private const double AgeWidth = 20;
    /// <summary>
    /// Besides the actions column of BuildRow rows, this width is also the frame's horizontal
    /// padding and the last column of monitor rows, so changing it moves all three together.
    /// </summary>
    private const double ActionsWidth = 16;

    private readonly Label _eyebrow;
    private readonly Label _title;
    private readonly Label _inPossession;
    private readonly Label _outOfPossession;
    private readonly Label _leagueLabel;
    private readonly Border _leagueBadge;
    private readonly FlexLayout _sharedChips;
    private readonly FlexLayout _nowChips;
    private readonly FlexLayout _youthChips;
    private readonly Label _depthCaption;
    private readonly Label _column1Caption;
    private readonly Label _column2Caption;
    /// <summary>
    /// Exactly two rows, created once by Band and rebound by index in RefreshRows to the slot's
    /// NowEntries.
    /// </summary>
    private readonly List<SquadEntryRow> _nowRows;
    /// <summary>
    /// Exactly two rows, created once by Band and rebound by index to the slot's NextEntries.
    /// </summary>
    private readonly List<SquadEntryRow> _youthRows;
    private readonly VerticalStackLayout _nowTargetRows;
    private readonly VerticalStackLayout _youthTargetRows;
    /// <summary>
    /// Rebuilt on every RebuildTargetRows: Now targets first, then Youth targets. RefreshRows
    /// relies on this order when it binds them against the concatenated lists.
    /// </summary>
    private readonly List<SquadEntryRow> _targetRows;
    private readonly VerticalStackLayout _nowMonitorRows;
    private readonly VerticalStackLayout _youthMonitorRows;
    /// <summary>
    /// The profile's full chip list from the last RefreshProfile, handed to the filters popup when
    /// the filters block is tapped.
    /// </summary>
    private IReadOnlyList<ProfileFilterChip> _chips;
    /// <summary>
    /// Every grid made by BuildRow, so ApplyColumns can resize columns 2 and 3. RebuildTargetRows
    /// removes the views of discarded target rows from it.
    /// </summary>
    private readonly List<Grid> _rowGrids;
    private readonly VerticalStackLayout _depth;
    /// <summary>
    /// The four band fields are set in the constructor and kept so ApplyScoutingSide can move the
    /// same views into the two-column shortlist.
    /// </summary>
    private View? _nowTargetBand;
    private View? _youthTargetBand;
    private View? _nowMonitorBand;
    private View? _youthMonitorBand;
    /// <summary>
    /// Null until the first switch to the scouting side. Once set, the bands have already been
    /// moved and are not moved again.
    /// </summary>
    private Grid? _shortlist;
    /// <summary>
    /// Kept so ApplyScoutingSide can drop or restore the card's stroke, background and padding.
    /// </summary>
    private Border? _frame;

    /// <summary>
    /// Changes go through OnSlotChanged, which unhooks the old slot, hooks the new one and shows or
    /// hides the whole view.
    /// </summary>
    public static readonly BindableProperty SlotProperty =
        BindableProperty.Create(nameof(Slot), typeof(SquadSlot), typeof(SquadSlotDetailView), null,
            BindingMode.OneWay, propertyChanged: OnSlotChanged);

    /// <summary>
    /// Only the exact string "IP" means in possession (see CurrentPhase). Any change repaints
    /// everything, because the depth caption, the league badge and the rows all depend on the
    /// phase.
    /// </summary>
    public static readonly BindableProperty PhaseProperty =
        BindableProperty.Create(nameof(Phase), typeof(string), typeof(SquadSlotDetailView), "IP",
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((SquadSlotDetailView)b).RefreshAll());

    /// <summary>
    /// A change only updates the captions and the column widths of the tracked grids. Row contents
    /// are not rebound here.
    /// </summary>
    public static readonly BindableProperty ColumnsProperty =
        BindableProperty.Create(nameof(Columns), typeof(SquadStatColumnPair), typeof(SquadSlotDetailView),
            SquadStatColumns.Default, BindingMode.OneWay,
            propertyChanged: (b, _, v) => ((SquadSlotDetailView)b).ApplyColumns((SquadStatColumnPair)v));

    /// <summary>
    /// On the scouting side the squad-only parts hide, and targets and
    /// monitoring sit side by side.
    /// </summary>
    public static readonly BindableProperty IsScoutingSideProperty =
        BindableProperty.Create(nameof(IsScoutingSide), typeof(bool), typeof(SquadSlotDetailView), false,
            BindingMode.OneWay,
            propertyChanged: (b, _, v) => ((SquadSlotDetailView)b).ApplyScoutingSide((bool)v));

    /// <summary>
    /// When set, monitoring rows are ordered by SquadPlannerViewModel.BestFirst and gain the price
    /// and ring figures. Any change rebuilds everything so the existing rows pick this up.
    /// </summary>
    public static readonly BindableProperty FiguresForProperty =
        BindableProperty.Create(nameof(FiguresFor), typeof(Func<SquadSlot, SquadPlannerPlayer, ProfileTier,
            SquadCombinedFigures>), typeof(SquadSlotDetailView), null, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SquadSlotDetailView)b).RefreshAll());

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

    public bool IsScoutingSide
    {
        get => (bool)GetValue(IsScoutingSideProperty);
        set => SetValue(IsScoutingSideProperty, value);
    }

    /// <summary>
    /// Each call toggles the squad-only views and restyles the frame. The band move happens at most
    /// once: after _shortlist is set, later calls only change visibility and styling.
    /// </summary>
    private void ApplyScoutingSide(bool scouting)
    {
        foreach (var view in _squadOnly)
            view.IsVisible = !scouting;
        // The null check on the bands keeps the move from running before the constructor has built
        // them.
        if (scouting && _shortlist is null && _nowTargetBand is not null)
        {
            // Re-parent the four bands into two columns — targets and
            // monitoring side by side. Same views: the bound rows keep working
            // wherever they end up.
            var bands = new[] { _nowTargetBand, _youthTargetBand, _nowMonitorBand, _youthMonitorBand };
            // A view can have only one parent, so each band leaves _depth before it is added to a
            // shortlist column.
            foreach (var band in bands)
                _depth.Children.Remove(band);
            // Star and 2 Star split the width 1:2 after spacing. For example, 900 wide minus 24
            // spacing leaves 876, giving 292 for targets and 584 for monitoring.
            _shortlist = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(2, GridUnitType.Star)) }, ColumnSpacing = 24 };
            _shortlist.Add(new VerticalStackLayout
                {
                    Spacing = 8,
                    Children = { Eyebrow("Targets"), _nowTargetBand, _youthTargetBand },
                },
                column: 0);
            _shortlist.Add(new VerticalStackLayout
                {
                    Spacing = 8,
                    Children = { Eyebrow("Monitoring"), _nowMonitorBand, _youthMonitorBand },
                },
                column: 1);
            // Appended after the squad-only views, which are hidden on this side, so the shortlist
            // sits directly under the filters.
            _depth.Children.Add(_shortlist);
        }

        if (_frame is not null)
        {
            // Scouting rides its own surface; only the set block keeps the card.
            _frame.Stroke = scouting ? Colors.Transparent : ThemeColors.LineSoft;
            _frame.BackgroundColor = scouting ? Colors.Transparent : ThemeColors.Surface;
            // Off the scouting side, the padding goes back to the constructor's ActionsWidth by
            // 14, so the set block keeps its alignment.
            _frame.Padding = scouting ? new Thickness(0) : new Thickness(ActionsWidth, 14);
        }
        // Repaints so RefreshHead can apply the badge rule for this side and the rows rebind under
        // the new layout.
        RefreshAll();
    }

    public Func<SquadSlot, SquadPlannerPlayer, ProfileTier, SquadCombinedFigures>? FiguresFor
    {
        get => (Func<SquadSlot, SquadPlannerPlayer, ProfileTier, SquadCombinedFigures>?)GetValue(FiguresForProperty);
        set => SetValue(FiguresForProperty, value);
    }

    public ICommand? CopyFromCommand
    {
        get => (ICommand?)GetValue(CopyFromCommandProperty);
        set => SetValue(CopyFromCommandProperty, value);
    }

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

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public ICommand? OpenInScoutingCommand
    {
        get => (ICommand?)GetValue(OpenInScoutingCommandProperty);
        set => SetValue(OpenInScoutingCommandProperty, value);
    }

    public ICommand? DropTargetCommand
    {
        get => (ICommand?)GetValue(DropTargetCommandProperty);
        set => SetValue(DropTargetCommandProperty, value);
    }

    public ICommand? StopMonitoringCommand
    {
        get => (ICommand?)GetValue(StopMonitoringCommandProperty);
        set => SetValue(StopMonitoringCommandProperty, value);
    }

    public ICommand? OpenMonitoredCommand
    {
        get => (ICommand?)GetValue(OpenMonitoredCommandProperty);
        set => SetValue(OpenMonitoredCommandProperty, value);
    }

    public ICommand? CopyMonitoredCommand
    {
        get => (ICommand?)GetValue(CopyMonitoredCommandProperty);
        set => SetValue(CopyMonitoredCommandProperty, value);
    }

    public ICommand? LeagueSpreadCommand
    {
        get => (ICommand?)GetValue(LeagueSpreadCommandProperty);
        set => SetValue(LeagueSpreadCommandProperty, value);
    }

    /// <summary>
    /// Creates a plain command property with no change callback. The tap lambdas read the command
    /// at the moment of the tap, so rebinding a command needs no rebuild.
    /// </summary>
    private static BindableProperty Command(string name) =>
        BindableProperty.Create(name, typeof(ICommand), typeof(SquadSlotDetailView), null, BindingMode.OneWay);

    public static readonly BindableProperty CopyFromCommandProperty = Command(nameof(CopyFromCommand));
    public static readonly BindableProperty AssignCommandProperty = Command(nameof(AssignCommand));
    public static readonly BindableProperty OpenPlayerCommandProperty = Command(nameof(OpenPlayerCommand));
    public static readonly BindableProperty ClearEntryCommandProperty = Command(nameof(ClearEntryCommand));
    public static readonly BindableProperty ToggleProspectCommandProperty = Command(nameof(ToggleProspectCommand));
    public static readonly BindableProperty ToggleFutureSeasonCommandProperty = Command(nameof(ToggleFutureSeasonCommand));
    public static readonly BindableProperty CloseCommandProperty = Command(nameof(CloseCommand));
    public static readonly BindableProperty OpenInScoutingCommandProperty = Command(nameof(OpenInScoutingCommand));
    public static readonly BindableProperty DropTargetCommandProperty = Command(nameof(DropTargetCommand));
    public static readonly BindableProperty StopMonitoringCommandProperty = Command(nameof(StopMonitoringCommand));
    public static readonly BindableProperty OpenMonitoredCommandProperty = Command(nameof(OpenMonitoredCommand));
    public static readonly BindableProperty CopyMonitoredCommandProperty = Command(nameof(CopyMonitoredCommand));
    public static readonly BindableProperty LeagueSpreadCommandProperty = Command(nameof(LeagueSpreadCommand));

    /// <summary>
    /// A tier label's text and colours.
    /// </summary>
    internal sealed record Tier(string Text, Color Background, Color Foreground);

    /// <summary>
    /// These tier styles feed TierRow in the constructor. They are internal so other views can
    /// build matching tier rows.
    /// </summary>
    internal static readonly Tier SharedTier = new("NOW + YOUTH", ThemeColors.Surface3, ThemeColors.TextPrimary);
    internal static readonly Tier NowTier = new("NOW", ThemeColors.AccentTint, ThemeColors.AccentChipText);
    internal static readonly Tier YouthTier = new("YOUTH",
        Color.FromArgb("#243ECF8E"), Color.FromArgb("#BDEBD3"));

    /// <summary>
    /// Builds the whole view tree once. Fields are filled before their first use: _squadOnly must
    /// exist before SquadOnly is called, and _rowGrids before BuildRow.
    /// </summary>
    public SquadSlotDetailView()
    {
        _eyebrow = Eyebrow(string.Empty);
        _title = new Label { FontSize = 19, FontFamily = "InterSemiBold", TextColor = ThemeColors.TextHeading };
        _inPossession = new Label { FontSize = 12, TextColor = ThemeColors.TextPrimary, VerticalOptions = LayoutOptions.Center };
        _outOfPossession = new Label { FontSize = 12, TextColor = ThemeColors.TextMuted, VerticalOptions = LayoutOptions.Center };
        _leagueLabel = new Label { FontSize = 11, TextColor = ThemeColors.TextMuted, VerticalOptions = LayoutOptions.Center };
        _sharedChips = Chips();
        _nowChips = Chips();
        _youthChips = Chips();
        _depthCaption = Eyebrow("Depth");
        _column1Caption = Caption(TextAlignment.End);
        _column2Caption = Caption(TextAlignment.End);
        _nowRows = [];
        _youthRows = [];
        _nowTargetRows = new VerticalStackLayout { Spacing = 2 };
        _youthTargetRows = new VerticalStackLayout { Spacing = 2 };
        _targetRows = [];
        _nowMonitorRows = new VerticalStackLayout { Spacing = 1 };
        _youthMonitorRows = new VerticalStackLayout { Spacing = 1 };
        _chips = [];
        _rowGrids = [];
        // _squadOnly is declared further down, but only this assignment matters. It runs before
        // the first SquadOnly call in the header.
        _squadOnly = [];
        _depth = new VerticalStackLayout { Spacing = 6 };

        // The league-best badge; tapping it opens the league's spread.
        var legend = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Stroke = ThemeColors.LineSoft,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(8, 3),
            IsVisible = false,
            HorizontalOptions = LayoutOptions.End,
            Content = new HorizontalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label { Text = "\uEB45", FontFamily = "TablerIcons", FontSize = 11, TextColor = ThemeColors.Gold, VerticalOptions = LayoutOptions.Center },
                    _leagueLabel,
                },
            },
        };
        // The badge starts hidden. RefreshHead shows it only when the slot has a league spread for
        // the current phase and the view is not on the scouting side.
        _leagueBadge = legend;
        // Run skips the command while Slot is null, so a tap with no slot does nothing.
        Tap(_leagueBadge, () => Run(LeagueSpreadCommand, Slot));


        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
        };
        // The IP and OOP lines are registered as squad-only, so the scouting side keeps only the
        // eyebrow and title in the header.
        header.Add(new VerticalStackLayout { Spacing = 2, Children = { _eyebrow, _title, SquadOnly(new HorizontalStackLayout { Spacing = 6, Children = { PhaseTag("IP", false), _inPossession } }), SquadOnly(new HorizontalStackLayout { Spacing = 6, Children = { PhaseTag("OOP", true), _outOfPossession } }) } });
        var copyFrom = new Button
        {
            Text = "Copy from",
            FontSize = 12,
            Padding = new Thickness(12, 5),
            BackgroundColor = ThemeColors.Surface2,
            TextColor = ThemeColors.TextPrimary,
            BorderColor = ThemeColors.Line,
            BorderWidth = 1,
            CornerRadius = 8,
            HorizontalOptions = LayoutOptions.End,
        };
        ToolTipProperties.SetText(copyFrom,
            "Copy another profile's filters into this one: now, youth or both. This profile keeps its own effective CA and role fit minimums");
        copyFrom.Clicked += (_, _) => Run(CopyFromCommand, Slot);
        // Column 1 is the Auto column, so the button and badge take their natural width and the
        // title stack gets the rest.
        header.Add(new VerticalStackLayout { Spacing = 8, Children = { copyFrom, _leagueBadge } }, column: 1);

        var filters = new VerticalStackLayout
        {
            Spacing = 7,
            Children =
            {
                Eyebrow("Looking for"),
                TierRow(SharedTier, _sharedChips),
                TierRow(NowTier, _nowChips),
                TierRow(YouthTier, _youthChips),
            },
        };
        // A tap lists every chip of the slot's profile in the filters popup.
        Tap(filters, () => { if (Slot is { } slot) _ = Shell.Current?.CurrentPage.ShowPopupAsync(new SquadProfileFiltersPopup(slot.ProfileName, _chips)); });
        // Built through BuildRow so the header is tracked with the rows, and its captions stay
        // over the numbers when ApplyColumns changes widths. The transparent box fills the actions
        // track.
        var columnHeader = BuildRow(_depthCaption, Caption(TextAlignment.End, "Age"), _column1Caption, _column2Caption, new BoxView { Color = Colors.Transparent });
        // The band views are stored in fields because ApplyScoutingSide re-parents these exact
        // instances.
        _nowTargetBand = TargetBand("Now targets", _nowTargetRows);
        _youthTargetBand = TargetBand("Youth targets", _youthTargetRows);
        _nowMonitorBand = MonitorBand("Monitoring (Now)", _nowMonitorRows, ProfileTier.Now);
        _youthMonitorBand = MonitorBand("Monitoring (Youth)", _youthMonitorRows, ProfileTier.Youth);
        // Order in the depth stack: the column header, a divider, the two-row Now and Youth bands
        // (all squad-only), then the four shortlist bands.
        foreach (var view in new View[]
        {
            SquadOnly(columnHeader),
            SquadOnly(new BoxView { HeightRequest = 1, Color = ThemeColors.LineSoft }),
            SquadOnly(Band("Now", _nowRows, 2)),
            SquadOnly(Band("Youth", _youthRows, 2)),
            // Targets and monitoring each get their own compact band.
            _nowTargetBand,
            _youthTargetBand,
            _nowMonitorBand,
            _youthMonitorBand,
        })
            _depth.Children.Add(view);

        // The tab already names the position, so the shortlist has no search
        // panel of its own: it opens in Scouting, which owns Role fit, Profile
        // weighting, CA and the whole search controls.
        var openInScouting = new Button
        {
            Text = "Open in Scouting",
            FontSize = 12,
            Padding = new Thickness(14, 6),
            BackgroundColor = ThemeColors.Accent,
            TextColor = Colors.White,
            CornerRadius = 8,
        };
        openInScouting.Clicked += (_, _) => Run(OpenInScoutingCommand, Slot);
        var actions = new HorizontalStackLayout { Children = { openInScouting } };

        // The horizontal padding uses ActionsWidth, matching what ApplyScoutingSide restores when
        // leaving the scouting side.
        var frame = new Border
        {
            Padding = new Thickness(ActionsWidth, 14),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.LineSoft,
            BackgroundColor = ThemeColors.Surface,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { header, filters, new BoxView { HeightRequest = 1, Color = ThemeColors.LineSoft }, _depth, actions },
            },
        };
        _frame = frame;
        Content = frame;
        // Called directly because a bindable property's propertyChanged does not fire for its
        // default value, so the default columns would otherwise never be applied.
        ApplyColumns(Columns);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive: "IP" gives in possession, and anything else,
    /// including "ip" or null, gives out of possession.
    /// </summary>
    private ScoringPhase CurrentPhase => Phase == "IP" ? ScoringPhase.InPossession : ScoringPhase.OutOfPossession;

    // Views only the squad side shows; the scouting side hides them.
    private readonly List<View> _squadOnly;

    /// <summary>
    /// Records the view and returns it unchanged, so the view can be wrapped inline inside a
    /// collection initializer.
    /// </summary>
    private View SquadOnly(View view)
    {
        _squadOnly.Add(view);
        return view;
    }

    /// <summary>
    /// The text is upper-cased invariantly; for example, "Looking for" shows as "LOOKING FOR".
    /// </summary>
    private static Label Eyebrow(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10,
        FontFamily = "Mono",
        CharacterSpacing = 1,
        TextColor = ThemeColors.LabelBlue,
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label Caption(TextAlignment alignment, string text = "") => new()
    {
        Text = text,
        FontSize = 8.5,
        FontFamily = "Mono",
        CharacterSpacing = 0.8,
        TextColor = ThemeColors.LabelBlue,
        HorizontalTextAlignment = alignment,
        VerticalOptions = LayoutOptions.Center,
        BackgroundColor = Colors.Transparent,
    };

    internal static FlexLayout Chips() => new() { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row };

    /// <summary>
    /// Answers the ISquadRowHost question with false for every entry.
    /// </summary>
    public bool CanRemoveRow(SquadSlotEntry entry) => false;

    /// <summary>
    /// The dashed variant (OOP) has a dashed outline and no fill. The solid one (IP) has a tinted
    /// fill and no visible stroke.
    /// </summary>
    private static View PhaseTag(string text, bool dashed) => new Border
    {
        StrokeShape = new RoundRectangle { CornerRadius = 4 },
        Stroke = dashed ? ThemeColors.TextMoreMuted : Colors.Transparent,
        StrokeDashArray = dashed ? [2, 2] : null,
        BackgroundColor = dashed ? Colors.Transparent : ThemeColors.AccentTint,
        Padding = new Thickness(5, 1),
        VerticalOptions = LayoutOptions.Center,
        Content = new Label
        {
            Text = text,
            FontSize = 8.5,
            FontFamily = "Mono",
            TextColor = dashed ? ThemeColors.TextMuted : ThemeColors.AccentChipText,
        },
    };

    /// <summary>
    /// A tier label fixed beside its own chips — one row per tier so the label
    /// sits on the line its chips wrap to, not once for the whole block.
    /// </summary>
    internal static View TierRow(Tier tier, FlexLayout chips)
    {
        // Positional deconstruction of the Tier record, in declaration order.
        var (text, background, foreground) = tier;
        // The fixed 82 width makes all three tier labels the same size, so each chip column starts
        // at the same x.
        var label = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            StrokeThickness = 0,
            BackgroundColor = background,
            Padding = new Thickness(4, 2),
            WidthRequest = 82,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 3, 0, 0),
            Content = new Label
            {
                Text = text,
                FontSize = 8.5,
                FontFamily = "Mono",
                TextColor = foreground,
                HorizontalTextAlignment = TextAlignment.Center,
            },
        };
        // The label column is Auto and the chips take the Star column, so chips wrap within the
        // remaining width beside their own label.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        row.Add(label);
        row.Add(chips, column: 1);
        return row;
    }

    /// <summary>
    /// The right and bottom margins are what space neighbouring chips and wrapped lines apart
    /// inside the FlexLayout.
    /// </summary>
    internal static View Chip(string text) => new Border
    {
        StrokeShape = new RoundRectangle { CornerRadius = 10 },
        Stroke = ThemeColors.LineSoft,
        BackgroundColor = ThemeColors.Surface3,
        Padding = new Thickness(8, 2),
        Margin = new Thickness(0, 0, 5, 5),
        Content = new Label { Text = text, FontSize = 11, TextColor = ThemeColors.TextPrimary },
    };

    /// <summary>
    /// Adds count rows with this view as host and records them in rows. With count 2, RefreshRows
    /// can show at most the first two entries of a tier.
    /// </summary>
    private View Band(string caption, List<SquadEntryRow> rows, int count)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { Eyebrow(caption) },
        };
        for (var i = 0; i < count; i++)
        {
            var row = new SquadEntryRow(this, false);
            rows.Add(row);
            stack.Children.Add(row.View);
        }
        return stack;
    }

    /// <summary>
    /// Target rows are filled in later by RebuildTargetRows. This only wraps the rows stack under a
    /// gold caption.
    /// </summary>
    private static View TargetBand(string caption, VerticalStackLayout rows)
    {
        // Gold only on the caption; the rows underneath stay plain.
        var eyebrow = Eyebrow(caption);
        eyebrow.TextColor = ThemeColors.Gold;
        return new VerticalStackLayout
        {
            Spacing = 2,
            Children = { eyebrow, rows },
        };
    }

    /// <summary>
    /// The whole band is a drop target. A drop sends the player with a null entry and this band's
    /// tier, while a drop on a target row carries that row's entry.
    /// </summary>
    private View MonitorBand(string caption, VerticalStackLayout rows, ProfileTier tier)
    {
        var eyebrow = Eyebrow(caption);
        eyebrow.TextColor = ThemeColors.TextMuted;
        var band = new VerticalStackLayout
        {
            Spacing = 2,
            Padding = new Thickness(0, 2, 0, 4),
            BackgroundColor = Colors.Transparent,
            Children = { eyebrow, rows },
        };
        ToolTipProperties.SetText(eyebrow,
            "Starred in Scouting. Drag a player onto a target row to make him a target");
        // Dropping on the band hands the dragged player to the drop command
        // for this tier, with no target entry.
        var accepts = new DropGestureRecognizer { AllowDrop = true };
        // Accepting Copy is what lets the drop happen. The hover tint is cleared on leave and on
        // drop.
        accepts.DragOver += (_, e) =>
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            band.BackgroundColor = ThemeColors.RowHover;
        };
        accepts.DragLeave += (_, _) => band.BackgroundColor = Colors.Transparent;
        accepts.Drop += (_, e) =>
        {
            band.BackgroundColor = Colors.Transparent;
            // Dragged returns an id only for drags that started from this same slot, so drops from
            // other slots are ignored here.
            if (Slot is { } slot && Dragged(e) is { } id)
                Run(DropTargetCommand, new SquadTargetDrop(slot, id, null, tier));
        };
        band.GestureRecognizers.Add(accepts);
        return band;
    }

    /// <summary>
    /// Makes a row draggable as the given player and tier, from this slot.
    /// </summary>
    private void DragPlayer(View view, Func<long?> uniqueId, Func<ProfileTier> tier)
    {
        var drag = new DragGestureRecognizer { CanDrag = true };
        drag.DragStarting += (_, e) =>
        {
            if (uniqueId() is not { } id || Slot is not { } slot)
            {
                SquadPlayerDrag.Current = null;
                e.Cancel = true;
                return;
            }
            // The shared record lets any drop handler check where the drag came from. The data
            // package carries the id as invariant text.
            SquadPlayerDrag.Current = new SquadPlayerDrag.Dragged(id, slot, tier());
            e.Data.Text = id.ToString(CultureInfo.InvariantCulture);
        };
        // Cleared when the drag ends, so a later drop cannot read this drag's origin.
        drag.DropCompleted += (_, _) => SquadPlayerDrag.Current = null;
        view.GestureRecognizers.Add(drag);
    }

    /// <summary>
    /// The dragged player's id when the drag started from this slot.
    /// </summary>
    private long? Dragged(DropEventArgs e) =>
        SquadPlayerDrag.Current is { } drag && ReferenceEquals(drag.From, Slot)
            ? drag.UniqueId
            : null;

    /// <summary>
    /// A glyph label that runs action on tap, with its tooltip attached. It is right-aligned within
    /// its cell.
    /// </summary>
    private static View IconButton(string glyph, string tooltip, Action action)
    {
        var label = new Label
        {
            Text = glyph,
            FontFamily = "TablerIcons",
            FontSize = 14,
            TextColor = ThemeColors.TextMuted,
            Padding = new Thickness(6, 4),
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End,
        };
        ToolTipProperties.SetText(label, tooltip);
        Tap(label, action);
        return label;
    }

    private static void Tap(View view, Action action)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Does nothing when the command is null, when CanExecute returns false, or when the parameter
    /// is null, even if the command would accept null.
    /// </summary>
    private static void Run(ICommand? command, object? parameter)
    {
        if (parameter is not null && command?.CanExecute(parameter) == true)
            command.Execute(parameter);
    }

    /// <summary>
    /// A row the way the slot rows align: a 20pt age band between the name and
    /// the two stat columns, then the 16pt actions track — so every caption and
    /// number sits on the same vertical line as the row above it.
    /// </summary>
    public Grid BuildRow(View name, View age, View column1, View column2, View actions)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(AgeWidth),
                new ColumnDefinition(Columns.First.Width),
                new ColumnDefinition(Columns.Second.Width),
                new ColumnDefinition(ActionsWidth),
            },
            ColumnSpacing = 6,
        };
        grid.Add(name);
        grid.Add(age, column: 1);
        grid.Add(column1, column: 2);
        grid.Add(column2, column: 3);
        grid.Add(actions, column: 4);
        _rowGrids.Add(grid);
        return grid;
    }

    /// <summary>
    /// Only ColumnDefinitions 2 and 3 are rewritten, so every tracked grid must keep BuildRow's
    /// five-column layout.
    /// </summary>
    private void ApplyColumns(SquadStatColumnPair columns)
    {
        _column1Caption.Text = columns.First.Header;
        _column2Caption.Text = columns.Second.Header;
        ToolTipProperties.SetText(_column1Caption, columns.First.Name);
        ToolTipProperties.SetText(_column2Caption, columns.Second.Name);
        foreach (var grid in _rowGrids)
        {
            grid.ColumnDefinitions[2].Width = new GridLength(columns.First.Width);
            grid.ColumnDefinitions[3].Width = new GridLength(columns.Second.Width);
        }
    }

    /// <summary>
    /// Detaching first stops the old slot's events from queueing repaints of this view. A null slot
    /// hides the view, and the refresh returns early in each part that needs a slot.
    /// </summary>
    private static void OnSlotChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var view = (SquadSlotDetailView)bindable;
        if (oldValue is SquadSlot oldSlot)
            view.Detach(oldSlot);
        if (newValue is SquadSlot newSlot)
            view.Attach(newSlot);
        view.IsVisible = newValue is not null;
        view.RefreshAll();
    }

    /// <summary>
    /// Hooks the slot, its current Profile, both target lists, both monitoring lists and every
    /// entry in AllEntries. Detach must unhook this same set.
    /// </summary>
    private void Attach(SquadSlot slot)
    {
        slot.PropertyChanged += OnSlotPropertyChanged;
        slot.Profile.PropertyChanged += OnProfileChanged;
        slot.TransferEntries.CollectionChanged += OnTargetsChanged;
        slot.YouthTargetEntries.CollectionChanged += OnTargetsChanged;
        slot.NowMonitoring.CollectionChanged += OnMonitoringChanged;
        slot.YouthMonitoring.CollectionChanged += OnMonitoringChanged;
        foreach (var entry in slot.AllEntries)
            entry.PropertyChanged += OnEntryChanged;
    }

    /// <summary>
    /// Mirrors Attach against the slot's current Profile and AllEntries, so each handler is removed
    /// the same way it was added.
    /// </summary>
    private void Detach(SquadSlot slot)
    {
        slot.PropertyChanged -= OnSlotPropertyChanged;
        slot.Profile.PropertyChanged -= OnProfileChanged;
        slot.TransferEntries.CollectionChanged -= OnTargetsChanged;
        slot.YouthTargetEntries.CollectionChanged -= OnTargetsChanged;
        slot.NowMonitoring.CollectionChanged -= OnMonitoringChanged;
        slot.YouthMonitoring.CollectionChanged -= OnMonitoringChanged;
        foreach (var entry in slot.AllEntries)
            entry.PropertyChanged -= OnEntryChanged;
    }

    // Queued, so a burst of changes schedules one repaint after the burst;
    // nothing in the burst is lost.
    [Flags]
    private enum Redo { None, Rows = 1, Monitoring = 2, Targets = 4, Profile = 8, All = 16 }

    /// <summary>
    /// Pending repaint flags. None means no dispatch is scheduled, so the next Queue call schedules
    /// one.
    /// </summary>
    private Redo _queued;

    private void OnSlotPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Detach followed by Attach subscribes against the Profile the slot now holds. The entry
        // handlers are removed before being re-added, so they end up attached once.
        if (e.PropertyName == nameof(SquadSlot.Profile) && sender is SquadSlot slot)
        {
            // A swapped Profile needs its handlers moved across.
            Detach(slot);
            Attach(slot);
        }
        // Any slot property change repaints everything, since the header, chips and rows all read
        // from the slot.
        Queue(Redo.All);
    }

    private void OnProfileChanged(object? sender, PropertyChangedEventArgs e) => Queue(Redo.Profile);
    private void OnEntryChanged(object? sender, PropertyChangedEventArgs e) => Queue(Redo.Rows);
    private void OnMonitoringChanged(object? sender, NotifyCollectionChangedEventArgs e) => Queue(Redo.Monitoring);

    /// <summary>
    /// Only the first flag after idle schedules a pass; later ones are OR-ed in. For example, an
    /// entry change then a monitoring change give Rows|Monitoring (3) and one RunQueued. With no
    /// dispatcher, or if Dispatch refuses, the pass runs at once.
    /// </summary>
    private void Queue(Redo redo)
    {
        var first = _queued == Redo.None;
        _queued |= redo;
        if (!first)
            return;
        var dispatcher = Dispatcher;
        if (dispatcher is null || !dispatcher.Dispatch(RunQueued))
            RunQueued();
    }

    /// <summary>
    /// Flags are read and reset before any work, so changes raised during the repaint queue a fresh
    /// pass. All wins outright, and Targets returns early because its rebuild already covers
    /// monitoring and rows; for example, Targets|Rows (5) runs only RebuildTargetRows.
    /// </summary>
    private void RunQueued()
    {
        var redo = _queued;
        _queued = Redo.None;
        if (redo.HasFlag(Redo.All))
        {
            RefreshAll();
            return;
        }
        if (redo.HasFlag(Redo.Profile))
            RefreshProfile();
        if (redo.HasFlag(Redo.Targets))
        {
            RebuildTargetRows();
            return;
        }
        if (redo.HasFlag(Redo.Monitoring))
            RebuildMonitorRows();
        if (redo.HasFlag(Redo.Rows))
            RefreshRows();
    }

    /// <summary>
    /// Keeps entry handlers in step with added and removed target entries, so later edits to a new
    /// target still queue Rows.
    /// </summary>
    private void OnTargetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (SquadSlotEntry entry in e.NewItems)
                entry.PropertyChanged += OnEntryChanged;
        if (e.OldItems is not null)
            foreach (SquadSlotEntry entry in e.OldItems)
                entry.PropertyChanged -= OnEntryChanged;
        Queue(Redo.Targets);
    }

    /// <summary>
    /// The final RefreshRows in that chain also calls RefreshHead, so the header is set twice in a
    /// full refresh.
    /// </summary>
    private void RefreshAll()
    {
        RefreshHead();
        RefreshProfile();
        RebuildTargetRows();
        // RebuildTargetRows always ends in RefreshRows.
    }

    /// <summary>
    /// The eyebrow always names the in-possession position. The depth caption and the league spread
    /// follow the current Phase.
    /// </summary>
    private void RefreshHead()
    {
        if (Slot is not { } slot)
            return;
        var phase = CurrentPhase;
        _eyebrow.Text = $"TACTICAL PROFILE · {slot.PositionFor(ScoringPhase.InPossession).DisplayName.ToUpperInvariant()}";
        _title.Text = slot.ProfileName;
        _inPossession.Text = $"{slot.PositionFor(ScoringPhase.InPossession).Key} · {slot.RoleLabelFor(ScoringPhase.InPossession)}";
        _outOfPossession.Text = $"{slot.PositionFor(ScoringPhase.OutOfPossession).Key} · {slot.RoleLabelFor(ScoringPhase.OutOfPossession)}";
        _depthCaption.Text = phase == ScoringPhase.InPossession
            ? "DEPTH · RATED IN POSSESSION"
            : "DEPTH · RATED OUT OF POSSESSION";
        if (slot.LeagueSpreadFor(phase) is { } league)
        {
            // The top player's effective CA is formatted through the spread's own Figure method.
            _leagueLabel.Text = $"League best {league.Figure(league.Top.EffectiveCa)}";
            // The scouting side keeps the badge hidden.
            _leagueBadge.IsVisible = !IsScoutingSide;
            ToolTipProperties.SetText(_leagueBadge,
                $"Best {league.Position.DisplayName} in the {league.LeagueName}: {league.Top.PlayerName} ({league.Top.ClubName}). Click for the league's spread");
        }
        else
        {
            _leagueBadge.IsVisible = false;
        }
    }

    /// <summary>
    /// Also sets the title, because a Profile-only repaint skips RefreshHead. Chips are split by
    /// tier into the three rows, and the full list is kept for the popup.
    /// </summary>
    private void RefreshProfile()
    {
        if (Slot is not { } slot)
            return;
        _title.Text = slot.ProfileName;
        var allChips = slot.Profile.Chips;
        _chips = allChips;
        FillOneLine(_sharedChips, allChips.Where(c => c.Tier == ProfileFilterTier.Shared).Select(c => c.Text).ToList());
        FillOneLine(_nowChips, allChips.Where(c => c.Tier == ProfileFilterTier.Now).Select(c => c.Text).ToList());
        FillOneLine(_youthChips, allChips.Where(c => c.Tier == ProfileFilterTier.Youth).Select(c => c.Text).ToList());
    }

    /// <summary>
    /// Clears the layout and refills it. An empty list gets a "Nothing yet" placeholder instead, so
    /// no tier row is ever blank.
    /// </summary>
    private static void FillOneLine(FlexLayout layout, IReadOnlyList<string> chips)
    {
        layout.Children.Clear();
        layout.Wrap = FlexWrap.Wrap;
        if (chips.Count == 0)
        {
            layout.Children.Add(new Label
            {
                Text = "Nothing yet",
                FontSize = 11,
                TextColor = ThemeColors.TextMoreMuted,
                Margin = new Thickness(0, 3, 0, 0),
            });
            return;
        }
        foreach (var chip in chips)
            layout.Children.Add(Chip(chip));
    }

    /// <summary>
    /// Removes the old target rows from the tracked grids, builds one row per current entry, then
    /// rebuilds monitoring and rebinds all rows.
    /// </summary>
    private void RebuildTargetRows()
    {
        foreach (var row in _targetRows)
            _rowGrids.Remove((Grid)row.View);
        _targetRows.Clear();
        _nowTargetRows.Children.Clear();
        _youthTargetRows.Children.Clear();
        if (Slot is { } slot)
        {
            FillTargetRows(_nowTargetRows, slot.TransferEntries);
            FillTargetRows(_youthTargetRows, slot.YouthTargetEntries);
        }
        RebuildMonitorRows();
        RefreshRows();
    }

    /// <summary>
    /// Each row is bound straight away and also becomes a drop target and a drag source. The
    /// closures capture the entry, so they read its current player and tier.
    /// </summary>
    private void FillTargetRows(VerticalStackLayout layout, IEnumerable<SquadSlotEntry> entries)
    {
        foreach (var entry in entries)
        {
            var row = new SquadEntryRow(this, false);
            row.Bind(entry, this);
            _targetRows.Add(row);
            layout.Children.Add(row.View);
            AcceptDrops(row.View, entry);
            DragPlayer(row.View, () => entry.Player?.UniqueId,
                () => entry.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
    }

    /// <summary>
    /// A drop on an existing target sends that entry with the tier it belongs to, so the command
    /// can tell which target row was hit.
    /// </summary>
    private void AcceptDrops(View view, SquadSlotEntry entry)
    {
        var accepts = new DropGestureRecognizer { AllowDrop = true };
        accepts.DragOver += (_, e) =>
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            view.BackgroundColor = ThemeColors.RowHover;
        };
        accepts.DragLeave += (_, _) => view.BackgroundColor = Colors.Transparent;
        accepts.Drop += (_, e) =>
        {
            view.BackgroundColor = Colors.Transparent;
            if (Slot is { } slot && Dragged(e) is { } id)
                Run(DropTargetCommand, new SquadTargetDrop(
                    slot, id, entry, entry.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now));
        };
        view.GestureRecognizers.Add(accepts);
    }

    /// <summary>
    /// With FiguresFor set, the order comes from SquadPlannerViewModel.BestFirst for the slot and
    /// tier, and the passed players are not used. Without it, the collection order is kept. An
    /// empty band gets a hint.
    /// </summary>
    private void RebuildMonitorRows()
    {
        _nowMonitorRows.Children.Clear();
        _youthMonitorRows.Children.Clear();
        var slot = Slot;
        void Fill(VerticalStackLayout layout, IEnumerable<SquadPlannerPlayer> players, ProfileTier tier)
        {
            foreach (var player in FiguresFor is null
                ? players
                : SquadPlannerViewModel.BestFirst(slot!, tier, FiguresFor))
                layout.Children.Add(MonitorRow(slot!, player, tier));
            if (layout.Children.Count == 0)
                layout.Children.Add(new Label
                {
                    Text = tier == ProfileTier.Now
                        ? "Star players in Scouting's Now search to monitor them here."
                        : "Star players in Scouting's Youth search to monitor them here.",
                    FontSize = 9.5,
                    TextColor = ThemeColors.TextMoreMuted,
                    Margin = new Thickness(0, 1, 0, 0),
                });
        }
        // Fill is only called after this check, which is what makes the slot! inside it hold.
        if (slot is null)
            return;
        Fill(_nowMonitorRows, slot.NowMonitoring, ProfileTier.Now);
        Fill(_youthMonitorRows, slot.YouthMonitoring, ProfileTier.Youth);
    }

    /// <summary>
    /// The basic row has the name, an open icon, age and position, a star and a stop icon. When
    /// figures exist, the row grows and a price and rings go into column 3. The stop icon sits in
    /// an ActionsWidth column, in line with the depth rows' actions track.
    /// </summary>
    private View MonitorRow(SquadSlot slot, SquadPlannerPlayer player, ProfileTier tier)
    {
        var name = new Label { Text = player.Name, FontSize = 10, FontFamily = "InterMedium", TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
        var openPlayer = new Label { Text = "\uEAC5", FontFamily = "TablerIcons", FontSize = 11, TextColor = ThemeColors.TextMoreMuted, Padding = new Thickness(2, 3), VerticalOptions = LayoutOptions.Center };
        ToolTipProperties.SetText(openPlayer, "Open his page");
        Tap(openPlayer, () => Run(OpenMonitoredCommand, player));
        var position = new Label { Text = $"{player.Age} · {player.Row.PositionSummary}", FontSize = 9.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
        var stop = new Label { Text = "\uEB55", FontFamily = "TablerIcons", FontSize = 11, TextColor = ThemeColors.TextMoreMuted, Padding = new Thickness(2, 3), VerticalOptions = LayoutOptions.Center };
        ToolTipProperties.SetText(stop, "Stop monitoring him");
        // Stop and copy send a SquadTargetDrop with a null entry and this row's tier, the same
        // shape a band drop uses.
        Tap(stop, () => Run(StopMonitoringCommand, new SquadTargetDrop(slot, player.UniqueId, null, tier)));
        var star = new Label { Text = "\uEA7A", FontFamily = "TablerIcons", FontSize = 11, TextColor = ThemeColors.TextMoreMuted, Padding = new Thickness(2, 3), VerticalOptions = LayoutOptions.Center };
        ToolTipProperties.SetText(star, "Monitor him for another position too");
        Tap(star, () => Run(CopyMonitoredCommand, new SquadTargetDrop(slot, player.UniqueId, null, tier)));
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(ActionsWidth) }, ColumnSpacing = 4, Padding = new Thickness(0, 2), BackgroundColor = Colors.Transparent };
        // 210 is the plain cap on the name width. It tightens to 170 when rings and price take
        // room in the row.
        name.MaximumWidthRequest = 210;
        row.Add(name, 0);
        row.Add(openPlayer, 1);
        row.Add(position, 2);
        row.Add(star, column: 4);
        row.Add(stop, column: 5);
        // FiguresFor is called once per row per rebuild. A null result leaves the compact row.
        if (FiguresFor?.Invoke(slot, player, tier) is { } figures)
        {
            stop.FontSize = star.FontSize = openPlayer.FontSize = 13;
            row.Padding = new Thickness(4, 4);
            var rings = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
            // Two fit rings, in possession then out of possession. A null fit gets no ring label
            // and a "no role fit" tooltip.
            foreach (var ring in new[] { (figures.InPossessionFit, "In possession"), (figures.OutOfPossessionFit, "Out of possession") })
            {
                var ringIcon = new MiniRingView(32);
                // AgeWidth (20) is passed here as the second argument, the same figure as the
                // "/20" in the tooltip below.
                ringIcon.Show(ring.Item1, AgeWidth, false, null,
                    ring.Item1 is { } fit ? SquadFormat.Fit(fit) : null,
                    SquadFitTone.Of(ring.Item1));
                ToolTipProperties.SetText(ringIcon, ring.Item1 is { } value
                    ? $"{ring.Item2} role fit: {SquadFormat.Fit(value)}/20"
                    : $"{ring.Item2}: no role fit");
                rings.Children.Add(ringIcon);
            }
            // Each ability bar becomes a ring, called with 200 and true, and with its peak and
            // tone.
            foreach (var bar in figures.Ability)
            {
                var ringIcon = new MiniRingView(32);
                ringIcon.Show(bar.Now is { } value ? value : null, 200, true, bar.Peak is { } peak ? peak : null, null, bar.Tone);
                ToolTipProperties.SetText(ringIcon, bar.Tooltip);
                rings.Children.Add(ringIcon);
            }
            var price = player.Row.AskingPriceGbp is { } pound ? (long?)pound : null;
            var priceLabel = new Label
            {
                Text = SquadFormat.AskingPrice(price),
                FontSize = 11.5,
                FontFamily = "Mono",
                TextColor = SquadFormat.IsQuotedPrice(price) ? ThemeColors.TextPrimary : ThemeColors.TextMoreMuted,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            ToolTipProperties.SetText(priceLabel, "Asking price");
            // Inserted at index 0 so the asking price comes before all the rings.
            rings.Children.Insert(0, priceLabel);
            row.Add(rings, column: 3);
            position.FontSize = 11.5;
            name.FontSize = 13;
            name.MaximumWidthRequest = 170;
        }
        ToolTipProperties.SetText(row, "Drag onto a target row to make him a target, or onto another position on the pitch to monitor him there");
        // The tier is fixed per row, so a drag always carries the band's own tier.
        DragPlayer(row, () => player.UniqueId, () => tier);
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) => row.BackgroundColor = ThemeColors.RowHover;
        hover.PointerExited += (_, _) => row.BackgroundColor = Colors.Transparent;
        row.GestureRecognizers.Add(hover);
        return row;
    }

    /// <summary>
    /// Missing entries bind null. For example, one NowEntry binds row 0 and passes null to row 1.
    /// Target rows bind by position in TransferEntries followed by YouthTargetEntries, the same
    /// order FillTargetRows used, stopping at the shorter count.
    /// </summary>
    private void RefreshRows()
    {
        if (Slot is not { } slot)
            return;
        for (var i = 0; i < _nowRows.Count; i++)
            _nowRows[i].Bind(i < slot.NowEntries.Count ? slot.NowEntries[i] : null, this);
        for (var i = 0; i < _youthRows.Count; i++)
            _youthRows[i].Bind(i < slot.NextEntries.Count ? slot.NextEntries[i] : null, this);
        var targets = slot.TransferEntries.Concat(slot.YouthTargetEntries).ToList();
        for (var i = 0; i < _targetRows.Count && i < targets.Count; i++)
            _targetRows[i].Bind(targets[i], this);
        // Re-run so the header and league badge match the rebound rows.
        RefreshHead();
    }
}
