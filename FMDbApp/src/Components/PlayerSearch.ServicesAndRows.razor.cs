/*
 * Declares the player search component's injected navigation, save-info and view-model services,
 * its per-instance result and search state, and static lookup tables that every instance shares.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using QRCoder;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using Radzen;
using Radzen.Blazor;
using FMDbApp.Services;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Components;

/// <summary>
/// Player Search: the criteria-built query over the loaded players and a results grid.
/// </summary>
public partial class PlayerSearch : ComponentBase, IDisposable
{
    [Inject]
    private PlayerNavigationService Navigation { get; set; } = null!;

    [Inject]
    private SaveInfoDialogService SaveInfo { get; set; } = null!;

    [Inject]
    private PlayerSearchViewModel DefaultVm { get; set; } = null!;

    private IList<PlayerRow> _rows = new List<PlayerRow>();
    private string _setupName = string.Empty;
    private string _searchedFilters = string.Empty;
    /// <summary>
    /// A set, so adding the same player id twice keeps one entry.
    /// </summary>
    private readonly HashSet<long> _shortlisted = new();
    /// <summary>
    /// Built once by BuildReaders when the type initializes, then shared by all instances.
    /// </summary>
    private static readonly Dictionary<string, Func<PlayerRow, object?>> Readers = BuildReaders();
    /// <summary>
    /// Pairs each of the two profile tiers with its display label.
    /// </summary>
    private static readonly (ProfileFilterTier Value, string Label)[] ProfileTierRows =
        { (ProfileFilterTier.Now, "NOW"), (ProfileFilterTier.Youth, "YOUTH") };
    /// <summary>
    /// Lasts one and a half seconds.
    /// </summary>
    private static readonly TimeSpan CopiedFeedback = TimeSpan.FromSeconds(1.5);
}
