using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMDbApp.ViewModels;
using FMTools;
using FMTools.Models;
using Radzen;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;

namespace FMDbApp.Components;

public partial class SimilarPlayers : IDisposable
{
    [Inject] NonCheatMode NonCheatMode { get; set; } = default!;
    [Inject] PendingSaveChanges Pending { get; set; } = default!;
    [Inject] ShortlistService Shortlist { get; set; } = default!;
    [Inject] PluginSetupDialogService PluginSetup { get; set; } = default!;
    [Inject] PassPromptService Pass { get; set; } = default!;
    [Inject] PlayerNavigationService Navigation { get; set; } = default!;
    [Inject] SaveInfoDialogService SaveInfo { get; set; } = default!;
    [Inject] SimilarPlayersViewModel Vm { get; set; } = default!;

    private bool _filtersOpen = true;

    /// <summary>
    /// The players currently on this save's shortlist - seeded once, then kept in step with the
    /// + button's add/remove, and refreshed when the save's pending shortlist changes are discarded.
    /// </summary>
    private readonly HashSet<long> _shortlisted = [];

    /// <summary>
    /// Whether the target's shape popover is open. It opens as a panel below the shape button.
    /// </summary>
    private bool _showShape;

    /// <summary>
    /// Key of the projected-attributes checkbox. Advancing it makes Radzen rebuild the checkbox,
    /// dropping the checked state it still holds in its own markup.
    /// </summary>
    private int _projectedKey;

    // One "shortlist edit failed" echo at a time: the record id that failed, its reason. Cleared
    // by the next successful change.
    private long? _shortlistFailedId;
    private string? _shortlistError;

    // Plain, currentColor SVGs so the icon buttons follow the surrounding text colour.
    private const string ShapeIcon =
        """
        <svg viewBox="0 0 24 24" width="15" height="15" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M3 12h18M6 12V5M10 12V8M14 12v5M18 12v7" />
        </svg>
        """;

    // Tick for the shortlist button when the player is on it; plus for adding.
    private const string TickIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2.5" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M5 12.5 10 17.5 19 7" />
        </svg>
        """;

    private const string PlusIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M12 5v14M5 12h14" />
        </svg>
        """;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the awaited shortlist read, so a change during that read still reaches
        // the page.
        Vm.PropertyChanged += OnViewModelChanged;
        Pending.Discarded += OnPendingDiscarded;
        NonCheatMode.Changed += OnNonCheatChanged;
        await ReloadShortlistedAsync();
    }

    private async Task OnUseProjectedChanged(bool value)
    {
        // Turning the switch off always goes through here. Turning it on sticks only when a
        // projection exists, so the switch never shows on while the comparison reads current
        // attributes.
        if (!value || Vm.CanUseProjection)
        {
            Vm.UseProjectedAttributes = value && Vm.HasProjection;
            return;
        }

        // Before Backroom has ever seen the save the projection pass has no rows, so the
        // comparison would silently fall back to current reads while the switch stayed on. Ask
        // for the pass and only turn the switch on once it has projected the opened save. Snap
        // it back first and force a fresh checkbox instance, because Radzen still holds the
        // previous checked state inside its own markup.
        Vm.UseProjectedAttributes = false;
        _projectedKey++;
        StateHasChanged();

        // If the pass is declined or brings no projection, the switch stays off on the fresh
        // checkbox instance.
        if (await Pass.EnsureAsync("projection") && Vm.HasProjection)
        {
            Vm.UseProjectedAttributes = true;
        }
        // Repaint once more after the awaited prompt, so the final on or off state shows.
        StateHasChanged();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SimilarPlayersViewModel.Target))
        {
            // A different target closes the shape panel opened for the previous one.
            _showShape = false;
        }
        // The view model may raise this off the Blazor thread, so the repaint is marshalled.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task SearchAsync()
    {
        // The search replaces the page that the open shape panel was built from.
        _showShape = false;
        await Vm.SearchAsync();
        // Reloaded after every search so the new rows show the save's current shortlist.
        await ReloadShortlistedAsync();
    }

    private void Reset()
    {
        Vm.Reset();
        StateHasChanged();
    }

    private Task OnRowSelect(SimilarPlayerDto player) => Navigation.ShowPlayerAsync(player.Row.UniqueId);

    // Discard may finish off the Blazor thread; reload and repaint on the Blazor one.
    // Fires for every part this circuit has pending, so repaint only for the shortlist's own.
    private void OnPendingDiscarded(PendingSavePart part)
    {
        if (part == PendingSavePart.PlayerShortlists)
        {
            _ = InvokeAsync(async () =>
            {
                await ReloadShortlistedAsync();
                StateHasChanged();
            });
        }
    }

    private async Task ReloadShortlistedAsync()
    {
        // Cleared before the read, so a failed read leaves an empty set and no ids from an earlier
        // save.
        _shortlisted.Clear();
        try
        {
            // The read runs off the Blazor thread. Each uint id widens to the set's long.
            foreach (uint id in await Task.Run(Shortlist.CurrentPlayerIds))
                _shortlisted.Add(id);
        }
        catch
        {
            // A missing or unreadable save just means nothing is on it.
        }
    }

    // The name cell's + button: adds the player to the save's shortlist, or removes him when he is on it.
    private RenderFragment ShortlistButton(PlayerRow player) => __builder =>
    {
        bool on = _shortlisted.Contains(player.UniqueId);
        // A failed edit outranks the on-list state: the tooltip shows the error and the icon falls
        // back to the plus.
        bool failed = _shortlistFailedId == player.UniqueId;

        string title = on
            ? $"Remove {player.Name} from the {Shortlist.CurrentName} shortlist"
            : $"Add {player.Name} to the {Shortlist.CurrentName} shortlist";

        string tooltip = failed
            ? _shortlistError ?? "Could not change the shortlist"
            : on ? $"{player.Name} is on the {Shortlist.CurrentName} shortlist - click to remove" : title;

        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", failed ? "fm-copy fm-add-failed" : (on ? "fm-copy fm-on-list" : "fm-copy"));
        __builder.AddAttribute(3, "title", tooltip);
        // The accessible name keeps the action wording even while the title carries the error.
        __builder.AddAttribute(4, "aria-label", title);
        __builder.AddAttribute(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(
            this, () => ToggleShortlistAsync(player)));
        // Without this, clicking the button would also select the row and open the player's page
        // through RowSelect.
        __builder.AddEventStopPropagationAttribute(6, "onclick", true);
        __builder.AddContent(7, new MarkupString(on && !failed ? TickIcon : PlusIcon));
        __builder.CloseElement();
    };

    private async Task ToggleShortlistAsync(PlayerRow player)
    {
        long id = player.UniqueId;
        // Add or remove is chosen from the local set. The Already outcomes below bring that set
        // back in step with the save when the two have drifted.
        bool removing = _shortlisted.Contains(id);

        var outcome = await Task.Run(() => removing ? Shortlist.Remove(id) : Shortlist.Add(id));
        switch (outcome.Outcome)
        {
            case IxreVia.Contracts.Import.ShortlistChange.Added:
            case IxreVia.Contracts.Import.ShortlistChange.AlreadyPresent:
            {
                _shortlisted.Add(id);
                _shortlistFailedId = null;
                _shortlistError = null;
                break;
            }

            case IxreVia.Contracts.Import.ShortlistChange.Removed:
            case IxreVia.Contracts.Import.ShortlistChange.NotPresent:
            {
                _shortlisted.Remove(id);
                _shortlistFailedId = null;
                _shortlistError = null;
                break;
            }

            // Any other outcome records this id as the only failed one and leaves the set as it
            // was.
            default:
            {
                _shortlistFailedId = id;
                _shortlistError = outcome.Error;
                break;
            }
        }
        StateHasChanged();
    }

    private static int Rank(SimilarPlayersPageDto result, SimilarPlayerDto player)
    {
        // The rank is the player's position in the page.
        for (int i = 0; i < result.Players.Count; i++)
        {
            // Matches by reference, not position in the grid, so sorting a column leaves the rank
            // at the search order. A row not in the page gets 0.
            if (ReferenceEquals(result.Players[i], player))
                return i + 1;
        }
        return 0;
    }

    private string SharedTraitNames(PlayerRow row)
    {
        // Trait names match case-insensitively. The shared names keep the candidate's spelling and
        // order, and a missing target has no traits to share.
        var targetTraits = TraitValues(Vm.Target?.Traits)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var shared = TraitValues(row.Traits)
            .Where(targetTraits.Contains)
            .ToList();
        return shared.Count == 0 ? "No traits in common" : string.Join(", ", shared);
    }

    // A comma-separated trait list as its trimmed, non-empty names.
    internal static IEnumerable<string> TraitValues(string? traits) =>
        (traits ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Colour band for a position score out of 100.
    private static string RoleScoreClass(int? value) => value switch
    {
        null => "fm-score-none",
        >= 70 => "fm-attr-good",
        >= 55 => "fm-attr-high",
        >= 40 => "fm-attr-mid",
        _ => "fm-attr-low"
    };

    // With ability hidden, the effective-CA figures are shown as our star rating instead.
    private string EffectiveCaLabel => Vm.Figures.ShowsAbility ? "Ef.CA" : "Rating";

    private string EffectiveCaHeaderTitle => Vm.Figures.ShowsAbility
        ? "Effective CA: the CA his attributes are worth to the match engine at his best familiar position."
        : "Our rating at his best familiar position, in stars against the best player each club in your league has there.";

    /// <summary>
    /// Bands by effective minus actual CA. For example, 150 against 140 is +10, good; 130 against
    /// 140 is -10, mid; 120 against 140 is -20, low.
    /// </summary>
    private string EffectiveCaCellClass(PlayerRow row) => Vm.Figures.ShowsAbility
        ? EffectiveCaClass(row.MeEffectiveCa, row.CurrentAbility)
        : "fm-stars";

    /// <summary>
    /// A missing peak gets the empty band in either mode.
    /// </summary>
    private string PeakEffectiveCaCellClass(PlayerRow row) => row.PeakMeEffectiveCa.HasValue
        ? (Vm.Figures.ShowsAbility ? EffectiveCaClass(row.PeakMeEffectiveCa, row.CurrentAbility) : "fm-stars")
        : "fm-score-none";

    private void OnNonCheatChanged() => _ = InvokeAsync(() =>
    {
        // Copying the mode's figures switches the labels, the columns and the ability filters
        // together.
        Vm.Figures = NonCheatMode.Figures;
        StateHasChanged();
    });

    // Colour band for an effective CA measured against his actual CA.
    private static string EffectiveCaClass(int? effective, int currentAbility) => effective switch
    {
        null => "fm-score-none",
        _ when effective.Value - currentAbility >= 5 => "fm-attr-good",
        _ when effective.Value - currentAbility >= -5 => "fm-attr-high",
        _ when effective.Value - currentAbility >= -15 => "fm-attr-mid",
        _ => "fm-attr-low"
    };


    public void Dispose()
    {
        // Unhooks the three handlers added in OnInitializedAsync, so no event reaches a disposed
        // page.
        Vm.PropertyChanged -= OnViewModelChanged;
        Pending.Discarded -= OnPendingDiscarded;
        NonCheatMode.Changed -= OnNonCheatChanged;
    }
}
