/*
 * Builds a popup for picking one formation and the possession phases it applies to, then hands
 * that choice to the caller through Result. The constructor resolves the starting key, builds
 * every tile into _tiles, and only then paints and lights a phase button, so painting has tiles to
 * reach. A tile tap changes _formationKey and repaints all tiles, and the phase buttons set two
 * flags. Apply or Cancel stores _pending before closing, and both the Closed handler and
 * CompleteAsync use TrySetResult, so the first to run decides the result.
 */
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Popups;

/// <summary>
/// A grid of every set formation shown in miniature, grouped in labelled bands.
/// Nothing applies until the user taps Apply, so Close or an outside tap changes nothing.
/// </summary>
public partial class SquadQuicksetPopup : Popup
{
    private const double TileGap = 6;
    private const int Columns = 3;

    private readonly TaskCompletionSource<SquadQuicksetChoice?> _result = new();
    /// <summary>
    /// Maps each formation key to its tile and thumbnail so repainting can reach them; a duplicate
    /// key keeps only the last tile built.
    /// </summary>
    private readonly Dictionary<string, (Border tile, FormationThumbView thumb)> _tiles = new(StringComparer.Ordinal);

    /// <summary>
    /// Stays null unless Apply or Cancel runs, so any other close yields null.
    /// </summary>
    private SquadQuicksetChoice? _pending;
    private bool _inPossession;
    private bool _outOfPossession;
    private string _formationKey;

    /// <param name="phase">The phase the tab was opened with, which decides which button opens lit.</param>
    public SquadQuicksetPopup(ScoringPhase phase, string formationKey)
    {
        InitializeComponent();

        // A null or unknown key falls back to the default formation, so one tile is always
        // selected.
        _formationKey = SquadFormations.Find(formationKey)?.Key ?? SquadFormations.Default.Key;

        BuildShapes();
        PaintTiles();
        // Any phase other than the two named leaves both flags false and no button lit.
        SetPhases(
            inPossession: phase is ScoringPhase.InPossession,
            outOfPossession: phase is ScoringPhase.OutOfPossession);

        // Fires on every close, including an outside tap, which reports whatever _pending holds.
        Closed += (_, _) => _result.TrySetResult(_pending);
    }

    public Task<SquadQuicksetChoice?> Result => _result.Task;

    /// <summary>One labelled band per group, its formations in rows of three.</summary>
    private void BuildShapes()
    {
        foreach (var (label, formations) in SquadFormations.Groups)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    [.. Enumerable.Range(0, Columns).Select(_ => new ColumnDefinition(GridLength.Star))]),
                ColumnSpacing = TileGap,
                RowSpacing = TileGap,
            };

            // With seven formations, indexes 0, 3 and 6 each add a row, so there are three rows;
            // index 4 lands in column 1, row 1.
            for (var index = 0; index < formations.Count; index++)
            {
                if (index % Columns == 0)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                }

                var tile = BuildTile(formations[index]);
                grid.Add(tile, index % Columns, index / Columns);
            }

            ShapeGroups.Children.Add(new VerticalStackLayout
            {
                Spacing = 5,
                Children =
                {
                    new Label
                    {
                        Text = label.ToUpperInvariant(),
                        Style = (Style)Application.Current!.Resources["EyebrowLabelStyle"],
                    },
                    grid,
                },
            });
        }
    }

    private Border BuildTile(SquadFormation formation)
    {
        var name = new Label
        {
            Text = formation.Name,
            FontFamily = "Mono",
            FontSize = 12.5,
            TextColor = ThemeColors.TextPrimary,
            LineBreakMode = LineBreakMode.NoWrap,
            HorizontalOptions = LayoutOptions.Center,
        };

        var thumb = new FormationThumbView(formation) { HorizontalOptions = LayoutOptions.Center };

        // A tile is a Border, the chip idiom: it draws its own stroke and takes the gesture.
        var tile = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = (CornerRadius)6 },
            StrokeThickness = 1,
            Padding = new Thickness(8, 6, 8, 8),
            Content = new VerticalStackLayout { Spacing = 5, Children = { name, thumb } },
        };

        ToolTipProperties.SetText(tile, formation.Description);

        tile.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                // Selection only moves the key; nothing is applied until Apply.
                _formationKey = formation.Key;
                // Repaints every tile so the previously selected one loses its accent.
                PaintTiles();
            }),
        });

        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) =>
        {
            // Hovering the selected tile keeps its accent stroke.
            if (formation.Key != _formationKey)
            {
                tile.Stroke = (Brush)ThemeColors.Line;
            }
        };
        // Leaving restores the full painted state, whether the tile is selected or not.
        pointer.PointerExited += (_, _) => PaintTile(tile, thumb, formation.Key == _formationKey);
        tile.GestureRecognizers.Add(pointer);

        // Registration here is what lets PaintTiles find the tile later.
        _tiles[formation.Key] = (tile, thumb);

        return tile;
    }

    private void PaintTiles()
    {
        foreach (var (key, (tile, thumb)) in _tiles)
        {
            PaintTile(tile, thumb, key == _formationKey);
        }
    }

    private static void PaintTile(Border tile, FormationThumbView thumb, bool isOn)
    {
        tile.BackgroundColor = isOn ? ThemeColors.AccentTint : ThemeColors.Surface2;
        tile.Stroke = (Brush)(isOn ? ThemeColors.AccentEdge : ThemeColors.LineSoft);
        thumb.IsOn = isOn;
    }

    // ───────────────── Phases ─────────────────

    private void OnInPossessionClicked(object? sender, EventArgs e) => SetPhases(inPossession: true, outOfPossession: false);

    private void OnOutOfPossessionClicked(object? sender, EventArgs e) => SetPhases(inPossession: false, outOfPossession: true);

    private void OnBothPhasesClicked(object? sender, EventArgs e) => SetPhases(inPossession: true, outOfPossession: true);

    private void SetPhases(bool inPossession, bool outOfPossession)
    {
        _inPossession = inPossession;
        _outOfPossession = outOfPossession;

        // At most one of the three buttons lights: both flags lights only Both, and a single flag
        // lights its own button.
        Paint(InPossessionButton, inPossession && !outOfPossession);
        Paint(OutOfPossessionButton, outOfPossession && !inPossession);
        Paint(BothPhasesButton, inPossession && outOfPossession);
    }

    private static void Paint(Button button, bool isOn)
    {
        button.BackgroundColor = isOn ? ThemeColors.AccentTint : Colors.Transparent;
        button.TextColor = isOn ? ThemeColors.TextPrimary : ThemeColors.TextMoreMuted;
    }

    // ───────────────── Completion ─────────────────

    private async Task CompleteAsync(SquadQuicksetChoice? result)
    {
        // Set before closing so the Closed handler, if it runs first, reports this value.
        _pending = result;
        try
        {
            await CloseAsync();
        }
        finally
        {
            // Runs even if CloseAsync throws, so the awaiting caller is never left waiting; if
            // Closed already completed the task, this does nothing.
            _result.TrySetResult(_pending);
        }
    }

    /// <summary>
    /// Captures the key and flags at the moment of the tap, for example a 4-4-2 key with only
    /// in-possession set.
    /// </summary>
    private async void OnApplyClicked(object? sender, EventArgs e)
        => await CompleteAsync(new SquadQuicksetChoice(_formationKey, _inPossession, _outOfPossession));

    /// <summary>
    /// A null result means the caller should apply nothing.
    /// </summary>
    private async void OnCancelClicked(object? sender, EventArgs e) => await CompleteAsync(null);
}
