/*
 * Holds the init-only settings for one player search view: the required view model and title,
 * optional render fragments for the header, filter popup and each row, flags that hide parts of
 * the view, and two change callbacks.
 */
using IxreVia.ViewModels.Players;
using IxreVia.Contracts;
using Microsoft.AspNetCore.Components;

namespace FMDbApp.Components;

public sealed class PlayerSearchHost
{
    public required PlayerSearchViewModel Search { get; init; }
    public required string Title { get; init; }
    public RenderFragment? Header { get; init; }
    public RenderFragment? FilterPopupFooter { get; init; }
    public RenderFragment? FilterPopupActions { get; init; }
    public bool HideFilterButtons { get; init; }
    public RenderFragment<PlayerRow>? FirstSeen { get; init; }
    public RenderFragment<PlayerRow>? RowAction { get; init; }
    public bool HideChart { get; init; }
    public bool HideScope { get; init; }
    /// <summary>
    /// Receives an int count. The queried async callback is separate, at QueryChanged.
    /// </summary>
    public Action<int>? CountChanged { get; init; }
    public Func<Task>? QueryChanged { get; init; }
}
