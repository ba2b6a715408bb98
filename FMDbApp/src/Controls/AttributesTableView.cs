/*
 * Builds a three-column table of player attribute values from a PlayerAttributes record, and
 * rebuilds it from scratch when any bound input with a change callback changes. Those callbacks go
 * through ScheduleRefresh, which merges a burst of changes into one dispatched Refresh. Refresh
 * clears the grid and fills it in a fixed layout. Column 0 holds technical or goalkeeping rows
 * followed by set pieces, column 1 holds mental rows, and column 2 holds physical rows plus any
 * extra name/value rows. Full-width trait and standout chip lines sit below the columns. Each
 * attribute row comes from a static tuple of label, key and getter; the key drives tier tinting,
 * the role filter and the adjustment sent by the steppers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using FMReader.Models;
using FMTools.Suitability;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Controls;

/// <summary>
/// Three-column attribute table: TECHNICAL (or GOALKEEPING) / SET PIECES | MENTAL | PHYSICAL.
/// Values use the Mono font; rows named in the suitability map get a background
/// tint. In edit mode every value carries −/+ steppers that fire AdjustCommand
/// with the row's key.
/// </summary>
public sealed class AttributesTableView : ContentView
{
    /// <summary>
    /// Source values for every row. When null, each row shows 0, because AddSection skips the
    /// getter.
    /// </summary>
    public static readonly BindableProperty AttributesProperty =
        BindableProperty.Create(nameof(Attributes), typeof(PlayerAttributes), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Name/value rows appended under the physical attributes in column 2. Their values are
    /// preformatted strings, so they get no tier tint, stepper or compare delta.
    /// </summary>
    public static readonly BindableProperty ExtraPhysicalRowsProperty =
        BindableProperty.Create(nameof(ExtraPhysicalRows), typeof(IReadOnlyList<AttributeExtraRow>), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Plain trait pills shown on a full-width line in grid row 1. Whether the list is non-empty
    /// also sets the top margin of the standout line.
    /// </summary>
    public static readonly BindableProperty ExtraPhysicalChipsProperty =
        BindableProperty.Create(nameof(ExtraPhysicalChips), typeof(IReadOnlyList<string>), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Chips for the standout line in grid row 2. Each chip carries its own text, tone, top flag
    /// and tooltip.
    /// </summary>
    public static readonly BindableProperty StandoutSkillsProperty =
        BindableProperty.Create(nameof(StandoutSkills), typeof(IReadOnlyList<StandoutSkillChip>), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Baseline for read-only mode. Each row shows its value minus this record's value for the same
    /// getter. It is ignored while IsEditable is true.
    /// </summary>
    public static readonly BindableProperty CompareAttributesProperty =
        BindableProperty.Create(nameof(CompareAttributes), typeof(PlayerAttributes), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// True when the attributes are projected rather than scouted.
    /// </summary>
    public static readonly BindableProperty IsProjectedProperty =
        BindableProperty.Create(nameof(IsProjected), typeof(bool), typeof(AttributesTableView), false);

    /// <summary>
    /// Per-row suitability tint keyed by the row's transport key. Rows the map
    /// doesn't name keep the neutral tint; with ShowOnlyRoleAttributes set, only
    /// the rows the map names are shown.
    /// </summary>
    public static readonly BindableProperty AttributeTierByKeyProperty =
        BindableProperty.Create(nameof(AttributeTierByKey), typeof(IReadOnlyDictionary<string, AttributeTier>), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// The row template swaps whole: a goalkeeper gets the keeping attributes in
    /// place of the technical list.
    /// </summary>
    public static readonly BindableProperty IsGoalkeeperProperty =
        BindableProperty.Create(nameof(IsGoalkeeper), typeof(bool), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Takes effect only when AttributeTierByKey is non-null. With no map, every row is shown even
    /// when this is true.
    /// </summary>
    public static readonly BindableProperty ShowOnlyRoleAttributesProperty =
        BindableProperty.Create(nameof(ShowOnlyRoleAttributes), typeof(bool), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Swaps the compare delta column for −/+ steppers and gives values a fixed width so the
    /// buttons line up.
    /// </summary>
    public static readonly BindableProperty IsEditableProperty =
        BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(AttributesTableView),
            propertyChanged: OnAttributesChanged);

    /// <summary>
    /// Has no change callback: steppers read it when tapped, so swapping the command needs no
    /// rebuild.
    /// </summary>
    public static readonly BindableProperty AdjustCommandProperty =
        BindableProperty.Create(nameof(AdjustCommand), typeof(ICommand), typeof(AttributesTableView));

    /// <summary>
    /// These wrappers only forward to GetValue/SetValue. Setting a value through them fires the
    /// same change callbacks as a binding does.
    /// </summary>
    public IReadOnlyList<AttributeExtraRow>? ExtraPhysicalRows { get => (IReadOnlyList<AttributeExtraRow>?)GetValue(ExtraPhysicalRowsProperty); set => SetValue(ExtraPhysicalRowsProperty, value); }
    public IReadOnlyList<string>? ExtraPhysicalChips { get => (IReadOnlyList<string>?)GetValue(ExtraPhysicalChipsProperty); set => SetValue(ExtraPhysicalChipsProperty, value); }
    public IReadOnlyList<StandoutSkillChip>? StandoutSkills { get => (IReadOnlyList<StandoutSkillChip>?)GetValue(StandoutSkillsProperty); set => SetValue(StandoutSkillsProperty, value); }
    public PlayerAttributes? Attributes { get => (PlayerAttributes?)GetValue(AttributesProperty); set => SetValue(AttributesProperty, value); }
    public PlayerAttributes? CompareAttributes { get => (PlayerAttributes?)GetValue(CompareAttributesProperty); set => SetValue(CompareAttributesProperty, value); }
    public bool IsProjected { get => (bool)GetValue(IsProjectedProperty); set => SetValue(IsProjectedProperty, value); }
    public IReadOnlyDictionary<string, AttributeTier>? AttributeTierByKey { get => (IReadOnlyDictionary<string, AttributeTier>?)GetValue(AttributeTierByKeyProperty); set => SetValue(AttributeTierByKeyProperty, value); }
    public bool IsGoalkeeper { get => (bool)GetValue(IsGoalkeeperProperty); set => SetValue(IsGoalkeeperProperty, value); }
    public bool ShowOnlyRoleAttributes { get => (bool)GetValue(ShowOnlyRoleAttributesProperty); set => SetValue(ShowOnlyRoleAttributesProperty, value); }
    public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
    public ICommand? AdjustCommand { get => (ICommand?)GetValue(AdjustCommandProperty); set => SetValue(AdjustCommandProperty, value); }

    /// <summary>
    /// Outer layout. Row 0 holds the three attribute columns, row 1 the traits line and row 2 the
    /// standout line; the lines span all three columns.
    /// </summary>
    private readonly Grid _grid;
    /// <summary>
    /// True from when a refresh is queued until it starts running. While set, further change
    /// notifications add no work.
    /// </summary>
    private bool _refreshPending;

    public AttributesTableView()
    {
        // Three equal star columns share the width. The Auto rows collapse when the chip lines are
        // absent.
        _grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 18,
        };
        Content = _grid;
        // Renders at once with default values, so the control has content before any binding. With
        // Attributes null and no map, that is every technical, set-piece, mental and physical row
        // showing 0.
        Refresh();
    }

    private static void OnAttributesChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        // Static callback shared by all the bindable properties; it hands off to the instance that
        // changed.
        if (bindable is AttributesTableView view) view.ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        // Merges changes: setting Attributes, IsGoalkeeper and AttributeTierByKey in one pass
        // yields a single rebuild rather than three.
        if (_refreshPending) return;
        _refreshPending = true;
        // With no dispatcher yet, or when Dispatch declines the work, the refresh runs inline.
        // Otherwise _refreshPending would stay true and every later change would be dropped.
        var dispatcher = Dispatcher;
        if (dispatcher == null || !dispatcher.Dispatch(RunPendingRefresh))
            RunPendingRefresh();
    }

    private void RunPendingRefresh()
    {
        // Cleared before Refresh so that a property change made during or after the rebuild
        // schedules a new one.
        _refreshPending = false;
        Refresh();
    }

    private void Refresh()
    {
        // Discards every child view, with its tap handlers, on each rebuild; nothing is updated in
        // place.
        _grid.Children.Clear();

        // The whole first list is swapped, not merged: a goalkeeper never shows technical rows,
        // and an outfield player never shows keeping rows.
        var goalkeeping = IsGoalkeeper
            ? ("Goalkeeping", GoalkeepingRows)
            : ("Technical", TechnicalRows);
        // Set pieces follow in the same stack, 14 units below the first section.
        AddColumn(0, goalkeeping, ("Set pieces", SetPieceRows));
        AddColumn(1, ("Mental", MentalRows));
        // AddColumn returns the physical stack so the extra rows land after the physical attribute
        // rows.
        AddExtraNameValueRows(AddColumn(2, ("Physical", PhysicalRows)));
        // The two chip lines sit in separate grid rows, so neither depends on the other being
        // present.
        AddChipLine();
        AddStandoutLine();
    }

    /// <summary>
    /// A line of standout-skill chips under the attribute table, each with its own
    /// tone and tooltip, headed by a label that explains what they measure.
    /// </summary>
    private void AddStandoutLine()
    {
        var chips = StandoutSkills;
        // A null or empty list adds nothing, leaving grid row 2 empty.
        if (chips == null || chips.Count <= 0) return;

        var flex = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        // The gap tightens when a traits line sits directly above: 2 units if ExtraPhysicalChips
        // has any entries, 14 if it is null or empty.
        flex.Margin = new Thickness(0, (ExtraPhysicalChips?.Count ?? 0) > 0 ? 2 : 14, 0, 0);
        var header = new Label
        {
            Text = "Standout skills",
            FontSize = 12.5,
            FontFamily = "InterSemiBold",
            TextColor = ThemeColors.TextHeading,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 6),
        };
        // The header's tooltip explains the whole line; each pill below gets its own tooltip from
        // its chip.
        ToolTipProperties.SetText(header,
            "What he does more of than his ability alone predicts, measured against players of his level at his best position");
        flex.Children.Add(header);
        foreach (var chip in chips)
        {
            var pill = new PillView { Text = chip.Text, Margin = new Thickness(0, 0, 6, 6) };
            // Tone and IsTop decide the pill's styling.
            pill.SetTone(chip.Tone, chip.IsTop);
            ToolTipProperties.SetText(pill, chip.Tooltip);
            flex.Children.Add(pill);
        }
        // Grid row 2 spans all three columns, below the traits line.
        Grid.SetRow(flex, 2);
        Grid.SetColumnSpan(flex, 3);
        _grid.Children.Add(flex);
    }

    private void AddChipLine()
    {
        // Nothing is added for a null or empty list.
        if (ExtraPhysicalChips is not { Count: > 0 }) return;

        var flex = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center, Margin = new Thickness(0, 14, 0, 0) };
        flex.Children.Add(new Label
        {
            Text = "Traits",
            FontSize = 12.5,
            FontFamily = "InterSemiBold",
            TextColor = ThemeColors.TextHeading,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 6),
        });
        // Trait pills take default tone and no tooltip, unlike the standout pills.
        foreach (var text in ExtraPhysicalChips)
            flex.Children.Add(new PillView { Text = text, Margin = new Thickness(0, 0, 6, 6) });
        Grid.SetRow(flex, 1);
        Grid.SetColumnSpan(flex, 3);
        _grid.Children.Add(flex);
    }

    private void AddExtraNameValueRows(VerticalStackLayout stack)
    {
        if (ExtraPhysicalRows is not { Count: > 0 }) return;

        // Indexed loop because the first row's position decides its top margin.
        for (int i = 0; i < ExtraPhysicalRows.Count; i++)
        {
            var row = ExtraPhysicalRows[i];
            var inner = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            inner.Add(new Label
            {
                Text = row.Name,
                FontSize = 12.5,
                FontFamily = "InterRegular",
                TextColor = ThemeColors.TextMuted,
                VerticalOptions = LayoutOptions.Center,
            }, column: 0);
            // Falls back to TextPrimary when the row supplies no colour; attribute rows instead
            // colour by numeric value.
            inner.Add(new Label
            {
                Text = row.Value,
                FontSize = 12.5,
                FontFamily = "Mono",
                TextColor = row.ValueColor ?? ThemeColors.TextPrimary,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
            }, column: 1);

            // Same corner radius and padding as attribute rows so the text lines up, but always
            // transparent. The first row, or any row with GapBefore, gets a 14-unit gap, which
            // separates these rows from the attribute list.
            var border = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                Stroke = Colors.Transparent,
                StrokeThickness = 0,
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(6, 3),
                Margin = new Thickness(0, i == 0 || row.GapBefore ? 14 : 0, 0, 0),
                Content = inner,
            };
            // Tooltip is set only for a non-empty string.
            if (!string.IsNullOrEmpty(row.Tooltip))
                ToolTipProperties.SetText(border, row.Tooltip);
            stack.Children.Add(border);
        }
    }

    /// <summary>
    /// Each section tuple is a title plus its row table. The first section gets no top margin and
    /// each later one gets 14. The stack is returned so callers can append more rows.
    /// </summary>
    private VerticalStackLayout AddColumn(int column, params (string Title, (string Label, string Key, System.Func<PlayerAttributes, int> Get)[] Rows)[] sections)
    {
        var stack = new VerticalStackLayout { Spacing = 1 };
        for (int i = 0; i < sections.Length; i++)
            AddSection(stack, sections[i].Title, sections[i].Rows, i == 0 ? 0 : 14);
        Grid.SetColumn(stack, column);
        _grid.Children.Add(stack);
        return stack;
    }

    /// <summary>
    /// Writes one titled block of rows into the stack. Tiers are read once per section, so tinting
    /// and filtering use the same map.
    /// </summary>
    private void AddSection(VerticalStackLayout stack, string title, (string Label, string Key, System.Func<PlayerAttributes, int> Get)[] rows, double topMargin)
    {
        var attributes = Attributes;
        var tiers = AttributeTierByKey;

        // Keeps only rows whose key appears in the map. For example, a map holding only "Pace" and
        // "Passing" leaves one physical row and one technical row, with the mental section empty.
        if (ShowOnlyRoleAttributes && tiers != null)
        {
            rows = rows.Where(r => tiers.ContainsKey(r.Key)).ToArray();
            // An emptied section adds neither title nor rows. The margin is index-based, though,
            // so set pieces keep their 14-unit top margin even when the technical section above is
            // dropped.
            if (rows.Length == 0) return;
        }

        // A null title becomes an empty header label rather than throwing.
        stack.Children.Add(new Label
        {
            Text = (title ?? string.Empty).ToUpperInvariant(),
            FontSize = 9.5,
            FontFamily = "Mono",
            CharacterSpacing = 1.3,
            TextColor = ThemeColors.TextMoreMuted,
            Margin = new Thickness(0, topMargin, 0, 7),
        });

        bool editable = IsEditable;
        foreach (var (rowLabel, key, get) in rows)
        {
            // Getters for the technical, goalkeeping and set-piece groups return 0 themselves when
            // their group is missing.
            int value = attributes == null ? 0 : get(attributes);
            var inner = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };

            inner.Add(new Label
            {
                Text = rowLabel,
                FontSize = 12.5,
                FontFamily = "InterRegular",
                TextColor = ThemeColors.TextMuted,
                VerticalOptions = LayoutOptions.Center,
            }, column: 0);

            // Text colour comes from the value through ThemeColors.AttributeColor. A width of −1
            // leaves it unset in read-only mode; 22 fixes it in edit mode so each row's steppers
            // align.
            var valueLabel = new Label
            {
                Text = value.ToString(),
                FontSize = 12.5,
                FontFamily = "Mono",
                TextColor = ThemeColors.AttributeColor(value),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = editable ? 22 : -1,
            };

            // Edit layout is label | − | value | +, using the star column plus three Auto columns:
            // the existing one and the two added here.
            if (editable)
            {
                inner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                inner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                inner.ColumnSpacing = 4;
                var stepperDown = Stepper("−", key, -1);
                var stepperUp = Stepper("+", key, 1);
                Grid.SetColumn(stepperDown, 1);
                Grid.SetColumn(valueLabel, 2);
                Grid.SetColumn(stepperUp, 3);
                inner.Children.Add(stepperDown);
                inner.Children.Add(valueLabel);
                inner.Children.Add(stepperUp);
            }
            else
            {
                // Read-only layout puts the value straight after the label; a delta column is
                // added only when a compare record is set.
                Grid.SetColumn(valueLabel, 1);
                inner.Children.Add(valueLabel);
                var compare = CompareAttributes;
                if (compare != null)
                {
                    // For example, 14 against 11 gives "+3" in green, and 10 against 12 gives "−2"
                    // with a typographic minus from the format's negative section. A zero delta
                    // shows empty text. The invariant culture keeps the sign format the same on
                    // every locale.
                    int delta = value - get(compare);
                    // The fixed 26-unit column keeps delta values right-aligned across rows, even
                    // when some deltas are empty.
                    inner.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(26)));
                    var deltaLabel = new Label
                    {
                        Text = delta == 0 ? string.Empty : delta.ToString("+0;−0", System.Globalization.CultureInfo.InvariantCulture),
                        FontSize = 10.5,
                        FontFamily = "Mono",
                        TextColor = delta > 0 ? ThemeColors.Green : ThemeColors.DangerLight,
                        HorizontalTextAlignment = TextAlignment.End,
                        VerticalOptions = LayoutOptions.Center,
                    };
                    Grid.SetColumn(deltaLabel, 2);
                    inner.Children.Add(deltaLabel);
                }
            }

            // The tint comes from the row key's tier. The label and value remain the border's
            // content, so the tint covers the whole row.
            var border = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                Stroke = Colors.Transparent,
                StrokeThickness = 0,
                BackgroundColor = TierColor(tiers, key),
                Padding = new Thickness(6, 3),
                Content = inner,
            };
            stack.Children.Add(border);
        }
    }

    /// <summary>
    /// One small flat-bordered −/+ button. They sit on the value cell rather than
    /// crowding the label: the labels are the scannable column, and an editor has
    /// their hands on the numbers, not on scanning.
    /// </summary>
    private View Stepper(string glyph, string key, int delta)
    {
        // Fixed 20×18 size so the − and + buttons match in every row.
        var stepper = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 3 },
            Stroke = ThemeColors.Line,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Surface2,
            WidthRequest = 20,
            HeightRequest = 18,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = glyph,
                FontSize = 12,
                FontFamily = "Mono",
                TextColor = ThemeColors.TextPrimary,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            },
        };
        var tap = new TapGestureRecognizer();
        // Captures the row key and direction, and builds a new AttributeAdjustment on each tap. It
        // reads AdjustCommand at tap time and does nothing when the command is null or CanExecute
        // returns false.
        tap.Tapped += (_, _) =>
        {
            var adjustment = new AttributeAdjustment(key, delta);
            if (AdjustCommand?.CanExecute(adjustment) == true)
                AdjustCommand.Execute(adjustment);
        };
        stepper.GestureRecognizers.Add(tap);
        return stepper;
    }

    /// <summary>
    /// Row background for the row's suitability tier. Rows without a tier, or
    /// without a map at all, get no shade.
    /// </summary>
    private static Color TierColor(IReadOnlyDictionary<string, AttributeTier>? tiers, string key)
    {
        // Secondary uses a stronger alpha (0.28) than tertiary (0.07) on the same accent colour,
        // and primary uses green at 0.16. Any other enum value stays transparent.
        if (tiers == null || !tiers.TryGetValue(key, out var tier)) return Colors.Transparent;
        return tier switch
        {
            AttributeTier.Primary => ThemeColors.Green.WithAlpha(0.16f),
            AttributeTier.Secondary => ThemeColors.AccentLight.WithAlpha(0.28f),
            AttributeTier.Tertiary => ThemeColors.AccentLight.WithAlpha(0.07f),
            _ => Colors.Transparent,
        };
    }

    /// <summary>
    /// Each tuple is display label, key and getter. The key is what the tier map, role filter and
    /// steppers use, and it can differ from the label: "First touch" is keyed "FirstTouch".
    /// </summary>
    private static readonly (string, string, System.Func<PlayerAttributes, int>)[] TechnicalRows =
    {
        ("Crossing", "Crossing", attributes => attributes.Technical?.Crossing ?? 0),
        ("Dribbling", "Dribbling", attributes => attributes.Technical?.Dribbling ?? 0),
        ("Finishing", "Finishing", attributes => attributes.Technical?.Finishing ?? 0),
        ("First touch", "FirstTouch", attributes => attributes.Technical?.FirstTouch ?? 0),
        ("Heading", "Heading", attributes => attributes.Technical?.Heading ?? 0),
        ("Long shots", "LongShots", attributes => attributes.Technical?.LongShots ?? 0),
        ("Marking", "Marking", attributes => attributes.Technical?.Marking ?? 0),
        ("Passing", "Passing", attributes => attributes.Technical?.Passing ?? 0),
        ("Tackling", "Tackling", attributes => attributes.Technical?.Tackling ?? 0),
        ("Technique", "Technique", attributes => attributes.Technical?.Technique ?? 0),
    };

    /// <summary>
    /// Shares the "FirstTouch" and "Passing" keys with the technical list. Only one of the two
    /// lists is shown at a time, so a tier or adjustment for those keys applies to whichever list
    /// is shown.
    /// </summary>
    private static readonly (string, string, System.Func<PlayerAttributes, int>)[] GoalkeepingRows =
    {
        ("Aerial reach", "AerialReach", attributes => attributes.Goalkeeping?.AerialReach ?? 0),
        ("Command of area", "CommandOfArea", attributes => attributes.Goalkeeping?.CommandOfArea ?? 0),
        ("Communication", "Communication", attributes => attributes.Goalkeeping?.Communication ?? 0),
        ("Eccentricity", "Eccentricity", attributes => attributes.Goalkeeping?.Eccentricity ?? 0),
        ("First touch", "FirstTouch", attributes => attributes.Goalkeeping?.FirstTouch ?? 0),
        ("Handling", "Handling", attributes => attributes.Goalkeeping?.Handling ?? 0),
        ("Kicking", "Kicking", attributes => attributes.Goalkeeping?.Kicking ?? 0),
        ("One on ones", "OneOnOnes", attributes => attributes.Goalkeeping?.OneOnOnes ?? 0),
        ("Passing", "Passing", attributes => attributes.Goalkeeping?.Passing ?? 0),
        ("Punching (tendency)", "PunchingTendency", attributes => attributes.Goalkeeping?.PunchingTendency ?? 0),
        ("Reflexes", "Reflexes", attributes => attributes.Goalkeeping?.Reflexes ?? 0),
        ("Rushing out (tendency)", "RushingOutTendency", attributes => attributes.Goalkeeping?.RushingOutTendency ?? 0),
        ("Throwing", "Throwing", attributes => attributes.Goalkeeping?.Throwing ?? 0),
    };

    /// <summary>
    /// Appended under either the technical or the goalkeeping list. "Free kicks" is keyed
    /// "FreeKickTaking".
    /// </summary>
    private static readonly (string, string, System.Func<PlayerAttributes, int>)[] SetPieceRows =
    {
        ("Corners", "Corners", attributes => attributes.SetPieces?.Corners ?? 0),
        ("Free kicks", "FreeKickTaking", attributes => attributes.SetPieces?.FreeKickTaking ?? 0),
        ("Long throws", "LongThrows", attributes => attributes.SetPieces?.LongThrows ?? 0),
        ("Penalty taking", "PenaltyTaking", attributes => attributes.SetPieces?.PenaltyTaking ?? 0),
    };

    /// <summary>
    /// Mental and physical getters read their group directly, with no zero fallback. AddSection
    /// calls them only when Attributes or CompareAttributes is non-null.
    /// </summary>
    private static readonly (string, string, System.Func<PlayerAttributes, int>)[] MentalRows =
    {
        ("Aggression", "Aggression", attributes => attributes.Mental.Aggression ),
        ("Anticipation", "Anticipation", attributes => attributes.Mental.Anticipation ),
        ("Bravery", "Bravery", attributes => attributes.Mental.Bravery ),
        ("Composure", "Composure", attributes => attributes.Mental.Composure ),
        ("Concentration", "Concentration", attributes => attributes.Mental.Concentration ),
        ("Decisions", "Decisions", attributes => attributes.Mental.Decisions ),
        ("Determination", "Determination", attributes => attributes.Mental.Determination ),
        ("Flair", "Flair", attributes => attributes.Mental.Flair ),
        ("Leadership", "Leadership", attributes => attributes.Mental.Leadership ),
        ("Off the ball", "OffTheBall", attributes => attributes.Mental.OffTheBall ),
        ("Positioning", "Positioning", attributes => attributes.Mental.Positioning ),
        ("Teamwork", "Teamwork", attributes => attributes.Mental.Teamwork ),
        ("Vision", "Vision", attributes => attributes.Mental.Vision ),
        ("Work rate", "WorkRate", attributes => attributes.Mental.WorkRate ),
    };

    /// <summary>
    /// Rendered in column 2, ahead of any ExtraPhysicalRows appended by AddExtraNameValueRows.
    /// </summary>
    private static readonly (string, string, System.Func<PlayerAttributes, int>)[] PhysicalRows =
    {
        ("Acceleration", "Acceleration", attributes => attributes.Physical.Acceleration ),
        ("Agility", "Agility", attributes => attributes.Physical.Agility ),
        ("Balance", "Balance", attributes => attributes.Physical.Balance ),
        ("Jumping reach", "JumpingReach", attributes => attributes.Physical.JumpingReach ),
        ("Natural fitness", "NaturalFitness", attributes => attributes.Physical.NaturalFitness ),
        ("Pace", "Pace", attributes => attributes.Physical.Pace ),
        ("Stamina", "Stamina", attributes => attributes.Physical.Stamina ),
        ("Strength", "Strength", attributes => attributes.Physical.Strength ),
    };
}
