using System;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using IxreVia.ViewModels.Squad;
using FMDbApp.Converters;

namespace FMDbApp.Controls;

/// <summary>
/// One row of a squad slot. The whole row - name and figures - is the pick target, hovering lifts it; the hover icons beside the
/// name are the two marks and the open.
/// </summary>
internal sealed class SquadEntryRow
{
    /// <summary>Unset intent icons are visible but dim, so "not marked" reads as its own state and not as an absence; they light up on
    /// hover and at full strength once marked.</summary>
    private const double UnsetMarkOpacity = 0.35;

    /// <summary>How far a row marked for a future season recedes.</summary>
    private const double LaterSeasonOpacity = 0.55;

    private readonly Label _name = new()
    {
        FontSize = 10,
        FontFamily = "InterMedium",
        LineBreakMode = LineBreakMode.TailTruncation,
        VerticalOptions = LayoutOptions.Center,
    };

    private readonly Label _age = MonoCell();
    private readonly Label _column1 = MonoCell();
    private readonly Label _column2 = MonoCell();
    /// <summary>
    /// _clear is not among the name-cell icons. It takes its own place in the row through BuildRow.
    /// </summary>
    private readonly Label _open, _prospect, _futureSeason, _incoming, _clear;

    /// <summary>The open, prospect and future-season icons live in their own cell beside the name.</summary>
    private readonly Grid _nameCell;

    private readonly HorizontalStackLayout _icons;

    /// <summary>
    /// The entry is also the parameter passed to every command. While it is null, no tap does
    /// anything.
    /// </summary>
    private SquadSlotEntry _entry; // The row's entry, for the intent icons' hover opacity.

    /// <summary>Whether the pointer is over this row.</summary>
    private bool _isHovered;

    /// <summary>The width reserved per visible icon beside the name.</summary>
    private const double OpenIconWidth = 15;

    /// <summary>Whether this row belongs to the compact rowset.</summary>
    private readonly bool _compact;

    /// <summary>
    /// The owner here only builds the grid. Commands go through Owner, which Bind sets.
    /// </summary>
    public SquadEntryRow(ISquadRowHost owner, bool compact = false)
    {
        _compact = compact;
        _open = ActionIcon("\uEAC5");
        _open.IsVisible = false;
        ToolTipProperties.SetText(_open, "Open his page");

        _prospect = ActionIcon("\uEB43");
        _prospect.IsVisible = false;
        _futureSeason = ActionIcon("\uEA70");
        _futureSeason.IsVisible = false;
        // Someone is already on their way to this row.
        _incoming = ActionIcon("\uEB99");
        _incoming.TextColor = ThemeColors.Green;
        _incoming.IsVisible = false;
        _clear = ActionIcon("\uEB55");
        _clear.HorizontalOptions = LayoutOptions.End;
        _clear.IsVisible = false;
        ToolTipProperties.SetText(_clear, "Empty this row");

        // Children show in the order they are added, with the incoming mark first.
        var icons = new HorizontalStackLayout { Spacing = 0 };
        icons.Children.Add(_incoming);
        icons.Children.Add(_open);
        icons.Children.Add(_prospect);
        icons.Children.Add(_futureSeason);
        _icons = icons;

        var nameCell = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 1,
        };
        // The name's room is the cell's width minus the icons showing, recomputed whenever the cell is resized.
        nameCell.SizeChanged += (_, _) => FitName();
        Grid.SetColumn(_name, 0);
        Grid.SetColumn(icons, 1);
        nameCell.Children.Add(_name);
        nameCell.Children.Add(icons);
        _nameCell = nameCell;

        var grid = owner.BuildRow(nameCell, _age, _column1, _column2, _clear);
        grid.Padding = new Thickness(0, 2);

        grid.BackgroundColor = Colors.Transparent;

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Invoke(Owner?.AssignCommand);
        grid.GestureRecognizers.Add(tap);

        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) =>
        {
            // The flag is set before RefreshMarkOpacity, which reads it.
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

        // Owner is read at tap time, so rebinding to another host needs no re-wiring.
        Tap(_open, () => Invoke(Owner?.OpenPlayerCommand));
        Tap(_prospect, () => Invoke(Owner?.ToggleProspectCommand));
        Tap(_futureSeason, () => Invoke(Owner?.ToggleFutureSeasonCommand));
        Tap(_clear, () => Invoke(Owner?.ClearEntryCommand));

        View = grid;
    }

    public View View { get; }

    private ISquadRowHost Owner { get; set; }

    /// <summary>Gives the name the cell's width beyond the icons showing, so it moves the instant a row is filled or cleared.</summary>
    private void FitName()
    {
        // Before the first layout the width is not positive. SizeChanged calls this again once the
        // cell has a size.
        if (_nameCell.Width <= 0) return;
        // Counts only the icons beside the name; _clear lives outside _icons.
        var shown = _icons.Children.Count(icon => icon is View { IsVisible: true });
        // A 120-wide cell with three icons showing leaves 120 - 45 - 1 = 74 for the name. The
        // result never goes below zero.
        var budget = Math.Max(0, _nameCell.Width - (shown * OpenIconWidth) - _nameCell.ColumnSpacing);
        // Changes under half a unit are ignored, so a resize that leaves the budget the same does
        // not trigger another layout pass.
        if (Math.Abs(budget - _name.MaximumWidthRequest) >= 0.5) _name.MaximumWidthRequest = budget;
    }

    private void Invoke(ICommand command)
    {
        // Nothing runs without a bound entry or a command, or when the command refuses the entry.
        if (_entry != null && command is { } && command.CanExecute(_entry)) command.Execute(_entry);
    }

    private static void Tap(View view, Action action)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(tap);
    }

    private static Label ActionIcon(string glyph) => new()
    {
        Text = glyph,
        FontFamily = "TablerIcons",
        FontSize = 11,
        TextColor = ThemeColors.TextMoreMuted,
        BackgroundColor = Colors.Transparent,
        Padding = new Thickness(2, 3),
        VerticalOptions = LayoutOptions.Center,
    };

    private static Label MonoCell() => new()
    {
        FontSize = 9.5,
        FontFamily = "Mono",
        TextColor = ThemeColors.TextMuted,
        HorizontalTextAlignment = TextAlignment.End,
        VerticalOptions = LayoutOptions.Center,
    };

    /// <summary>Fills the row from its entry: a filled entry shows his figures, anything else shows as an empty row that can still be
    /// picked.</summary>
    public void Bind(SquadSlotEntry entry, ISquadRowHost owner)
    {
        // Rows are reused for other entries, so each branch resets every cell a previous entry may
        // have set.
        _entry = entry;
        Owner = owner;
        var player = entry?.Player;
        if (player == null)
        {
            _name.Text = "Empty";
            _name.TextColor = ThemeColors.TextMoreMuted;
            _name.FontSize = 9.5;
            _name.FontFamily = "InterRegular";
            _age.Text = "";
            _column1.Text = "";
            _column2.Text = "";
            _column1.TextDecorations = TextDecorations.None;
            _column2.TextDecorations = TextDecorations.None;
            ToolTipProperties.SetText(_column1, null);
            ToolTipProperties.SetText(_column2, null);
            _open.IsVisible = false;
            _incoming.IsVisible = false;
            _prospect.IsVisible = false;
            _futureSeason.IsVisible = false;
            // Asks the host whether this entry has any state worth clearing.
            _clear.IsVisible = entry != null && owner.CanRemoveRow(entry);
            ToolTipProperties.SetText(_clear, "Remove this row");
            SetFiguresOpacity(1);
            FitName();
            return;
        }
        _name.Text = _compact ? player.ShortName : player.Name;
        _name.TextColor = entry.IsFuture ? ThemeColors.TextMuted : ThemeColors.TextPrimary;
        _name.FontSize = _compact ? 11 : 10;
        _name.FontFamily = "InterMedium";
        _open.IsVisible = true;
        _incoming.IsVisible = player.IsIncoming;
        ToolTipProperties.SetText(_incoming, player.IncomingText);
        // Any filled row can be emptied.
        _clear.IsVisible = true;
        ToolTipProperties.SetText(_clear, entry.IsTransfer
            ? "Take him off the targets: he goes back to monitoring"
            : "Empty this row");

        if (_compact)
        {
            // The compact rowset shows the full name as a tooltip, no age and no prospect or future-season mark.
            ToolTipProperties.SetText(_name, player.Name);
            _age.Text = "";
            BindFigure(_column1, entry.PitchFitText, entry.PitchFitTone, projected: false);
            BindFigure(_column2, entry.PitchCaText, entry.PitchCaTone, projected: entry.PitchCaProjected);
            // This comes after BindFigure, which clears the tooltip of a figure that is not
            // projected.
            ToolTipProperties.SetText(_column1, "Role fit");
            // A projected figure keeps the tooltip BindFigure gave it.
            if (!entry.PitchCaProjected)
            {
                ToolTipProperties.SetText(_column2, "Effective CA, familiarity included");
            }
            // These must be hidden before FitName, which counts the visible icons.
            _prospect.IsVisible = false;
            _futureSeason.IsVisible = false;
            SetFiguresOpacity(1);
            FitName();
            return;
        }

        _age.Text = player.Age.ToString();
        BindFigure(_column1, entry.Column1Text, entry.Column1Tone, projected: entry.Column1Projected);
        BindFigure(_column2, entry.Column2Text, entry.Column2Tone, projected: entry.Column2Projected);

        BindMark(_prospect, entry.CanMarkProspect, entry.IsProspect,
            "Mark As Prospect (Backroom pass): read his scores, ability and attributes as projected",
            "Marked as a prospect: his scores, ability and attributes are projected (underlined). Click to unmark");
        BindMark(_futureSeason, entry.CanMarkFutureSeason, entry.IsFutureSeason,
            "Mark For Future Season",
            "Marked for a future season: left out of the transfer targets. Click to unmark");
        // This runs after _entry is set and the marks are bound, because it reads the entry's
        // marks.
        RefreshMarkOpacity();

        // Only the name and figures recede; the icons keep their own opacity.
        SetFiguresOpacity(entry.IsFutureSeason ? LaterSeasonOpacity : 1);
        FitName();
    }

    /// <summary>Sets a figure's text and tone; a projected figure is underlined and says so in its tooltip.</summary>
    private static void BindFigure(Label cell, string text, ScoreTone tone, bool projected)
    {
        cell.Text = text;
        cell.TextColor = FigureColor(tone);
        // Set either way, so an underline from a previous entry never carries over.
        cell.TextDecorations = projected ? TextDecorations.Underline : TextDecorations.None;
        ToolTipProperties.SetText(cell, projected ? "Projected - he is marked as a prospect" : null);
    }

    /// <summary>The figure's ink: the floor reads plain TextMuted, every other tone takes the converter's colour.</summary>
    private static Color FigureColor(ScoreTone tone) => tone == ScoreTone.Floor
        ? ThemeColors.TextMuted
        : ScoreToneColorConverter.ColorOf(tone);

    /// <summary>Fades the name and figures as a whole.</summary>
    private void SetFiguresOpacity(double opacity)
    {
        _name.Opacity = opacity;
        _age.Opacity = opacity;
        _column1.Opacity = opacity;
        _column2.Opacity = opacity;
    }

    /// <summary>Intent icons are shown full only while the pointer is over the row or they carry the mark.</summary>
    private void RefreshMarkOpacity()
    {
        // || binds tighter than ?:, so hover or the mark gives full strength.
        _prospect.Opacity = _isHovered || (_entry?.IsProspect ?? false) ? 1 : UnsetMarkOpacity;
        _futureSeason.Opacity = _isHovered || (_entry?.IsFutureSeason ?? false) ? 1 : UnsetMarkOpacity;
    }

    private static void BindMark(Label icon, bool offered, bool on, string offTip, string onTip)
    {
        // An icon that is not offered is hidden whatever its mark.
        icon.IsVisible = offered;
        // Colour shows the mark. Opacity is left to RefreshMarkOpacity.
        icon.TextColor = on ? ThemeColors.RagMid : ThemeColors.TextMoreMuted;
        ToolTipProperties.SetText(icon, on ? onTip : offTip);
    }
}
