using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using FMDbApp.Models;

namespace FMDbApp.Popups;

/// Everything the picker is asked to draw: the title, an explanation of what the
/// cells mean, a message for when there are none, and the cells themselves.
public sealed class ScorePickerContext
{
    public ScorePickerContext(string title, string subtitle, string emptyMessage, IReadOnlyList<ScorePickerCell> cells)
    {
        Title = title;
        Subtitle = subtitle;
        EmptyMessage = emptyMessage;
        Cells = cells;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string EmptyMessage { get; }
    public IReadOnlyList<ScorePickerCell> Cells { get; }
    /// <summary>
    /// When false, the view can show EmptyMessage instead of an empty grid.
    /// </summary>
    public bool HasScores => Cells.Count > 0;
}

/// Picks the template for a cell: the stacked pair for a score with an
/// evidence range, the plain cell for a bare score.
public sealed class ScorePickerCellTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Single { get; set; }
    public DataTemplate? Pair { get; set; }

    /// <summary>
    /// Anything that is not a pair cell gets Single, even items that are not ScorePickerCell. The
    /// result is null if that template was never set.
    /// </summary>
    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container) =>
        item is ScorePickerCell cell && cell.IsPair ? Pair : Single;
}
