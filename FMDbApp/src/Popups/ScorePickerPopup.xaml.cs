using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;
using FMDbApp.Models;

namespace FMDbApp.Popups;

/// <summary>A generic picker popup: title, short subtitle, a list of <see cref="ScorePickerCell"/>s and a
/// close button. The XAML auto-selects the single (one ring) or pair (two ring columns) cell template. The caller awaits
/// <see cref="Result"/>, which completes once a cell is picked or the popup is closed.</summary>
public partial class ScorePickerPopup : Popup
{
    private readonly TaskCompletionSource<string?> _result = new();

    /// <param name="cells">The picker cells, each with its own pick action already bound.</param>
    public ScorePickerPopup(string title, string subtitle, string emptyMessage, IReadOnlyList<ScorePickerCell> cells)
    {
        InitializeComponent();

        // One command serves every ring. Its parameter is the tapped ring's Id, so a pair cell
        // yields Left or Right depending on the tap.
        var pick = new AsyncRelayCommand<string>(OnPickedAsync);
        // A fresh (non-shared) context holding copies of the cells whose ring commands are bound to this popup.
        var wired = cells.Select(c => c with { PickCommand = pick }).ToList();

        BindingContext = new ScorePickerContext(title, subtitle, emptyMessage, wired);
    }

    /// <summary>The chosen cell's id, or <c>null</c> if the picker was closed without a pick (cancel / close).</summary>
    public Task<string?> Result => _result.Task;

    // Tap the chosen cell: close first, then resolve the caller's awaited Result.
    private Task OnPickedAsync(string? id) => CompleteAsync(id);

    private async Task CompleteAsync(string? id)
    {
        // The finally sets Result even if CloseAsync throws, so the caller never hangs.
        // TrySetResult keeps only the first id when a pick and a close overlap.
        try { await CloseAsync(); }
        finally { _result.TrySetResult(id); }
    }

    private async void OnCloseClicked(object? sender, EventArgs e) => await CompleteAsync(null);
}
