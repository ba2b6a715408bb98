/*
 * Shows a player search over the open career's newgens that are new since the watch document's
 * watermark and not yet marked seen. StartAsync loads that per-career document and reads the new
 * sightings. It then builds two search view models with the same constraint: one drives the grid
 * through a PlayerSearchHost, and the other only counts matches for the other saved searches'
 * pills. Each action (select, new, rename, save as, delete, mark, undo) changes the document and
 * writes it back through Watch.SaveAsync. Most actions also bump _generation so the keyed
 * PlayerSearch component is rebuilt. Marks feed back into the constraint through _seen, so the
 * regens must be re-read after each mark change and before the grid reloads.
 */
using System.Globalization;
using System.Text.Json;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Settings;
using IxreVia.ViewModels.Squad;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FMDbApp.Components;

/// <summary>
/// The supporter's standing Newgen watch: a player search limited to regens first seen since the last mark.
///
/// The supporter names each search, keeps a saved set of filters for it, switches between them, and marks what a search
/// lists as seen. The searches and the marks live in one document kept per career, and a search he no longer wants can be
/// deleted. Adding a prospect shortlists the regen and puts him in the squad planner's Transfers.
/// </summary>
public class RegenWatcher : ComponentBase, IDisposable
{
    /// <summary>
    /// Settings key for both view models' column layout, so the grid and the off-screen counter
    /// share one layout under this key.
    /// </summary>
    private const string ColumnsKey = "regen-watcher-columns";

    /// <summary>
    /// Stays true until StartAsync finishes; BuildRenderTree shows only the waiting message
    /// meanwhile, and StartAsync sets it again on every database update.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Key returned by Watch.LoadAsync; every SaveAsync passes it, so the document is written back
    /// for the career it was read from.
    /// </summary>
    private string _careerKey = "";
    /// <summary>
    /// Starts as an empty document so LastMark, CountText and the fragments can read it before the
    /// first load completes.
    /// </summary>
    private RegenWatchDocument _document = new();
    /// <summary>
    /// When set, the page shows this text instead of the grid.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// Sightings after the watermark whose holder id is not in _seen. The header counts,
    /// LatestSeen, SaveCount and Others all derive from this list.
    /// </summary>
    private IReadOnlyList<NewRegenSighting> _regens = [];

    /// <summary>
    /// _search feeds the grid through _host, while _counter never renders and is only restored and
    /// counted for the other searches' pills.
    /// </summary>
    private PlayerSearchViewModel? _search;
    private PlayerSearchViewModel? _counter;
    /// <summary>
    /// Captured by reference on each render of the keyed PlayerSearch, so it always points at the
    /// current generation's instance.
    /// </summary>
    private PlayerSearch? _component;
    private PlayerSearchHost? _host;
    /// <summary>
    /// Used as the PlayerSearch component key; incrementing it makes Blazor discard the old
    /// component and build a new one over the host's search.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Latest match count the host reported for the active search. It is shown on the active pill
    /// and in the header, and subtracted from the regen count in Others.
    /// </summary>
    private int _shown;
    private bool _confirmMark;
    private bool _confirmDelete;
    /// <summary>
    /// Null while no naming dialog is open; otherwise it selects whether the dialog creates or
    /// renames.
    /// </summary>
    private Naming? _naming;
    private string _name = "";
    private string _saveAsName = "";
    private bool _savingAs;
    /// <summary>
    /// JSON of the last snapshot that was saved or restored, compared by RememberFilterAsync so an
    /// unchanged filter is not written again.
    /// </summary>
    private string _savedFilter = "";
    /// <summary>
    /// Holder ids from all marks, handed to the filter as SeenHolderIds; ReadRegensAsync replaces
    /// the set, and the constraint lambda reads the field each time it runs.
    /// </summary>
    private HashSet<long> _seen = [];
    /// <summary>
    /// Pill counts by search id; a missing entry makes CountText return an empty string, so the
    /// pill shows no number.
    /// </summary>
    private readonly Dictionary<string, long> _counts = [];
    /// <summary>
    /// First-seen game date per unique id, taken from the last sighting in that id's group;
    /// FirstSeenCell formats it.
    /// </summary>
    private Dictionary<long, string> _firstSeen = [];
    /// <summary>
    /// Set when a new search is created, because the popup belongs to a component that exists only
    /// after the next render.
    /// </summary>
    private bool _openFiltersAfterRender;

    private enum Naming
    {
        New,
        Rename,
    }
    /// <summary>
    /// True when the "projection" entitlement is missing; it locks scores, forces a
    /// potential-ability sort, hides the scope and adds the locked footer.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Compared with each row's ClubId so the prospect button is left off the supporter's own
    /// players.
    /// </summary>
    private uint _managedClub;
    /// <summary>
    /// Unique id to the highest holder id among that regen's sightings; MarkAsync uses it to turn
    /// grid ids into holder ids.
    /// </summary>
    private Dictionary<long, long> _holderByUid = [];
    /// <summary>
    /// Unique id to the planner slot label, kept only for this component's lifetime and shown in
    /// the row button.
    /// </summary>
    private readonly Dictionary<long, string> _prospects = [];
    private string? _notice;
    private bool _noticeIsGood;

    [Inject] private SquadPlannerViewModel Planner { get; set; } = null!;
    [Inject] private PassPromptService Pass { get; set; } = null!;
    [Inject] private EntitlementService Entitlements { get; set; } = null!;
    [Inject] private ShortlistService Shortlist { get; set; } = null!;
    [Inject] private SaveWatchService SaveWatch { get; set; } = null!;
    [Inject] private PlayerDatabaseService Database { get; set; } = null!;
    [Inject] private RegenWatchService Watch { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    private RegenMark? LastMark => _document.LastMark;
    /// <summary>
    /// Regens the active search does not list: with 12 new regens and 5 shown this gives 7, and it
    /// is clamped so it never goes below zero.
    /// </summary>
    private int Others => Math.Max(0, _regens.Count - _shown);
    /// <summary>
    /// Largest first-seen date by string comparison; the generic Max skips null dates and returns
    /// null when all are null, which then becomes "".
    /// </summary>
    private string LatestSeen => _regens.Count > 0 ? _regens.Max(r => r.FirstSeenGameDate) ?? "" : "";
    /// <summary>
    /// Number of distinct first-seen dates, shown as the number of saves: dates A, A and B give 2,
    /// and null counts as one distinct value.
    /// </summary>
    private int SaveCount => _regens.Select(r => r.FirstSeenGameDate).Distinct().Count();

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load, so a database rebuild reloads the watch; Dispose
        // removes the same handler.
        SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
        await StartAsync();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The flag is cleared before opening so the popup opens once, and only after the new
        // component's reference has been captured.
        if (_openFiltersAfterRender && _component is { } search)
        {
            _openFiltersAfterRender = false;
            search.OpenFilters();
        }
    }

    public void Dispose() => SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;

    /// <summary>
    /// The event can arrive outside the renderer's context, so InvokeAsync marshals the reload, and
    /// StateHasChanged is called because no UI event triggered it.
    /// </summary>
    private void OnDatabaseUpdated(BuildOutcome _) => InvokeAsync(async () =>
    {
        await StartAsync();
        StateHasChanged();
    });

    private async Task StartAsync()
    {
        _loading = true;
        _problem = null;
        // A null result means no career is open, and the page shows the prompt instead of a grid.
        var opened = await Watch.LoadAsync();
        if (opened is not { } found)
        {
            _problem = "Open a career to see its new regens.";
            _loading = false;
            return;
        }
        var (key, document) = found;
        _careerKey = key;
        _document = document;
        // Runs the managed-club read on the thread pool so the UI thread stays free.
        _managedClub = await Task.Run(Database.ManagedClubId);
        _locked = !Entitlements.Has("projection");

        // The regens are read before the search is built and loaded, so the watermark and _seen
        // that its constraint reads are current for its first query.
        await ReadRegensAsync();
        var search = NewSearch();
        // Without the pass the grid sorts on potential ability; a null leaves the search's own
        // default sort.
        search.DefaultSortOverride = _locked ? nameof(PlayerRow.PotentialAbility) : null;
        await search.LoadAsync();
        // The document is saved only when Migrate reports a change.
        if (_document.Migrate()) await Watch.SaveAsync(_careerKey, _document);

        // An existing active search restores its filters. Otherwise a first "All regens" search is
        // made with default columns and projection on only when unlocked and available.
        if (_document.Active is { } active)
        {
            search.RestoreSnapshot(active.Filter);
        }
        else
        {
            search.UseProjectedAttributes = !_locked && search.HasProjection;
            ApplyDefaultColumns(search);
            await search.SaveColumnsAsync();
            _document.Add("All regens", search.TakeSnapshot());
            await Watch.SaveAsync(_careerKey, _document);
        }
        // Records what the grid now holds, so RememberFilterAsync ignores the first report if the
        // filters have not changed.
        _savedFilter = Serialized(search);

        _search = search;
        // A second view model built the same way, so the pill counts use the same newgen
        // constraint as the grid.
        _counter = NewSearch();
        await _counter.LoadAsync();
        _host = new PlayerSearchHost
        {
            Search = search,
            Title = "New regens",
            Header = HeaderContent,
            FilterPopupFooter = _locked ? LockedFilters : null,
            FilterPopupActions = SaveAsActions,
            HideFilterButtons = true,
            FirstSeen = FirstSeenCell,
            RowAction = ActionCell,
            HideChart = true,
            HideScope = _locked,
            CountChanged = OnCountChanged,
            QueryChanged = RememberFilterAsync,
        };
        // The key bump forces a fresh PlayerSearch over the new host, including when StartAsync
        // runs again after a database update.
        _generation++;
        _loading = false;
        // Counting the other searches comes last, after the loading flag is cleared, so the grid
        // can show before the pill counts arrive.
        await CountOthersAsync();
    }

    private PlayerSearchViewModel NewSearch()
    {
        // ActivatorUtilities supplies the other constructor arguments from Services, while this
        // call passes its own ColumnLayoutStore built on the shared columns key.
        var search = ActivatorUtilities.CreateInstance<PlayerSearchViewModel>(Services,
            new ColumnLayoutStore(Services.GetRequiredService<IUserSettings>(), ColumnsKey));
        search.ScoresLocked = _locked;
        // The newgen filter is hidden from the supporter because the constraint below always
        // forces it on.
        search.HiddenIdentityFilters = new HashSet<string>(StringComparer.Ordinal) { nameof(PlayerFilter.IsNewgen) };
        // ClubId is always fetched because ActionCell compares it with _managedClub even when the
        // column is hidden.
        search.AlwaysRequestedColumns = [nameof(PlayerRow.ClubId)];
        // Applied to every filter the search builds. It pins the query to confirmed newgens after
        // the watermark and excludes seen holders, passing null instead of an empty set. It also
        // clears the loaded-league and not-null restrictions.
        search.FilterConstraint = filter =>
        {
            filter.IsNewgen = true;
            filter.ConfirmedNewgensOnly = true;
            filter.NewAfterHolderId = _document.Watermark;
            filter.SeenHolderIds = _seen.Count == 0 ? null : _seen;
            filter.IsInLoadedLeague = null;
            filter.NotNullColumns.Clear();
        };
        return search;
    }

    private async Task ReadRegensAsync()
    {
        // Seen holders come from the marks, so after Undo removes a mark its holders count as new
        // again.
        _seen = _document.SeenHolders();
        var read = await Watch.ReadNewAsync(_document.Watermark);
        // Example: sightings for holders 10, 11 and 12 with 11 already marked leave 10 and 12.
        _regens = read.Where(r => !_seen.Contains(r.HolderId)).ToList();
        // One regen can have several sightings; grouping by unique id keeps one date and the
        // highest holder id per regen.
        _firstSeen = _regens.GroupBy(r => r.UniqueId).ToDictionary(g => g.Key, g => g.Last().FirstSeenGameDate ?? "");
        _holderByUid = _regens.GroupBy(r => r.UniqueId).ToDictionary(g => g.Key, g => g.Max(r => r.HolderId));
    }

    private void OnCountChanged(int count)
    {
        _shown = count;
        // The active search's count is also cached, so its pill keeps a number after another
        // search is selected.
        if (_document.Active is { } active) _counts[active.Id] = count;
    }

    /// <summary>
    /// Counts the other searches for their pills. Each one is counted with the filters it holds, under the projection the grid
    /// uses; the search on screen is counted by the host as it renders.
    /// </summary>
    private async Task CountOthersAsync()
    {
        if (_counter is not { } counter) return;
        // Loops over a copy of the list; searches are counted one at a time on the single counter
        // instance.
        foreach (var search in _document.Searches.ToList())
        {
            // The active search is skipped because the host reports its count through
            // OnCountChanged.
            if (search.Id == _document.ActiveSearchId) continue;
            try
            {
                // Each saved filter is counted with the grid's current projection setting instead
                // of the one stored in it, so pill numbers match what selecting it would show.
                counter.RestoreSnapshot(search.Filter with { UseProjectedAttributes = _search?.UseProjectedAttributes ?? false });
                _counts[search.Id] = await counter.CountMatchesAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed count drops the cached number, so that pill shows none instead of a
                // stale one; OutOfMemoryException is not caught.
                _counts.Remove(search.Id);
            }
        }
        // A single re-render after the loop updates all pills together.
        StateHasChanged();
    }

    /// <summary>
    /// A new watch shows name, age, club, position, current ability, potential ability and asking price, along with every
    /// wage and yes/no column the catalogue carries.
    /// </summary>
    private void ApplyDefaultColumns(PlayerSearchViewModel search)
    {
        string[] wanted = ["Name", "Age", "Club", "PositionSummary", "CurrentAbility", "PotentialAbility", "AskingPriceGbp"];
        // Each catalogue column is set explicitly: shown when its property is in the wanted list
        // or its scale is wage or boolean, and hidden otherwise.
        foreach (var column in search.Catalogue)
            search.SetColumnVisible(column, wanted.Contains(column.Property)
                || column.Scale is PlayerColumnScale.Wage or PlayerColumnScale.Boolean);
    }

    /// <summary>
    /// The serialized snapshot serves as an equality check between the grid's filters and the last
    /// saved ones.
    /// </summary>
    private static string Serialized(PlayerSearchViewModel search) => JsonSerializer.Serialize(search.TakeSnapshot());

    /// <summary>Writes back what the supporter set in the filter popup against the active search, so the card remembers it.</summary>
    private async Task RememberFilterAsync()
    {
        // Nothing is saved while no search is loaded or the document has no active search.
        if (_search is null || _document.Active is not { } active) return;
        var current = Serialized(_search);
        // Equal JSON means nothing changed since the last save or restore, so the document is not
        // rewritten.
        if (current == _savedFilter) return;
        _savedFilter = current;
        active.Filter = _search.TakeSnapshot();
        await Watch.SaveAsync(_careerKey, _document);
    }

    /// <summary>Restores another search's filters, keeping the projection setting the grid uses.</summary>
    private void Show(RegenSearch target)
    {
        if (_search is null) return;
        // The grid's projection setting is kept across searches instead of taking the value stored
        // in the target's filter.
        var projection = _search.UseProjectedAttributes;
        _search.RestoreSnapshot(target.Filter with { UseProjectedAttributes = projection });
        // Updating _savedFilter here stops the restored filter from being written back as if the
        // supporter had edited it.
        _savedFilter = Serialized(_search);
        // Any half-finished save-as name is dropped and the grid component is rebuilt for the new
        // filters.
        _savingAs = false;
        _generation++;
    }

    private async Task SelectAsync(RegenSearch target)
    {
        // Clicking the active pill does nothing.
        if (target.Id == _document.ActiveSearchId) return;
        _document.ActiveSearchId = target.Id;
        // The new active id is saved before the filters are shown, so a reload lands on the same
        // search.
        await Watch.SaveAsync(_careerKey, _document);
        Show(target);
        await CountOthersAsync();
    }

    private void StartNew()
    {
        _name = "";
        _naming = Naming.New;
    }

    private void StartRename()
    {
        _name = _document.Active?.Name ?? "";
        _naming = Naming.Rename;
    }

    private async Task OnNameKeyDown(KeyboardEventArgs args)
    {
        // Enter only confirms a name that is not blank; Escape closes the dialog without changes.
        if (args.Key == "Enter" && !string.IsNullOrWhiteSpace(_name)) await ConfirmNameAsync();
        else if (args.Key == "Escape") _naming = null;
    }

    /// <summary>
    /// Renaming keeps the filters. A new search starts from reset filters, keeping the projection setting, and the filter
    /// popup opens for it once the grid has rendered.
    /// </summary>
    private async Task ConfirmNameAsync()
    {
        // Keeps the same checks as the disabled button, because Enter reaches here through
        // OnNameKeyDown.
        if (_naming is not { } naming || string.IsNullOrWhiteSpace(_name) || _search is null) return;
        // Cleared first so the dialog closes whichever branch runs.
        _naming = null;
        if (naming == Naming.Rename)
        {
            if (_document.Active is { } active)
            {
                // UniqueName is asked to ignore the search itself, so renaming a search to its own
                // name does not count as a clash.
                active.Name = _document.UniqueName(_name, exceptId: active.Id);
                await Watch.SaveAsync(_careerKey, _document);
            }
            return;
        }

        // The projection is read before the reset and put back after it, so a new search starts
        // with reset filters but the same projection.
        var projection = _search.UseProjectedAttributes;
        await _search.ResetAsync();
        _search.UseProjectedAttributes = projection;
        var added = _document.Add(_name, _search.TakeSnapshot());
        await Watch.SaveAsync(_careerKey, _document);
        _savedFilter = Serialized(_search);
        // Removes any cached count under the new id, so its pill shows no number until counted.
        _counts.Remove(added.Id);
        _generation++;
        // Set after the generation bump, so OnAfterRender opens the popup on the rebuilt
        // component.
        _openFiltersAfterRender = true;
    }

    /// <summary>
    /// Saves what the popup holds now as a new search and applies the filters; the search it was built from keeps its own.
    /// </summary>
    private async Task SaveAsNewAsync()
    {
        if (_search is null || string.IsNullOrWhiteSpace(_saveAsName)) return;
        // The popup's current filters become a separate search; the search the popup was opened on
        // keeps the filters it had saved.
        var added = _document.Add(_saveAsName, _search.TakeSnapshot());
        await Watch.SaveAsync(_careerKey, _document);
        // Setting this makes RememberFilterAsync treat these same filters as already saved.
        _savedFilter = Serialized(_search);
        _counts.Remove(added.Id);
        _savingAs = false;
        // Applying the filters is left to the component, because the popup's edits reach the grid
        // only when it applies them.
        if (_component is not null) await _component.ApplyFiltersAsync();
        await CountOthersAsync();
    }

    private async Task DeleteAsync()
    {
        // Cleared first so the dialog closes even when nothing is removed.
        _confirmDelete = false;
        // Stops when there is no active search or Remove reports failure.
        if (_document.Active is not { } active || !_document.Remove(active.Id)) return;
        _counts.Remove(active.Id);
        await Watch.SaveAsync(_careerKey, _document);
        // Shows whichever search the document reports as active after the removal.
        if (_document.Active is { } next) Show(next);
        await CountOthersAsync();
    }

    // ----- The search popup. -----

    /// <summary>Opens the filter popup belonging to the host's toolbar, aimed at the active search's filters.</summary>
    private void OpenFilters()
    {
        // Closes any open save-as input, so the popup opens with its plain Save as new search
        // button.
        _savingAs = false;
        _component?.OpenFilters();
    }

    // ----- Marking what a search lists as seen. -----

    private async Task MarkAsync()
    {
        _confirmMark = false;
        // Does nothing before load or when there are no new regens.
        if (_search is null || _regens.Count == 0) return;
        var uids = await _search.ReadMatchingIdsAsync();
        // Example: grid ids 7, 8 and 9, where 7 maps to holder 40, 8 to 42 and 9 has no entry,
        // give holders 40 and 42. Ids without an entry map to 0 and are dropped, and the rest are
        // deduplicated and sorted.
        var holders = uids.Select(uid => _holderByUid.TryGetValue(uid, out var h) ? h : 0)
            .Where(h => h > 0).Distinct().Order().ToList();
        // No mark is recorded when none of the listed ids is a current new regen.
        if (holders.Count == 0) return;

        // The mark records the highest holder id among all new regens, the latest first-seen date,
        // the current UTC time, how many holders it covers, the holders and the active search's
        // name.
        _document.Marks.Add(new RegenMark(_regens.Max(r => r.HolderId), LatestSeen, DateTime.UtcNow, holders.Count)
        {
            Holders = holders,
            SearchName = _document.Active?.Name,
        });
        await Watch.SaveAsync(_careerKey, _document);
        // Re-reading rebuilds _seen from the marks, so the marked regens drop out of every search.
        // The generation bump rebuilds the grid, and the other pills are recounted.
        await ReadRegensAsync();
        _generation++;
        await CountOthersAsync();
    }

    private async Task UndoAsync()
    {
        // Only the most recent mark is removed; its holders become new again once the regens are
        // re-read.
        if (_document.Marks.Count == 0) return;
        _document.Marks.RemoveAt(_document.Marks.Count - 1);
        await Watch.SaveAsync(_careerKey, _document);
        await ReadRegensAsync();
        _generation++;
        await CountOthersAsync();
    }

    // ----- Prospects. -----

    /// <summary>
    /// Asks for the pass first, then shortlists the regen if he is not shortlisted yet and adds him to the squad planner's
    /// Transfers as a prospect for a later window. The notice says where he went, or why he could not be placed.
    /// </summary>
    private async Task AddProspectAsync(PlayerRow player)
    {
        // Any earlier notice is cleared first, so one left over from another player cannot remain
        // showing.
        _notice = null;
        // Nothing happens unless the pass check succeeds, because the row button is also shown to
        // locked users.
        if (!await Pass.EnsureAsync("projection")) return;

        // Checks the shortlist's ids on the thread pool, casting the unique id to uint for the
        // lookup.
        var longlisted = await Task.Run(() => Shortlist.AllPlayerIds(true).Contains((uint)player.UniqueId));
        if (!longlisted)
        {
            var shortlisting = await Task.Run(() => Shortlist.Add(player.UniqueId));
            // Only a Failed outcome stops the flow; any other shortlist outcome continues to the
            // planner.
            if (shortlisting.Outcome is ShortlistChange.Failed)
            {
                // The service's error is shown when it gives one, otherwise a generic message
                // naming the player.
                Say(shortlisting.Error ?? player.Name + " could not be added to a shortlist.", good: false);
                return;
            }
        }

        // The planner decides the slot; the outcomes below map to the notice text, and only Added
        // and AlreadyPlanned give a label to record.
        var result = await Planner.AddFutureProspectAsync(player.UniqueId);
        switch (result.Outcome)
        {
            case AddProspectOutcome.Added:
                // The label is remembered so the row button reads "Prospect, " and the label from
                // then on.
                _prospects[player.UniqueId] = result.SlotLabel!;
                Say(player.Name + " is in the squad planner's Transfers at " + result.SlotLabel
                    + ", for a later window and as a prospect.", good: true);
                break;
            case AddProspectOutcome.AlreadyPlanned:
                _prospects[player.UniqueId] = result.SlotLabel!;
                Say(player.Name + " is already in the squad planner at " + result.SlotLabel + ".", good: true);
                break;
            case AddProspectOutcome.AtClub:
                Say(player.Name + " is already at your club.", good: false);
                break;
            case AddProspectOutcome.NoRoom:
                Say("Both Transfers rows are full at every position that suits " + player.Name
                    + ". Clear one in the squad planner.", good: false);
                break;
            // Any other outcome gets a general failure notice.
            default:
                Say(player.Name + " could not be added to the squad planner.", good: false);
                break;
        }
    }

    private void Say(string message, bool good)
    {
        // The notice shows until the next AddProspectAsync call clears it; a good notice also gets
        // the planner link.
        _notice = message;
        _noticeIsGood = good;
    }

    private static string DateText(string? value) =>
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, out var date) ? date.ToString("d MMM yyyy") : value ?? "";

    private string CountText(RegenSearch search)
    {
        // The active pill uses the live count from the host; the others use the cached count or ""
        // when none is held.
        if (search.Id == _document.ActiveSearchId) return _shown.ToString("N0");
        return _counts.TryGetValue(search.Id, out var count) ? count.ToString("N0") : "";
    }

    // ----- Fragments. -----

    private RenderFragment HeaderContent => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-rw-header");
        // Without the pass, the header starts with a strip whose button opens the pass prompt.
        if (_locked)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "fm-rw-strip");
            __builder.AddMarkupContent(4, "<span><strong>See who these boys become.</strong> With the pass, your searches sort and filter on Effective CA and projected attributes.</span>\n");
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "type", "button");
            __builder.AddAttribute(7, "class", "fm-rw-quiet");
            __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pass.EnsureAsync("projection")));
            __builder.AddContent(9, "See the pass");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "fm-rw-searches");
        __builder.AddAttribute(12, "role", "tablist");
        __builder.AddAttribute(13, "aria-label", "Your searches");
        // One tab button per saved search, with the active one marked selected and given the "on"
        // class.
        foreach (var search in _document.Searches)
        {
            var on = search.Id == _document.ActiveSearchId;
            var count = CountText(search);
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "type", "button");
            __builder.AddAttribute(16, "role", "tab");
            __builder.AddAttribute(17, "aria-selected", on ? "true" : "false");
            __builder.AddAttribute(18, "class", "fm-rw-pill " + (on ? "on" : ""));
            __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(search)));
            // Keyed by search id so Blazor matches pills by search when the list changes, not by
            // position.
            __builder.SetKey(search.Id);
            __builder.OpenElement(20, "span");
            __builder.AddContent(21, search.Name);
            __builder.CloseElement();
            // A pill with no count shows just its name; a count of exactly "0" gets the "zero"
            // class.
            if (count.Length > 0)
            {
                __builder.OpenElement(22, "span");
                __builder.AddAttribute(23, "class", "fm-rw-count " + (count == "0" ? "zero" : ""));
                __builder.AddContent(24, count);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(25, "button");
        __builder.AddAttribute(26, "type", "button");
        __builder.AddAttribute(27, "class", "fm-rw-pill fm-rw-add");
        __builder.AddAttribute(28, "title", "A new search: a name and a set of filters");
        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
        __builder.AddContent(30, "+ New search");
        __builder.CloseElement();
        // The edit, rename and delete tools appear only when there is an active search and the
        // grid's search is loaded.
        if (_document.Active is not null && _search is { } current)
        {
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "fm-rw-pill-tools");
            __builder.OpenElement(33, "button");
            __builder.AddAttribute(34, "type", "button");
            __builder.AddAttribute(35, "class", "fm-rw-quiet");
            __builder.AddAttribute(36, "title", "Change this search's filters");
            __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFilters));
            __builder.AddMarkupContent(38, "\nEdit filters");
            // Shows the active filter count in brackets only when at least one filter is active.
            __builder.AddContent(39, current.ActiveFilterCount > 0 ? $" ({current.ActiveFilterCount})" : "");
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n");
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "type", "button");
            __builder.AddAttribute(43, "class", "fm-rw-quiet");
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRename));
            __builder.AddContent(45, "Rename");
            __builder.CloseElement();
            // Delete is offered only while more than one search exists, so the header never
            // removes the last one.
            if (_document.Searches.Count > 1)
            {
                __builder.OpenElement(46, "button");
                __builder.AddAttribute(47, "type", "button");
                __builder.AddAttribute(48, "class", "fm-rw-quiet");
                __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = true));
                __builder.AddContent(50, "Delete");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\n\n");

        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "fm-rw-strip");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "fm-rw-facts");
        __builder.OpenElement(56, "div");
        __builder.AddMarkupContent(57, "<span>Since your last mark</span>");
        __builder.OpenElement(58, "strong");
        // Shows the last mark's game date, or the career's start when nothing has been marked.
        __builder.AddContent(59, LastMark is { } mark ? DateText(mark.GameDate) : "The start of this career");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\n");
        __builder.OpenElement(61, "div");
        __builder.AddMarkupContent(62, "<span>New regens</span>");
        __builder.OpenElement(63, "strong");
        __builder.AddContent(64, _regens.Count.ToString("N0"));
        __builder.AddContent(65, " over ");
        __builder.AddContent(66, SaveCount);
        __builder.AddContent(67, " save");
        __builder.AddContent(68, SaveCount == 1 ? "" : "s");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\n");
        __builder.OpenElement(70, "div");
        __builder.AddMarkupContent(71, "<span>This search lists</span>");
        __builder.OpenElement(72, "strong");
        __builder.AddAttribute(73, "class", "gold");
        __builder.AddContent(74, _shown.ToString("N0"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\n");
        __builder.OpenElement(76, "div");
        __builder.AddAttribute(77, "class", "fm-rw-actions");
        // Undo appears only while at least one mark exists.
        if (LastMark is not null)
        {
            __builder.OpenElement(78, "button");
            __builder.AddAttribute(79, "type", "button");
            __builder.AddAttribute(80, "class", "fm-rw-quiet");
            __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
            __builder.AddContent(82, "Undo last mark");
            __builder.CloseElement();
        }
        __builder.OpenElement(83, "button");
        __builder.AddAttribute(84, "type", "button");
        __builder.AddAttribute(85, "class", "fm-rw-primary");
        // Marking is disabled when the active search lists nothing.
        __builder.AddAttribute(86, "disabled", _shown == 0);
        __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmMark = true));
        __builder.AddContent(88, "I'm up to date");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Three empty-grid messages: no regens and no marks yet, no new regens at all, or new
        // regens this search doesn't match.
        if (_shown == 0)
        {
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "fm-rw-strip");
            __builder.AddAttribute(91, "role", "status");
            __builder.OpenElement(92, "span");
            __builder.AddContent(93, _regens.Count == 0 && LastMark is null
                ? "This career has no regens yet. They'll appear here after your next save."
                : _regens.Count == 0
                    ? "You're up to date. New regens appear here after your next save."
                    : $"You're up to date with this search. The other {_regens.Count:N0} new regen{(_regens.Count == 1 ? " doesn't" : "s don't")} match it yet.");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // A notice from AddProspectAsync is styled by outcome, and only a good one links to the
        // squad planner.
        if (_notice is { } notice)
        {
            __builder.OpenElement(94, "div");
            __builder.AddAttribute(95, "class", "fm-rw-strip " + (_noticeIsGood ? "fm-rw-good" : "fm-rw-bad"));
            __builder.AddAttribute(96, "role", "status");
            __builder.OpenElement(97, "span");
            __builder.AddContent(98, notice);
            __builder.CloseElement();
            if (_noticeIsGood)
            {
                __builder.OpenElement(99, "a");
                __builder.AddAttribute(100, "href", "#");
                __builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlannerAsync));
                // The default is prevented so the "#" link does not navigate; only the planner
                // handler runs.
                __builder.AddEventPreventDefaultAttribute(102, "onclick", true);
                __builder.AddContent(103, "Open the squad planner");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// The popup footer's Save as new search control, which keeps the popup's filters as a search of their own.
    /// </summary>
    private RenderFragment SaveAsActions => __builder =>
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "fm-rw-saveas");
        // Shows either the naming input with Cancel and Save and apply, or the single button that
        // opens it.
        if (_savingAs)
        {
            __builder.OpenElement(2, "input");
            __builder.AddAttribute(3, "class", "fm-rw-name");
            __builder.AddAttribute(4, "placeholder", "Name the new search");
            __builder.AddAttribute(5, "maxlength", "40");
            __builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async args =>
            {
                // Enter saves straight away; SaveAsNewAsync itself ignores a blank name.
                if (args.Key == "Enter") await SaveAsNewAsync();
            }));
            __builder.AddAttribute(7, "value", BindConverter.FormatValue(_saveAsName));
            // The binder keeps _saveAsName in step on every keystroke, so the Disabled state below
            // follows the typed text.
            __builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, value => _saveAsName = value, _saveAsName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n");
            __builder.OpenComponent<Radzen.Blazor.RadzenButton>(10);
            __builder.AddComponentParameter(11, "Text", "Cancel");
            __builder.AddComponentParameter(12, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _savingAs = false));
            __builder.AddComponentParameter(13, "ButtonStyle", Radzen.ButtonStyle.Light);
            __builder.AddComponentParameter(14, "Size", Radzen.ButtonSize.Small);
            __builder.CloseComponent();
            __builder.AddMarkupContent(15, "\n");
            __builder.OpenComponent<Radzen.Blazor.RadzenButton>(16);
            __builder.AddComponentParameter(17, "Text", "Save and apply");
            __builder.AddComponentParameter(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsNewAsync));
            __builder.AddComponentParameter(19, "Disabled", string.IsNullOrWhiteSpace(_saveAsName));
            __builder.AddComponentParameter(20, "ButtonStyle", Radzen.ButtonStyle.Secondary);
            __builder.AddComponentParameter(21, "Size", Radzen.ButtonSize.Small);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Radzen.Blazor.RadzenButton>(22);
            __builder.AddComponentParameter(23, "Text", "Save as new search");
            __builder.AddComponentParameter(24, "Icon", "bookmark_add");
            __builder.AddComponentParameter(25, "ButtonStyle", Radzen.ButtonStyle.Light);
            __builder.AddComponentParameter(26, "Size", Radzen.ButtonSize.Small);
            __builder.AddComponentParameter(27, "title", "Keep these filters as a search of their own. The search you opened this on keeps what it had.");
            // Opening the input always starts from an empty name.
            __builder.AddComponentParameter(28, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _saveAsName = "";
                _savingAs = true;
            }));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    };

    /// <summary>Takes the supporter to the squad planner.</summary>
    private Task OpenPlannerAsync() =>
        MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("SquadPlanner"));

    private RenderFragment LockedFilters => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-rw-locked");
        __builder.AddMarkupContent(2, "<strong>With the pass</strong>\n");
        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        // Every locked entry, including this one, opens the same pass prompt and changes no
        // filter.
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pass.EnsureAsync("projection")));
        __builder.AddContent(6, "Effective CA, now and at his peak");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");
        __builder.OpenElement(8, "button");
        __builder.AddAttribute(9, "type", "button");
        __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pass.EnsureAsync("projection")));
        __builder.AddContent(11, "Projected attributes");
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n");
        __builder.OpenElement(13, "button");
        __builder.AddAttribute(14, "type", "button");
        __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pass.EnsureAsync("projection")));
        __builder.AddContent(16, "Skill bands, role fit and value rank");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    private RenderFragment<PlayerRow> FirstSeenCell => player => __builder =>
    {
        __builder.OpenElement(0, "span");
        // An id with no recorded sighting gives null, which DateText turns into an empty cell.
        __builder.AddContent(1, DateText(_firstSeen.GetValueOrDefault(player.UniqueId)));
        __builder.CloseElement();
    };

    /// <summary>
    /// The row's prospect button, which names the Transfers row once the regen is in the planner. A supporter's own player
    /// is no prospect, so the button is left off there.
    /// </summary>
    private RenderFragment<PlayerRow> ActionCell => player => __builder =>
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "fm-rw-row");
        // Stops the click here so pressing the prospect button does not also count as a click on
        // the row.
        __builder.AddEventStopPropagationAttribute(2, "onclick", true);
        if (player.ClubId != _managedClub)
        {
            __builder.OpenElement(3, "button");
            __builder.AddAttribute(4, "type", "button");
            // The "done" class wins once the regen is placed; otherwise locked users see the
            // "locked" style.
            __builder.AddAttribute(5, "class", _prospects.ContainsKey(player.UniqueId) ? "done" : _locked ? "locked" : "");
            __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddProspectAsync(player)));
            __builder.AddContent(7, _prospects.TryGetValue(player.UniqueId, out var label) ? "Prospect, " + label : "Add prospect");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    // ----- Dialog markup. -----

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only one of the loading message, the problem text or the grid is shown; the dialogs
        // below can render on top of any of them.
        if (_loading)
        {
            __builder.AddMarkupContent(0, "<div class=\"fm-page\"><p class=\"fm-hm-message\">Finding new regens…</p></div>");
        }
        else if (_problem is { } problem)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "fm-page");
            __builder.OpenElement(3, "p");
            __builder.AddAttribute(4, "class", "fm-hm-message");
            __builder.AddContent(5, problem);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (_host is { } host)
        {
            __builder.OpenComponent<PlayerSearch>(6);
            __builder.AddComponentParameter(7, "Host", host);
            // Keying on _generation makes each bump replace the component, which picks up the
            // host's search afresh.
            __builder.SetKey(_generation);
            // The captured reference lets OpenFilters, SaveAsNewAsync and OnAfterRender call into
            // the current component.
            __builder.AddComponentReferenceCapture(8, component => _component = (PlayerSearch)component);
            __builder.CloseComponent();
        }

        // The mark dialog needs an active search for its name; without one the flag is left set
        // but nothing shows.
        if (_confirmMark && _document.Active is { } markable)
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "fm-rw-backdrop");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "fm-rw-dialog");
            __builder.AddAttribute(13, "role", "dialog");
            __builder.AddAttribute(14, "aria-labelledby", "fm-rw-mark-title");
            __builder.OpenElement(15, "h2");
            __builder.AddAttribute(16, "id", "fm-rw-mark-title");
            __builder.AddContent(17, "Mark these ");
            __builder.AddContent(18, _shown.ToString("N0"));
            __builder.AddContent(19, " as seen?");
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n");
            __builder.OpenElement(21, "p");
            __builder.AddMarkupContent(22, "\nThe ");
            __builder.OpenElement(23, "strong");
            __builder.AddContent(24, _shown.ToString("N0"));
            __builder.AddContent(25, " regen");
            __builder.AddContent(26, _shown == 1 ? "" : "s");
            __builder.CloseElement();
            __builder.AddContent(27, " in ");
            __builder.OpenElement(28, "strong");
            __builder.AddContent(29, markable.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(30, " leave every search.\n");
            // The sentence about unmatched regens appears only when the search leaves some out.
            if (Others > 0)
            {
                __builder.OpenElement(31, "span");
                __builder.AddContent(32, "The ");
                __builder.OpenElement(33, "strong");
                __builder.AddContent(34, Others.ToString("N0"));
                __builder.CloseElement();
                __builder.AddContent(35, " other new regen");
                __builder.AddContent(36, Others == 1 ? "" : "s");
                __builder.AddContent(37, " it doesn't match stay new, and turn up when a search matches them.");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n<p class=\"fm-rw-note\">Your searches and your shortlists aren't changed. You can undo this.</p>\n");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "fm-rw-actions");
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "type", "button");
            __builder.AddAttribute(43, "class", "fm-rw-quiet");
            __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmMark = false));
            __builder.AddContent(45, "Keep them");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "type", "button");
            __builder.AddAttribute(49, "class", "fm-rw-primary");
            __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAsync));
            __builder.AddContent(51, "Mark ");
            __builder.AddContent(52, _shown.ToString("N0"));
            __builder.AddContent(53, " as seen");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // One dialog serves both naming modes; only the title, the help text and the confirm label
        // change.
        if (_naming is { } naming)
        {
            __builder.OpenElement(54, "div");
            __builder.AddAttribute(55, "class", "fm-rw-backdrop");
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "fm-rw-dialog");
            __builder.AddAttribute(58, "role", "dialog");
            __builder.AddAttribute(59, "aria-labelledby", "fm-rw-name-title");
            __builder.OpenElement(60, "h2");
            __builder.AddAttribute(61, "id", "fm-rw-name-title");
            __builder.AddContent(62, naming == Naming.New ? "New search" : "Rename search");
            __builder.CloseElement();
            if (naming == Naming.New)
            {
                __builder.AddMarkupContent(63, "<p>A search is a set of filters. Name it, then set its filters. Each search keeps its own filters, position and role.</p>");
            }
            __builder.OpenElement(64, "input");
            __builder.AddAttribute(65, "class", "fm-rw-name");
            __builder.AddAttribute(66, "placeholder", "Name this search");
            __builder.AddAttribute(67, "maxlength", "40");
            __builder.AddAttribute(68, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNameKeyDown));
            __builder.AddAttribute(69, "autofocus");
            __builder.AddAttribute(70, "value", BindConverter.FormatValue(_name));
            __builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\n");
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "fm-rw-actions");
            __builder.OpenElement(75, "button");
            __builder.AddAttribute(76, "type", "button");
            __builder.AddAttribute(77, "class", "fm-rw-quiet");
            __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _naming = null));
            __builder.AddContent(79, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\n");
            __builder.OpenElement(81, "button");
            __builder.AddAttribute(82, "type", "button");
            __builder.AddAttribute(83, "class", "fm-rw-primary");
            __builder.AddAttribute(84, "disabled", string.IsNullOrWhiteSpace(_name));
            __builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmNameAsync));
            __builder.AddContent(86, naming == Naming.New ? "Create and set filters" : "Rename");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The delete dialog names the active search, the one DeleteAsync removes.
        if (_confirmDelete && _document.Active is { } deletable)
        {
            __builder.OpenElement(87, "div");
            __builder.AddAttribute(88, "class", "fm-rw-backdrop");
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "fm-rw-dialog");
            __builder.AddAttribute(91, "role", "dialog");
            __builder.AddAttribute(92, "aria-labelledby", "fm-rw-delete-title");
            __builder.OpenElement(93, "h2");
            __builder.AddAttribute(94, "id", "fm-rw-delete-title");
            __builder.AddContent(95, "Delete \"");
            __builder.AddContent(96, deletable.Name);
            __builder.AddContent(97, "\"?");
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\n<p>Its filters go. Regens you marked as seen stay seen.</p>\n");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "fm-rw-actions");
            __builder.OpenElement(101, "button");
            __builder.AddAttribute(102, "type", "button");
            __builder.AddAttribute(103, "class", "fm-rw-quiet");
            __builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDelete = false));
            __builder.AddContent(105, "Keep it");
            __builder.CloseElement();
            __builder.AddMarkupContent(106, "\n");
            __builder.OpenElement(107, "button");
            __builder.AddAttribute(108, "type", "button");
            __builder.AddAttribute(109, "class", "fm-rw-primary");
            __builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            __builder.AddContent(111, "Delete");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
