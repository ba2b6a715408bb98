/*
 * Builds one row of the squad pitch in code, either as a full row or a compact row, and rebinds it
 * to a slot entry through Bind. The constructor creates every label, ring and stack once. It lays
 * them into a grid whose columns depend on the layout, and wraps that grid in a dashed border for
 * a target placeholder. Bind then only changes visibility, text, colours and tooltips. It also
 * stores the entry and the host, so the tap handlers can run the host's commands against whatever
 * entry is current. Ability cells are added as needed and reused across binds, and hover on full
 * rows sets how strongly the two mark icons show.
 */
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

internal sealed partial class SquadPitchRow
{
    /// <summary>
    /// Both layouts use a ring size of 32, and the constructor picks one through the full flag.
    /// Changing either constant resizes that layout's fit rings, its ring columns and its ability
    /// column, which is AbilityWidth of the size: 32 * 2 + 4 = 68.
    /// </summary>
    public const double CompactRingSize = 32;

    public const double FullRingSize = 32;

    private readonly bool _full;
    private readonly bool _placeholder;
    private readonly double _ringSize;
    /// <summary>
    /// Only the full layout places the in- and out-of-possession rings, and only the compact layout
    /// places the averaged ring, so Bind sets only the ones its layout shows.
    /// </summary>
    private readonly MiniRingView _inFit, _outFit, _averageFit;
    private readonly HorizontalStackLayout _ability;
    /// <summary>
    /// Grows to the largest ring count any bind has needed and never shrinks; cells beyond the
    /// current count are hidden, not removed.
    /// </summary>
    private readonly List<(MiniRingView Ring, Label Stars, Label Caption, View Cell)> _abilityCells =
        new();
    private readonly Label _name, _status, _contractIcon, _contractText;
    private readonly SignalBarsView _bars;
    private readonly Label _prospectMark;
    private readonly HorizontalStackLayout _contract;
    private readonly View _playingTime;
    private readonly Label _open, _incoming, _clear, _prospect, _retraining, _targetTag;
    private readonly Action? _onCompactTap;
    /// <summary>
    /// Set on every Bind and read by the tap handlers. Until the first bind both are null, so
    /// Invoke does nothing.
    /// </summary>
    private SquadSlotEntry? _entry;
    private ISquadRowHost? _owner;
    /// <summary>
    /// Only the full row's pointer handlers change this; it stays false on compact rows.
    /// </summary>
    private bool _isHovered;

    /// <summary>
    /// The width of the ability column: two ring cells and the gap between them.
    /// </summary>
    public static double AbilityWidth(double ring) => ring * 2 + 4;

    /// <summary>
    /// The full flag fixes the layout for the row's lifetime. Placeholder marks a target slot, and
    /// onCompactTap is only called on compact rows.
    /// </summary>
    public SquadPitchRow(bool full, bool placeholder = false, Action? onCompactTap = null)
    {
        _onCompactTap = onCompactTap;
        _full = full;
        _placeholder = placeholder;
        _ringSize = full ? FullRingSize : CompactRingSize;
        _inFit = new MiniRingView(_ringSize);
        _outFit = new MiniRingView(_ringSize);
        _averageFit = new MiniRingView(_ringSize);
        _ability = new HorizontalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        _name = new Label
        {
            FontSize = full ? 13 : 11.5,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        _status = new Label
        {
            FontSize = 9.5, TextColor = ThemeColors.TextMoreMuted,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        _contractIcon = new Label
        {
            Text = "ﻻ", FontFamily = "TablerIcons",
            FontSize = 12.5, VerticalOptions = LayoutOptions.Center,
        };
        _contractText = new Label { FontSize = 11, FontFamily = "Mono", VerticalOptions = LayoutOptions.Center };
        _contract = new HorizontalStackLayout { Spacing = 3, Children = { _contractIcon, _contractText } };
        _bars = new SignalBarsView { VerticalOptions = LayoutOptions.Center, WidthRequest = 18, HeightRequest = 12 };
        _prospectMark = new Label
        {
            Text = "\uED51", FontFamily = "TablerIcons",
            FontSize = 13, TextColor = ThemeColors.AccentLight,
            VerticalOptions = LayoutOptions.Center,
        };
        _playingTime = new Grid { Children = { _bars, _prospectMark } };
        _open = Icon("\uEAC5", "Open his page");
        _incoming = Icon("\uEB99", null);
        _incoming.TextColor = ThemeColors.Green;
        // The same icon clears a row, but its tooltip says what clearing means: a placeholder
        // sends the target back to monitoring, and any other row is emptied.
        _clear = Icon("\uEB55", placeholder
            ? "Take him off the targets: he goes back to monitoring"
            : "Empty this row");
        _prospect = Icon("\uEB43", null);
        _retraining = Icon("\uECF7", null);
        // Visible from the start on placeholders, and never changed by Bind. It is placed only in
        // the full layout's name line, so compact placeholders never show it.
        _targetTag = new Label
        {
            Text = "TARGET", FontSize = 8.5, FontFamily = "Mono",
            CharacterSpacing = 0.8, TextColor = ThemeColors.TextMoreMuted,
            VerticalOptions = LayoutOptions.Center, IsVisible = placeholder,
        };

        var grid = new Grid
        {
            Padding = full ? new Thickness(6, 3) : new Thickness(0, 2),
            ColumnSpacing = 6,
            BackgroundColor = Colors.Transparent,
        };
        View content;
        // Full columns are a star column for the name block, one column per fit ring, the ability
        // width and 17 for the clear icon. With 32-wide rings that is 32 + 32 + 68 + 17 = 149
        // fixed, and the name takes the rest.
        if (full)
        {
            var nameLine = new HorizontalStackLayout
            {
                Spacing = 3,
                Children = { _targetTag, _name, _incoming, _open },
            };
            var metaLine = new HorizontalStackLayout
            {
                Spacing = 10,
                Children = { _contract, _playingTime, _prospect, _retraining },
            };
            var block = new VerticalStackLayout
            {
                Spacing = 1, VerticalOptions = LayoutOptions.Center,
                Children = { nameLine, metaLine },
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(_ringSize)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(_ringSize)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(AbilityWidth(_ringSize))));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(17)));
            grid.Add(block, 0, 0);
            grid.Add(_inFit, 1, 0);
            grid.Add(_outFit, 2, 0);
            grid.Add(_ability, 3, 0);
            grid.Add(_clear, 4, 0);
        }
        else
        {
            // The compact layout keeps only the name block, one averaged fit ring and the ability
            // cells; it has no open, clear or mark icons.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(_ringSize)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(AbilityWidth(_ringSize))));
            var nameLine = new HorizontalStackLayout
            {
                Spacing = 1, Children = { _name, _incoming },
            };
            var block = new VerticalStackLayout
            {
                Spacing = 0, VerticalOptions = LayoutOptions.Center,
                Children = { nameLine, _status },
            };
            grid.Add(block, 0, 0);
            grid.Add(_averageFit, 1, 0);
            grid.Add(_ability, 2, 0);
        }
        content = grid;
        if (placeholder)
        {
            // A dashed frame and tint mark the target placeholder row.
            content = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 7 },
                Stroke = ThemeColors.TextMoreMuted,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                BackgroundColor = ThemeColors.Surface2.WithAlpha(0.35f),
                Padding = 0,
                Content = grid,
            };
        }

        // The recognizer is attached to the inner grid, so it works whether or not a placeholder
        // border wraps it. Full rows run the host's AssignCommand with the current entry, while
        // compact rows call the constructor's callback, which gets no entry.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            if (_full) Invoke(_owner?.AssignCommand);
            else _onCompactTap?.Invoke();
        };
        grid.GestureRecognizers.Add(tap);
        // Compact rows end here without hover or icon taps; their icons other than the incoming
        // mark are not in the grid at all.
        if (!full)
        {
            View = content;
            return;
        }

        // Hover tints the grid and refreshes the mark opacity, so marks that are off still become
        // fully visible while the pointer is over the row.
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) =>
        {
            _isHovered = true;
            grid.BackgroundColor = ThemeColors.RowHover;
            RefreshMarkOpacity();
        };
        hover.PointerExited += (_, _) =>
        {
            _isHovered = false;
            grid.BackgroundColor = Colors.Transparent;
            RefreshMarkOpacity();
        };
        grid.GestureRecognizers.Add(hover);
        Tap(_open, () => Invoke(_owner?.OpenPlayerCommand));
        Tap(_clear, () => Invoke(_owner?.ClearEntryCommand));
        Tap(_prospect, () => Invoke(_owner?.ToggleProspectCommand));
        // The retraining command exists only on the full-row host. With a plain host the cast
        // yields null and Invoke skips it.
        Tap(_retraining, () => Invoke((_owner as ISquadFullRowHost)?.ToggleRetrainingCommand));
        View = content;
    }

    public View View { get; }

    /// <param name="asTarget">
    /// A filled shortlist row shown as a target: the status line reads
    /// <c>Target</c> and the name turns green.
    /// </param>
    public void Bind(SquadSlotEntry? entry, ISquadRowHost? owner, bool asTarget = false)
    {
        _entry = entry;
        _owner = owner;
        // A placeholder with no player hides the whole row, whereas a normal row stays visible and
        // reads Empty.
        View.IsVisible = !_placeholder || entry?.Player is not null;
        var player = entry?.Player;
        // Reached when there is no player or no combined figures. Every data widget and icon is
        // hidden, but the ability cells keep their old content under the hidden stack until a
        // later bind reuses them.
        if (player is null || entry!.Combined is not { } fig)
        {
            _name.Text = _placeholder ? "No target yet" : "Empty";
            _name.FontFamily = "InterRegular";
            _name.TextColor = ThemeColors.TextMoreMuted;
            ToolTipProperties.SetText(_name,
                _placeholder ? "Drag a monitored player here, or click to pick one" : null);
            _status.IsVisible = false;
            _inFit.IsVisible = _outFit.IsVisible = _averageFit.IsVisible = false;
            _ability.IsVisible = false;
            _contract.IsVisible = _playingTime.IsVisible = false;
            _open.IsVisible = _incoming.IsVisible = _clear.IsVisible = false;
            _prospect.IsVisible = _retraining.IsVisible = false;
            return;
        }

        _name.Text = _full ? player.Name : player.ShortName;
        _name.FontFamily = "InterMedium";
        // Placeholders and future entries get the muted colour; in the compact target case the
        // colour is set green further down.
        _name.TextColor = _placeholder || entry.IsFuture ? ThemeColors.TextMuted : ThemeColors.TextPrimary;
        // The compact row shows the short name, so the full name rides the
        // tooltip; the full row needs no tip.
        ToolTipProperties.SetText(_name, _full ? null : player.Name);
        _incoming.IsVisible = player.IsIncoming;
        ToolTipProperties.SetText(_incoming, player.IncomingText);
        // With retraining on, the fit tooltip reads, for example, In possession role fit once
        // retrained: then the value /20.
        var retrainingTail = fig.IsRetraining ? " once retrained" : string.Empty;
        if (_full)
        {
            _open.IsVisible = true;
            BindFit(_inFit, fig.InPossessionFit, "In possession role fit" + retrainingTail);
            BindFit(_outFit, fig.OutOfPossessionFit, "Out of possession role fit" + retrainingTail);
            BindContract(fig);
            BindPlayingTime(fig);
            _clear.IsVisible = true;
            // Each mark shows only when the entry offers it, takes its accent colour when on, and
            // swaps its tooltip between offering the mark and saying how to unmark it.
            BindMark(_prospect, entry.CanMarkProspect, entry.IsProspect,
                "Mark as prospect (Backroom pass): read his figures as projected",
                "Marked as a prospect: his figures are projected. Click to unmark",
                ThemeColors.RagMid);
            BindMark(_retraining, entry.CanMarkRetraining, entry.IsRetraining,
                "Mark as retraining: read his role fits and effective CA as if fully familiar with the position",
                "Marked as retraining: read as if fully familiar with the position. Click to unmark",
                ThemeColors.AccentLight);
            // Runs after binding because the entry's prospect and retraining flags may have
            // changed while the hover state did not.
            RefreshMarkOpacity();
        }
        else
        {
            // The status follows a fixed order. asTarget gives Target, otherwise a non-empty
            // PlayingTime is used, otherwise the squad status name, or empty when that is null.
            // For example, no target and an empty PlayingTime with status Backup shows Backup.
            _status.Text = asTarget ? "Target" : fig.PlayingTime.Length > 0 ? fig.PlayingTime : player.Row.SquadStatusName ?? string.Empty;
            _status.TextColor = asTarget ? ThemeColors.Green : ThemeColors.TextMoreMuted;
            // An empty status hides the line, so the name block then shrinks to a single line.
            _status.IsVisible = _status.Text.Length > 0;
            if (asTarget)
            {
                // This replaces both the muted or primary colour chosen above and the short-name
                // tooltip.
                _name.TextColor = ThemeColors.Green;
                ToolTipProperties.SetText(_name,
                    player.Name + " - a now target, shown in the empty first-team row");
            }
            BindFit(_averageFit, fig.AverageFit, "Role fit" + retrainingTail + ", in and out of possession averaged");
        }
        // Both layouts end with the ability cells, fed from the same figures.
        BindAbility(fig.Ability);
    }

    /// <summary>
    /// The whole-plan pitch's rows. This row has no future-season column, so the flag
    /// changes nothing and the row binds as any other.
    /// </summary>
    public void Bind(SquadSlotEntry? entry, ISquadFullRowHost owner, bool withFutureSeasonColumn) =>
        Bind(entry, owner, asTarget: false);

    /// <summary>
    /// A null fit shows the ring with no text and the tooltip reads what: none. Otherwise the ring
    /// and its tooltip use the same SquadFormat.Fit text, with /20 added in the tooltip.
    /// </summary>
    private static void BindFit(MiniRingView ring, double? fit, string what)
    {
        ring.IsVisible = true;
        ring.Show(fit, 20, text: fit is null ? null : SquadFormat.Fit(fit.Value),
            tone: SquadFitTone.Of(fit));
        ToolTipProperties.SetText(ring, fit is null ? $"{what}: none" : $"{what}: {SquadFormat.Fit(fit.Value)}/20");
    }

    /// <summary>
    /// Shows one cell per ability ring: a ring, or stars in its place, over a
    /// caption. The cells are created once and re-shown as the row's player
    /// changes.
    /// </summary>
    private void BindAbility(IReadOnlyList<SquadAbilityRing> rings)
    {
        _ability.IsVisible = rings.Count > 0;
        // Creates only the missing cells. A bind with 3 rings after one with 2 adds one cell; a
        // later bind with 2 hides the third.
        while (_abilityCells.Count < rings.Count)
        {
            var ring = new MiniRingView(_ringSize);
            var captionLabel = new Label
            {
                FontSize = 9, TextColor = ThemeColors.Gold,
                VerticalOptions = LayoutOptions.Center, IsVisible = false,
            };
            var caption = new Label
            {
                FontSize = 7.5, FontFamily = "Mono", TextColor = ThemeColors.LabelBlue,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0),
            };
            var cell = new VerticalStackLayout
            {
                Spacing = 0, VerticalOptions = LayoutOptions.Center,
                Children = { ring, captionLabel, caption },
            };
            _abilityCells.Add((ring, captionLabel, caption, cell));
            _ability.Children.Add(cell);
        }
        for (var i = 0; i < _abilityCells.Count; i++)
        {
            var (ring, stars, caption, cell) = _abilityCells[i];
            cell.IsVisible = i < rings.Count;
            if (i >= rings.Count) continue;
            var column = rings[i];
            // A column that has stars shows the star text in place of its ring.
            ring.IsVisible = column.Stars is null;
            stars.IsVisible = column.Stars is not null;
            stars.Text = column.Stars ?? string.Empty;
            // The ring is still updated when hidden, so switching back to a ring on a later bind
            // needs no extra step.
            ring.Show(column.Now, 200, true, column.Peak, null, column.Tone);
            caption.Text = column.Caption;
            caption.IsVisible = column.Caption.Length > 0;
            ToolTipProperties.SetText(cell, column.Tooltip);
        }
    }

    /// <summary>Contract years left, inked by the figures' contract tone; hidden when the years are unknown.</summary>
    private void BindContract(SquadCombinedFigures fig)
    {
        // Unknown years hide the contract group and leave its old text and colour as they were.
        _contract.IsVisible = fig.ContractYears is not null;
        if (fig.ContractYears is not double years) return;
        // Invariant culture keeps a dot separator in every locale: 2.5 shows 2.5, and 2 shows 2.0.
        var text = years.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        _contractText.Text = text;
        _contractIcon.TextColor = _contractText.TextColor = FMDbApp.Converters.ScoreToneColorConverter.ColorOf(fig.ContractTone);
        ToolTipProperties.SetText(_contract, $"Contract: {text} years left");
    }

    private void BindPlayingTime(SquadCombinedFigures fig)
    {
        var bars = fig.PlayingTimeBars;
        _playingTime.IsVisible = bars is not null;
        // Null hides the whole slot, -1 shows only the prospect mark, and 0 or more shows the
        // bars. A value below -1 leaves the slot visible with neither child shown.
        _bars.IsVisible = bars is > -1;
        _prospectMark.IsVisible = bars == -1;
        if (bars is > -1) _bars.Show(bars.Value);
        // The tooltip is set even when the slot is hidden, from the PlayingTime text, not from the
        // bar count.
        ToolTipProperties.SetText(_playingTime, $"Agreed playing time: {fig.PlayingTime}");
    }

    /// <summary>Binds one of the row's two mark icons: hidden where the mark is not offered, in the accent colour where on.</summary>
    private static void BindMark(Label icon, bool offered, bool on, string offTip, string onTip, Color onColor)
    {
        icon.IsVisible = offered;
        icon.TextColor = on ? onColor : ThemeColors.TextMoreMuted;
        ToolTipProperties.SetText(icon, on ? onTip : offTip);
    }

    /// <summary>Mark dimming: full where the mark is on or the row is hovered, else faded.</summary>
    private void RefreshMarkOpacity()
    {
        // A mark that is on stays at full opacity after the pointer leaves; one that is off fades
        // back to 0.4.
        _prospect.Opacity = _isHovered || _entry?.IsProspect == true ? 1 : 0.4;
        _retraining.Opacity = _isHovered || _entry?.IsRetraining == true ? 1 : 0.4;
    }

    private void Invoke(System.Windows.Input.ICommand? command)
    {
        // Needs a bound entry and a command that accepts it. An entry without a player still
        // counts, so assign or clear can run on an empty slot when the host allows it.
        if (_entry is not null && command?.CanExecute(_entry) == true) command.Execute(_entry);
    }

    private static void Tap(View view, Action action)
    {
        var gesture = new TapGestureRecognizer();
        gesture.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(gesture);
    }

    /// <summary>
    /// Icons start hidden with a transparent background and padding, and Bind reveals the ones that
    /// apply. A null tooltip leaves the tip unset, so Bind can set it later.
    /// </summary>
    private static Label Icon(string glyph, string? tooltip)
    {
        var icon = new Label
        {
            Text = glyph, FontFamily = "TablerIcons", FontSize = 13,
            TextColor = ThemeColors.TextMoreMuted, Padding = new Thickness(2, 1),
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent, IsVisible = false,
        };
        if (tooltip is not null) ToolTipProperties.SetText(icon, tooltip);
        return icon;
    }
}
