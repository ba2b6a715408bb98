using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System.Reflection;
using IxreVia.ViewModels.Settings;
using System.Linq;
using FMDbApp.Services;
using FMDbApp;
using FMDbApp.Services.Pass;
using IxreVia.Contracts.Import;

namespace FMDbApp.Components;

public partial class PlayerSearch : ComponentBase, IDisposable
{
  [Parameter]
  public PlayerSearchHost? Host { get; set; }

  /// <summary>
  /// Falls back to DefaultVm when there is no host or the host has no search.
  /// </summary>
  private IxreVia.ViewModels.Players.PlayerSearchViewModel Vm => Host?.Search ?? DefaultVm;

  private void CloseShortlists() => _showShortlists = false;

  private void OnPendingDiscarded(PendingSavePart part)
  {
    // Goes through InvokeAsync so the reload and its StateHasChanged run on the component's
    // dispatcher. The task is not awaited, and read errors are swallowed inside.
    if (part == PendingSavePart.PlayerShortlists)
      _ = InvokeAsync(ReloadShortlistedAsync);
  }

  /// <summary>
  /// Re-read the shortlist after it has been changed somewhere we are not told about.
  /// </summary>
  private async Task ReloadShortlistedAsync()
  {
    // The new set is built on the side so _shortlisted changes in one step, and only when it
    // differs.
    var fresh = new HashSet<long>();
    try
    {
      foreach (var uid in await Task.Run(Shortlist.CurrentPlayerIds))
        fresh.Add(uid);
    }
    catch
    {
      // Whatever was read before the failure is what counts.
    }

    // A failed read that got nothing leaves fresh empty, and then the whole shortlist is cleared
    // unless it was already empty.
    if (fresh.SetEquals(_shortlisted))
      return;
    _shortlisted.Clear();
    _shortlisted.UnionWith(fresh);
    StateHasChanged();
  }

  private bool IsAboutOpen(PlayerColumn column) => _aboutOpen == column.VisibilityKey;

  private void ToggleAbout(PlayerColumn column)
  {
    // Because a single key is stored, at most one about panel is open, and clicking the open one
    // closes it.
    _aboutOpen = IsAboutOpen(column) ? null : column.VisibilityKey;
  }

  private void CloseAbout() => _aboutOpen = null;

  private string FilterButtonText => Vm.ActiveFilterCount > 0
    ? $"Filters ({Vm.ActiveFilterCount})"
    : "Filters";

  /// <summary>
  /// Only the reset item resets. The main button, where item is null, and any other item both
  /// search.
  /// </summary>
  private Task OnApplySplitClick(RadzenSplitButtonItem? item) =>
    item?.Value == ResetItem
      ? ResetAsync()
      : SearchAsync();

  private string FilterCountLine => Pinned
    ? "Changes show in the list as you make them."
    : Vm.ActiveFilterCount switch
    {
      0 => "Nothing set beyond the defaults.",
      1 => "1 filter set. Nothing takes effect until Apply.",
      var n => $"{n} filters set. Nothing takes effect until Apply.",
    };

  private string SectionTitle(PlayerColumnBlock section) =>
    section.Section == PlayerColumnSection.TacticRole
      ? "At " + Vm.Position.DisplayName
      : section.Name;

  /// <summary>
  /// Tactic role first, its role skills second, everything else after.
  /// </summary>
  private static int PickerOrder(PlayerColumnBlock section) => section.Section switch
  {
    PlayerColumnSection.TacticRole => 0,
    PlayerColumnSection.TacticRoleSkill => 1,
    _ => 2,
  };

  /// <summary>
  /// Skill name without its "ME " prefix.
  /// </summary>
  private static string SkillName(MatchEngineSkillDescription skill) =>
    skill.DisplayName.StartsWith("ME ", StringComparison.Ordinal)
      ? skill.DisplayName[3..]
      : skill.DisplayName;

  protected override async Task OnInitializedAsync()
  {
    Vm.PropertyChanged += OnViewModelChanged;
    Vm.ColumnsWidened += OnColumnsWidened;
    Vm.Figures = await NonCheatMode.FiguresAsync();
    NonCheatMode.Changed += OnNonCheatChanged;
    try
    {
      foreach (var uid in await Task.Run(Shortlist.CurrentPlayerIds))
        _shortlisted.Add(uid);
    }
    catch
    {
      // No notes file (or it is locked); everything simply reads as absent.
    }

    // Only attach Ready when the standalone page exists; in shell mode, leave it alone
    if (Host is null)
      Ready.Appearing += OnPageAppearing;
    SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
    Pending.Discarded += OnPendingDiscarded;
    if (Host is null)
      Ready.NotifyLoading();

    try
    {
      await Vm.EnsureLoadedAsync();
      _generationShown = Database.Generation;
      // run routes to Players whatever is first at the time, so the request has to be read
      // where the search runs, or it is overtaken and the profile screen returns on its own.
      if (Host is null)
      {
        if (Profiles.ConsumeRequest())
          Profiles.Load(Vm);
        else
          _ = Profiles.EnsurePlanAsync().ContinueWith(_ => InvokeAsync(StateHasChanged), TaskScheduler.Default);
        Vm.ShowsProfileScores = Pinned;
        // Recorded before the search, as SearchAsync does, so the searched filters match what the
        // live search used.
        _searchedFilters = FiltersNow();
        // Search runs behind the spinner, for the same reason the estimates do: the first paint
        // has to be the comparing strip or nothing, not the empty gap under it.
        _ = RunLiveSearchAsync();
      }
    }
    finally
    {
      // Set in finally so OnAfterRenderAsync still loads the grid and announces ready even when
      // loading throws.
      _loaded = true;
    }
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    // Runs once, and only after initialisation has finished.
    if (!_loaded || _announcedReady)
      return;
    _announcedReady = true;

    // Behind the spinner, for the reason the estimates are: the first visible frame has to be
    // the table with data in it.
    try
    {
      await ReloadGridAsync();
    }
    finally
    {
      // Ready is announced even if the grid reload fails, so the spinner never stays up.
      if (Host is null)
        Ready.NotifyReady();
    }
  }

  private async Task OnSearchKeyDown(KeyboardEventArgs args)
  {
    if (args.Key == "Enter")
      await ApplyFiltersAsync();
  }

  /// <summary>
  /// Pop-out applies when embedded too: close and search together, or the panel would close but nothing
  /// would change.
  /// </summary>
  public async Task ApplyFiltersAsync()
  {
    CloseFilters();
    await SearchAsync();
  }

  public void OpenFilters() { _showFilters = true; StateHasChanged(); }

  private void CloseFilters()
  {
    _showFilters = false;
    _showAddFilters = false;
  }

  /// <summary>
  /// Delete control for a narrowing pick, by property rather than display text.
  /// </summary>
  private void RemoveIdentity(string property) =>
    Vm.ToggleIdentityFilter(Vm.IdentityFilterOptions.First(c => c.Property == property));

  private async Task SearchAsync()
  {
    Vm.ShowsProfileScores = Pinned;
    _searchedFilters = FiltersNow();
    await Vm.SearchAsync();
    await ReloadGridAsync();
  }

  private async Task SetPositionAsync(string positionKey)
  {
    Vm.SetPosition(positionKey);
    DropSorts();
    await SearchAsync();
  }

  private async Task OnTacticChangedAsync(int index)
  {
    Vm.SetTactic(index);
    await SearchAsync();
  }

  private async Task OnRoleChangedAsync(string? roleId)
  {
    Vm.RoleId = roleId;
    DropSorts();
    await SearchAsync();
  }

  private async Task AddScopeAsync()
  {
    Vm.AddScope();
    await SearchAsync();
  }

  private async Task SetScopePositionAsync(SearchScope scope, string positionKey)
  {
    Vm.SetScopePosition(scope, positionKey);
    DropSorts();
    await SearchAsync();
  }

  private async Task OnScopeRoleChangedAsync(SearchScope scope, string? roleId)
  {
    Vm.SetScopeRoleId(scope, roleId);
    DropSorts();
    await SearchAsync();
  }

  private async Task RemoveScopeAsync(SearchScope scope)
  {
    Vm.RemoveScope(scope);
    DropSorts();
    await SearchAsync();
  }

  private bool CanUseProjection => Entitlements.Has("projection");

  private async Task OnUseProjectedAttributesChanged(bool value)
  {
    // Flip the key first whatever happens, so the switch always lands back in line with what is
    // bound. If the pass is refused the box has to fall back to where it was.
    if (value && !CanUseProjection)
    {
      Vm.UseProjectedAttributes = false;
      _projectedKey++;
      StateHasChanged();

      // Granting the pass is not enough: without a projection the switch stays off.
      if (!await Pass.EnsureAsync("projection") || !Vm.HasProjection)
      {
        StateHasChanged();
        return;
      }
    }
    // The setting can only end up on when a projection exists, whatever value arrived.
    Vm.UseProjectedAttributes = value && Vm.HasProjection;
    await SearchAsync();
  }

  private async Task ResetAsync()
  {
    await Vm.ResetAsync();
    await ReloadGridAsync();
  }

  private Task OnRowSelect(PlayerRow player) => Navigation.ShowPlayerAsync(player.UniqueId);

  // Sort carried across searches; brand-new columns (widened fields, ticked groups) come in unsorted.
  private SortOrder? SortFor(PlayerColumn column) =>
    Vm.GridSort is (var prop, var descending) && prop == column.Property
      ? (descending ? SortOrder.Descending : SortOrder.Ascending)
      : null;

  private void CloseChart() => _showChart = false;

  private Task OpenPlayerFromChart(long uniqueId)
  {
    _showChart = false;
    return Navigation.ShowPlayerAsync(uniqueId);
  }

  private async Task FilterToChartSelectionAsync(IReadOnlyList<long> uniqueIds)
  {
    _showChart = false;
    Vm.SelectFromChart(uniqueIds);
    await SearchAsync();
  }

  private async Task ClearChartSelectionAsync()
  {
    Vm.ClearChartSelection();
    await SearchAsync();
  }

  private async Task CloseColumns()
  {
    _showColumns = false;
    CloseSaveSetup();
    CloseLoadSetup();
    // Reload only applies what is already in _grid.Sorts, so sorts from hidden columns have to come
    // out first
    await Vm.SaveColumnsAsync();
    await DropSortsOnHiddenColumnsAsync();
  }

  /// <summary>
  /// Drops the sorts whose column is no longer showing (goes through _grid though so the header caret follows)
  /// </summary>
  private async Task DropSortsOnHiddenColumnsAsync()
  {
    var sorts = _grid?.Query.Sorts;
    if (sorts is null)
      return;

    var visible = Vm.VisibleColumns.Select(column => column.Property).ToHashSet(StringComparer.Ordinal);
    var stale = sorts.Where(sort => sort.Property is not null && !visible.Contains(sort.Property)).ToList();
    if (stale.Count == 0)
      return;

    // The stale list is copied before this loop because the loop changes the grid's sorts while
    // they are being walked.
    foreach (var sort in stale)
    {
      _grid!.Sorts.Add(sort);
      _grid.Sorts.Remove(sort);
    }

    // The view model's sort is cleared as well. Otherwise SortFor would hand it back the next time
    // that column is shown, and the column would return already sorted.
    if (Vm.GridSort is (var prop, _) && !visible.Contains(prop))
      Vm.GridSort = null;
    await ReloadGridAsync();
  }

  private void DropSorts()
  {
    Vm.GridSort = null;
    var sorts = _grid?.Query.Sorts;
    if (sorts is null)
      return;
    // The sorts are copied first for the same reason: the loop edits the collection it came from.
    foreach (var sort in sorts.ToList())
    {
      _grid!.Sorts.Add(sort);
      _grid.Sorts.Remove(sort);
    }
  }

  private string SetupNameToSave => ColumnPresetStore.Normalise(_setupName);

  private bool SaveWouldReplace => Vm.HasColumnPreset(SetupNameToSave);

  private string LoadSetupNote => Vm.ColumnPresets.Count switch
  {
    0 => "Nothing saved yet.",
    1 => "1 saved setup. Loading replaces every column choice.",
    var n => $"{n} saved setups. Loading replaces every column choice.",
  };

  private bool IsSelectedSetup(string name) =>
    _selectedSetup is not null && ColumnPresetStore.Matches(name, _selectedSetup);

  private static string SetupMeta(ColumnPreset preset)
  {
    var columns = preset.VisibleCount == 1 ? "1 column" : $"{preset.VisibleCount} columns";
    return preset.SavedLocal is { } saved
      ? $"{columns} · saved {saved:d MMM yyyy}"
      : columns;
  }

  private async Task OpenSaveSetup()
  {
    await Vm.RefreshColumnPresetsAsync();
    // Pre-filled with the last selected setup, so saving straight away replaces that setup.
    _setupName = _selectedSetup ?? string.Empty;
    _setupError = null;
    _showSaveSetup = true;
  }

  private void CloseSaveSetup()
  {
    _showSaveSetup = false;
    _setupError = null;
  }

  private async Task SaveSetup()
  {
    var name = SetupNameToSave;
    // The name is checked after normalising, so a name that normalises to nothing is refused.
    if (name.Length == 0)
    {
      _setupError = "Give the setup a name first.";
      return;
    }
    if (!await Vm.SaveColumnPresetAsync(name))
    {
      _setupError = "The setup could not be written. Check that %LocalAppData%\\FM26Tools is writable.";
      return;
    }
    _selectedSetup = name;
    CloseSaveSetup();
  }

  private async Task OnSetupNameKeyDown(KeyboardEventArgs args)
  {
    if (args.Key == "Enter")
      await SaveSetup();
    else if (args.Key == "Escape")
      CloseSaveSetup();
  }

  private async Task OpenLoadSetup()
  {
    await Vm.RefreshColumnPresetsAsync();
    // Coming back re-opens on whatever was chosen last time it was loaded - but only while it still exists
    if (_selectedSetup is not null && !Vm.ColumnPresets.Any(preset => IsSelectedSetup(preset.Name)))
      _selectedSetup = null;
    _setupError = null;
    _showLoadSetup = true;
  }

  private void CloseLoadSetup()
  {
    _showLoadSetup = false;
    _setupPendingDelete = null;
    _setupError = null;
  }

  private async Task LoadSelectedSetup()
  {
    var preset = Vm.ColumnPresets.FirstOrDefault(candidate => IsSelectedSetup(candidate.Name));
    if (preset is null)
      return;
    await Vm.ApplyColumnPresetAsync(preset);
    CloseLoadSetup();
  }

  private void CancelDeleteSetup() => _setupPendingDelete = null;

  private async Task ConfirmDeleteSetup()
  {
    var name = _setupPendingDelete;
    // Cleared before the await, so the confirmation closes even when the delete fails.
    _setupPendingDelete = null;
    if (name is null)
      return;
    if (!await Vm.DeleteColumnPresetAsync(name))
    {
      _setupError = "The setup could not be deleted. Check that %LocalAppData%\\FM26Tools is writable.";
      return;
    }
    // A setup that has been deleted cannot stay selected.
    if (IsSelectedSetup(name))
      _selectedSetup = null;
  }

  /// <summary>
  /// Width of a from/to box pair, by the values it has to hold.
  /// </summary>
  private static string BoundsBoxStyle((int From, int To) bounds) =>
    bounds.To >= 10000 ? "width: 92px"
    : bounds.From < 0 ? "width: 66px"
    : bounds.To <= 100 ? "width: 52px"             // plenty for 0-100
    : "width: 60px";

  /// <summary>
  /// Lead-in groups are small, so they flow in wrapping rows; the long ones scroll.
  /// </summary>
  private static string GroupClass(PlayerColumnBlock section, PlayerColumnSubgroup subgroup) =>
    section.Section is PlayerColumnSection.Identity or PlayerColumnSection.TacticRole
      ? "fm-columns-group fm-columns-group--flowed"
      : "fm-columns-group";

  private void OnColumnReordered(DataGridColumnReorderedEventArgs<PlayerRow> args)
  {
    // Only moves where both ends fall inside the view model's visible columns are passed on. With
    // 5 visible columns lastPinned is 4, so a move from 2 to 6 changes nothing in the view model.
    var lastPinned = Vm.VisibleColumns.Count() - 1;
    if (args.OldIndex <= lastPinned && args.NewIndex <= lastPinned)
      Vm.MoveColumn(args.OldIndex, args.NewIndex);
  }

  private async Task ReloadGridAsync()
  {
    // The primed sort is what the component last requested; by now it knows better, so it has to go.
    _primedSort = null;

    // this bind doesnt work until the grid exhists
    if (_grid is null)
      return;

    // Host, when there is one, is told the query changed before the grid reloads.
    var query = Host?.QueryChanged;
    if (query is not null)
      await query();

    // With rows already showing, the grid's own Reload re-queries using its current sorts.
    if (_count > 0)
    {
      await _grid.Reload();
      return;
    }

    // Reload() against zero rows just repeats the query that found nothing
    var sort = Vm.GridSort is (var prop, var descending)
      ? new SortDescriptor { Property = prop, SortOrder = descending ? SortOrder.Descending : SortOrder.Ascending }
      : null;
    // Primes the first 100 rows directly, using the view model's sort rather than the grid's.
    await OnLoadDataAsync(new LoadDataArgs { Skip = 0, Top = 100, Sorts = sort is null ? [] : [sort] });
    // Records what was primed, but only when rows came back. GridSort ("Age", true) gives ("Age",
    // Descending), and no sort gives ("", null).
    _primedSort = _count > 0 ? (sort?.Property ?? "", sort?.SortOrder) : null;
    StateHasChanged();
  }

  private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e) =>
    _ = InvokeAsync(StateHasChanged);

  private static Dictionary<string, Func<PlayerRow, object?>> BuildReaders()
  {
    var row = Expression.Parameter(typeof(PlayerRow), "row");
    // One compiled getter per readable public property, keyed by exact name. Convert boxes value
    // types so every reader returns object.
    return typeof(PlayerRow).GetProperties(BindingFlags.Public | BindingFlags.Instance)
      .Where(p => p.GetMethod is not null)
      .ToDictionary(
        p => p.Name,
        p => Expression.Lambda<Func<PlayerRow, object?>>(Expression.Convert(Expression.Property(row, p), typeof(object)), row).Compile(),
        StringComparer.Ordinal);
  }

  /// <summary>
  /// A column's own Reader wins. A property with no reader gives null.
  /// </summary>
  private static object? Read(PlayerColumn column, PlayerRow player) =>
    column.Reader is not null
      ? column.Reader(player)
      : Readers.TryGetValue(column.Property, out var read) ? read(player) : null;

  private RenderFragment GridColumn(PlayerColumn column, int orderIndex, bool pinned = false) => builder =>
  {
    builder.OpenComponent<RadzenDataGridColumn<PlayerRow>>(0);
    builder.AddComponentParameter(1, "OrderIndex", (int?)orderIndex);
    builder.AddComponentParameter(2, "Property", column.Property);
    builder.AddComponentParameter(3, "Title", column.Header);
    builder.AddComponentParameter(4, "Width", $"{column.Width}px");
    builder.AddComponentParameter(5, "SortOrder", SortFor(column));
    // Name is always frozen on the left. Pinned columns freeze on the right and cannot be dragged.
    builder.AddComponentParameter(6, "Frozen", pinned || column.Property == "Name");
    builder.AddComponentParameter(7, "FrozenPosition", pinned ? FrozenColumnPosition.Right : FrozenColumnPosition.Left);
    builder.AddComponentParameter(8, "Reorderable", !pinned);
    builder.AddComponentParameter(9, "TextAlign",
      column.Scale is PlayerColumnScale.Boolean or PlayerColumnScale.Tri ? TextAlign.Left : TextAlign.Right);
    builder.AddAttribute(10, "HeaderTemplate", (RenderFragment)(header =>
    {
      header.OpenElement(0, "span");
      header.AddAttribute(1, "class", "fm-col-header");
      header.AddAttribute(2, "title", column.Tooltip);
      header.AddContent(3, column.Header);
      header.CloseElement();
      if (column.SubHeader is { } subHeader)
      {
        header.OpenElement(4, "span");
        header.AddAttribute(5, "class", "fm-col-subheader");
        header.AddContent(6, subHeader);
        header.CloseElement();
      }
    }));
    builder.AddAttribute(11, "Template", (RenderFragment<PlayerRow>)(player => cell =>
      cell.AddContent(0, Cell(column, player))));
    // Keyed by VisibilityKey so each column component stays with its column when columns are
    // reordered or hidden.
    builder.SetKey(column.VisibilityKey);
    builder.CloseComponent();
  };

  // Star, name and colours are the row; everything else is a cell.
  private RenderFragment Cell(PlayerColumn column, PlayerRow player) => builder =>
  {
    var value = Read(column, player);
    var text = Format(column, value);

    // The name cell is drawn by NameCell rather than as a plain span.
    if (column.Property == "Name")
    {
      NameCell(builder, player, text);
      return;
    }

    builder.OpenElement(0, "span");
    builder.AddAttribute(1, "class", CellClass(column, value));
    var title = CellTitle(column, value);
    // The title attribute is only written when there is text for it.
    if (title is not null)
      builder.AddAttribute(2, "title", title);
    builder.AddContent(3, text);
    builder.CloseElement();
  };
}
