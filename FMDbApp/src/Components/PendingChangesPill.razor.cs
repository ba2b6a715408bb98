/*
 * Shows a button with the number of pending save edits, hidden while that number is zero, and
 * opens the pending-changes dialog when clicked. The count is copied from PendingSaveChanges on
 * initialization and refreshed on each Changed event; Dispose unsubscribes.
 */
using FMDbApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FMDbApp.Components;

/// <summary>
/// Shows how many save edits are waiting and opens the dialog that writes them.
/// </summary>
public class PendingChangesPill : ComponentBase, IDisposable
{
    [Inject] private PendingChangesDialogService Dialog { get; set; } = null!;
    [Inject] private PendingSaveChanges Pending { get; set; } = null!;

    private int _count;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (_count > 0)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "fm-pending-pill");
            builder.AddAttribute(3, "title", Tooltip);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (System.Func<System.Threading.Tasks.Task>)(() => this.Dialog.ShowAsync())));
            builder.AddMarkupContent(5, "<span class=\"fm-pending-dot\"></span>");
            builder.AddContent(6, Label);
            builder.CloseElement();
        }
    }
    private string Label => $"Sync to FM ({_count})";

    /// <summary>
    /// Switches between singular and plural wording: a count of 1 reads "1 change is", and 3 reads
    /// "3 changes are".
    /// </summary>
    private string Tooltip =>
        (_count == 1 ? "1 change is" : $"{_count} changes are")
        + " waiting to be written into your save. Save in Football Manager first, then sync them here.";

    protected override void OnInitialized()
    {
        _count = Pending.Count;
        Pending.Changed += OnChanged;
    }

    /// <summary>
    /// The event comes from a shared service, so the count is refreshed and the re-render requested
    /// through InvokeAsync on this component's dispatcher.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        _count = Pending.Count;
        StateHasChanged();
    });

    public void Dispose() => Pending.Changed -= OnChanged;
}
