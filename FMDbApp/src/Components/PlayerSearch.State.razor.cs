using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>
/// The page's state, its handlers and the filter cards' contents that the markup names.
/// </summary>
public partial class PlayerSearch
{
    private RadzenDataGrid<PlayerRow>? _grid;

    /// <summary>Every row the search matches, not just the ones loaded: the grid sizes its scroll range from it.</summary>
    private int _count;

    /// <summary>The sort of the rows primed by hand while the grid had none, taken once by the grid's next load.</summary>
    private (string Property, SortOrder? Order)? _primedSort;

    private bool _loaded;
    private bool _announcedReady;
    private int _generationShown;

    /// <summary>Advanced to make the projected-attributes checkbox a fresh instance.</summary>
    private int _projectedKey;

    private bool _showFilters;
    private bool _showAddFilters;
    private bool _showColumns;
    private bool _showChart;
    private bool _showShortlists;
    private bool _showSaveSetup;
    private bool _showLoadSetup;

    /// <summary>The visibility key of the column whose note is open, at most one.</summary>
    private string? _aboutOpen;

    private string? _selectedSetup;
    private string? _setupError;
    private string? _setupPendingDelete;

    /// <summary>The player whose name was copied last, while the tick shows.</summary>
    private long? _copiedPlayerId;
    private long? _shortlistFailedId;
    private string? _shortlistError;
    private long? _targetFailedId;
    private string? _targetError;

    /// <summary>The player waiting for a position to be monitored for.</summary>
    private PlayerRow? _slotPickFor;

    private PeriodicTimer? _liveTimer;

    /// <summary>The Value of the split button's Reset item: only a click on it resets.</summary>
    private const string ResetItem = "reset";

    private const string CopyIcon = DetailedStats.CopyIcon;
    private const string TickIcon = DetailedStats.TickIcon;
    private const string PlusIcon = DetailedStats.PlusIcon;

    private const string StarIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M12 3l2.8 5.7 6.2.9-4.5 4.4 1.1 6.2L12 17.3l-5.6 2.9 1.1-6.2L3 9.6l6.2-.9z" />
        </svg>
        """;

    private const string StarFilledIcon =
        """
        <svg viewBox="0 0 24 24" width="14" height="14" fill="currentColor" stroke="currentColor"
             stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
          <path d="M12 3l2.8 5.7 6.2.9-4.5 4.4 1.1 6.2L12 17.3l-5.6 2.9 1.1-6.2L3 9.6l6.2-.9z" />
        </svg>
        """;

    private FilterCards? _filterFragments;

    /// <summary>The filter cards drawn by the nested fragment class, made on first use.</summary>
    private FilterCards FilterFragments => _filterFragments ??= new FilterCards(this);

    private sealed partial class FilterCards
    {
        private readonly PlayerSearch _owner;

        internal FilterCards(PlayerSearch owner) => _owner = owner;
    }

    private Task ShowSaveDetailsAsync() => SaveInfo.ShowAsync();

    private Task OpenGameSettingsAsync() => PluginSetup.ShowAsync();

    /// <summary>A chip of the open tab opens the filters; a chip of the other tab does nothing.</summary>
    private void OnProfileChipClick(bool other)
    {
        if (!other)
            OpenFilters();
    }

    private Task OnPositionChangedAsync(string positionKey) => SetPositionAsync(positionKey);

    private Task OnScopePositionChangedAsync(SearchScope scope, string positionKey) =>
        SetScopePositionAsync(scope, positionKey);

    private void ToggleFilters()
    {
        if (_showFilters)
            CloseFilters();
        else
            _showFilters = true;
    }

    /// <summary>A click beside the modal closes it. The pinned drawer stays, since its changes show as they are made.</summary>
    private void OnFilterBackdropClick()
    {
        if (!Pinned)
            CloseFilters();
    }

    private void OpenAddFilters() => _showAddFilters = true;

    private void CloseAddFilters() => _showAddFilters = false;

    private void OpenColumns() => _showColumns = true;

    private void OpenChart() => _showChart = true;

    private void OpenShortlists() => _showShortlists = true;

    private void CloseSlotPick() => _slotPickFor = null;

    private void ResetColumns() => Vm.ResetColumns();

    private void OnColumnToggled(PlayerColumn column, ChangeEventArgs e) =>
        Vm.SetColumnVisible(column, (bool?)e.Value ?? false);

    private void SetSectionVisible(PlayerColumnBlock section, bool visible) =>
        Vm.SetColumnsVisible(section.Columns, visible);

    private void SetSubgroupVisible(PlayerColumnSubgroup subgroup, bool visible) =>
        Vm.SetColumnsVisible(subgroup.Columns, visible);

    private void OnSetupNameInput(ChangeEventArgs e)
    {
        _setupName = e.Value?.ToString() ?? string.Empty;
        _setupError = null;
    }

    private void SelectSetup(string name) => _selectedSetup = name;

    private void AskDeleteSetup(string name) => _setupPendingDelete = name;

    private void RemoveIdentityFilter(string property) => RemoveIdentity(property);

    /// <summary>A card shows only while its filter does, so toggling it hides the filter and clears its value.</summary>
    private void RemoveDedicatedFilter(string key) => Vm.ToggleDedicatedFilter(key);

    private void RemoveRoleFitFilter(SearchScope scope) => Vm.ToggleDedicatedFilter(scope.RoleFitFilterKey);

    private void RemoveSkillFilter(MatchEngineSkillDescription skill) =>
        Vm.ToggleDedicatedFilter(PlayerSearchViewModel.SkillFilterKeyPrefix + skill.Key);

    private void RemoveAttributeFilter(AttributeFilterRow row) => Vm.RemoveAttributeFilter(row);

    private void RemoveScoreFilter(ScoreFilterRow row) => Vm.RemoveScoreFilter(row);

    private bool IsRoleFitFilterShown(SearchScope scope) => Vm.IsDedicatedFilterShown(scope.RoleFitFilterKey);

    private bool IsSkillFilterShown(MatchEngineSkillDescription skill) =>
        Vm.IsDedicatedFilterShown(PlayerSearchViewModel.SkillFilterKeyPrefix + skill.Key);

    private RenderFragment ClubFilterContent => RenderClubFilter;
    private RenderFragment ListedAtFilterContent => RenderPositionFilter;
    private RenderFragment NationFilterContent => RenderNationFilter;
    private RenderFragment GenderFilterContent => RenderGenderFilter;
    private RenderFragment NewgenFilterContent => RenderNewgenFilter;
    private RenderFragment TraitsFilterContent => RenderTraitFilter;
    private RenderFragment AgeFilterContent => RenderAgeFilter;
    private RenderFragment HeightFilterContent => RenderHeightFilter;
    private RenderFragment CurrentAbilityFilterContent => RenderCurrentAbilityFilter;
    private RenderFragment PotentialAbilityFilterContent => FilterFragments.RenderPotentialAbilityFilter;
    private RenderFragment WageFilterContent => FilterFragments.RenderWageFilter;
    private RenderFragment AskingPriceFilterContent => FilterFragments.RenderAskingPriceFilter;
    private RenderFragment InterestFilterContent => FilterFragments.RenderJoinLikelihoodFilter;
    private RenderFragment WorkPermitFilterContent => FilterFragments.RenderWorkPermitFilter;
    private RenderFragment SquadFitFilterContent => FilterFragments.RenderSquadFitFilter;
    private RenderFragment CurrentReputationFilterContent => FilterFragments.RenderCurrentReputationFilter;
    private RenderFragment WorldReputationFilterContent => NumberRangeControl();
    private RenderFragment ShortlistFilterContent => InShortlistFilter();

    /// <summary>Typing a name narrows on Apply, or on Enter.</summary>
    private void NameFilterContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenTextBox>(0);
        builder.AddComponentParameter(1, "Placeholder", "Search name...");
        builder.AddComponentParameter(2, "Style", "width: 170px");
        builder.AddComponentParameter(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        AddBinding<string>(builder, 4, Vm.Search, value => Vm.Search = value, () => Vm.Search);
        builder.AddComponentParameter(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.Search = e.Value?.ToString(); }));
        builder.CloseComponent();
    }

    /// <summary>The lowest effective CA at the page's position, and whether a player who would reach it once retrained counts.</summary>
    private void EffectiveCaFilterContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-fbox");
        builder.OpenComponent<RadzenNumeric<int>>(2);
        builder.AddComponentParameter(3, "Min", (decimal?)0m);
        builder.AddComponentParameter(4, "Max", (decimal?)200m);
        builder.AddComponentParameter(5, "Style", "width: 52px");
        AddBinding<int>(builder, 6, Vm.MinEffectiveCa, value => Vm.MinEffectiveCa = value, () => Vm.MinEffectiveCa);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "fm-check");
        builder.AddAttribute(11, "title", "Also list players who would reach it once retrained to the position.");
        builder.OpenComponent<RadzenCheckBox<bool>>(12);
        builder.AddComponentParameter(13, "Name", "retrainable");
        AddBinding<bool>(builder, 14, Vm.IncludeRetrainable, value => Vm.IncludeRetrainable = value, () => Vm.IncludeRetrainable);
        builder.CloseComponent();
        builder.AddMarkupContent(17, " ");
        builder.AddMarkupContent(18, "<span>Include retrainable</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// The grid's columns: Name first, frozen on the left, then the shown columns in the user's order
    /// with a host's first-seen and row-action cells, then the pinned profile scores under their
    /// group headers on the right.
    /// </summary>
    private void GridColumns(RenderTreeBuilder builder)
    {
        var visible = Vm.VisibleColumns.ToList();
        var name = visible.FirstOrDefault(column => column.Property == "Name");
        if (name is not null)
            builder.AddContent(294, GridColumn(name, visible.IndexOf(name)));
        builder.AddContent(295, GridColumns(visible.Where(column => column.PinnedGroup is null).ToList(), Host?.FirstSeen, Host?.RowAction));
        builder.AddContent(296, GridHeader(visible.Where(column => column.PinnedGroup is not null).ToList()));
    }
}
