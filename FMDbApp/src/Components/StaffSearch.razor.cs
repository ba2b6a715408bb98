using System.ComponentModel;
using System.Linq.Expressions;
using IxreVia.Contracts;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FMDbApp.Services.Pass;
using FMDbApp.Services;
using Radzen.Blazor;

namespace FMDbApp.Components;

public class StaffSearch : ComponentBase, IDisposable
{
    /// <summary>The grid's page size, also the first page asked for.</summary>
    private const int PageSize = 100;

    /// <summary>How many seasons ahead the projected columns look.</summary>
    private const int ProjectionSeasonsAhead = 3;

    [Inject]
    private IxreVia.ViewModels.Staff.StaffPlannerViewModel Planner { get; set; } = default!;
    [Inject]
    private NonCheatMode NonCheatMode { get; set; } = default!;
    [Inject]
    private PassPromptService Pass { get; set; } = default!;

    [Inject]
    private SaveWatchService SaveWatch { get; set; } = default!;
    [Inject]
    private PlayerDatabaseService Database { get; set; } = default!;

    /// <summary>The plugin setup dialog, opened from the gear button.</summary>
    [Inject]
    private PluginSetupDialogService PluginSetup { get; set; } = default!;

    [Inject]
    private StaffSearchReadyService Ready { get; set; } = default!;
    [Inject]
    private SaveInfoDialogService SaveInfo { get; set; } = default!;

    [Inject]
    private IxreVia.ViewModels.Staff.StaffSearchViewModel Vm { get; set; } = default!;
    private List<IxreVia.Contracts.Staff.StaffRow> _rows = [];
    private RadzenDataGrid<IxreVia.Contracts.Staff.StaffRow>? _grid;
    private int _count;
    private bool _loaded;
    private bool _announcedReady;

    /// <summary>The window labels, for the contract-ends filter.</summary>
    private static readonly string[] WindowLabels =
        [.. IxreVia.ViewModels.Staff.StaffSearchViewModel.ContractWindows.Select(w => w.Label)];

    /// <summary>
    /// The save currently open, shown as the page title's trailing pill - the quick path to the
    /// save details and save data. Hidden until a save is bound.
    /// </summary>
    private async Task OpenSaveInfoAsync() => await SaveInfo.ShowAsync();

    /// <summary>Opens the Football Manager / face setup dialog.</summary>
    private async Task OpenPluginSetupAsync() => await PluginSetup.ShowAsync();
    /// <summary>True when the first page is already in hand, so the grid's first paging callback can be answered from it.</summary>
    private bool _primed;

    /// <summary>
    /// The filter-buttons modal's state. Applying closes it; Reset keeps it open, so the filters
    /// can be cleared and re-picked in one visit.
    /// </summary>
    private bool _showFilters;

    /// <summary>The Add filters dialog, opened from the filter modal.</summary>
    private bool _showAddFilters;

    /// <summary>The Columns modal's state.</summary>
    private bool _showColumns;

    /// <summary>The recent database generation the page's data matches, so a save, a backup or a reset re-reads it once when the page opens.</summary>
    private int _generationShown;

    /// <summary>The row whose popup is open, or null when none is.</summary>
    private IxreVia.Contracts.Staff.StaffRow? _info;

    /// <summary>The staff shortlist popup's state.</summary>
    private bool _showShortlist;

    /// <summary>The page: the header, the filter panel, the grid and its status bar, then whichever modals and popups are open.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hosts Radzen's dialogs, tooltips and popups for the page's Radzen controls.
        builder.OpenComponent<RadzenComponents>(0);
        builder.CloseComponent();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fm-page");
        RenderHead(builder);

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "fm-app");
        RenderFilterPanel(builder);
        RenderGrid(builder);
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "fm-statusbar");
        builder.AddContent(150, Vm.StatusLine);
        builder.CloseElement();
        builder.CloseElement();

        if (_showFilters) RenderFiltersModal(builder);

        if (_showAddFilters)
        {
            builder.OpenComponent<StaffFilterAddDialog>(313);
            builder.AddComponentParameter(314, "Vm", Vm);
            // Repaints this page, so the filter cards reflect what the add dialog just switched
            // on.
            builder.AddComponentParameter(315, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
            builder.AddComponentParameter(316, "OnClose", EventCallback.Factory.Create(this, () => _showAddFilters = false));
            builder.CloseComponent();
        }

        if (_showShortlist)
        {
            builder.OpenComponent<StaffShortlistPopup>(317);
            builder.AddComponentParameter(318, "Planner", Planner);
            builder.AddComponentParameter(319, "OnClose", EventCallback.Factory.Create(this, () => _showShortlist = false));
            builder.AddComponentParameter(320, "OnChanged", EventCallback.Factory.Create(this, OnShortlistChangedAsync));
            builder.AddComponentParameter(321, "OnShowStaff",
                EventCallback.Factory.Create<StaffRow>(this, row => _info = row));
            builder.AddComponentParameter(322, "OnShowOnly", EventCallback.Factory.Create(this, ShowShortlistOnlyAsync));
            builder.CloseComponent();
        }

        if (_showColumns) RenderColumnsModal(builder);

        // Rendered after the shortlist popup, since the shortlist can open it while staying open
        // itself.
        if (_info is { } info)
        {
            builder.OpenComponent<StaffInfoPopup>(381);
            builder.AddComponentParameter(382, "Row", info);
            builder.AddComponentParameter(383, "GameDate", Vm.GameDate);
            builder.AddComponentParameter(384, "OnClose", EventCallback.Factory.Create(this, () => _info = null));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>The page title with the pending-changes pill, the open save's pill and the setup gear.</summary>
    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fm-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-head-row");
        builder.AddMarkupContent(8, "<h1>Staff</h1> ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fm-head-chrome");
        builder.OpenComponent<PendingChangesPill>(11);
        builder.CloseComponent();
        // An empty save name hides the pill.
        if (Vm.SaveName.Length > 0)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "fm-save-pill");
            builder.AddAttribute(15, "title", "About this save");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSaveInfoAsync));
            builder.AddMarkupContent(17, "<span class=\"fm-save-dot\"></span>");
            builder.AddContent(18, Vm.SaveName);
            builder.CloseElement();
        }
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "fm-gear");
        builder.AddAttribute(22, "title", "Football Manager and in-game faces");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPluginSetupAsync));
        builder.AddContent(24, "\uEB40");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The role picker, the filter and column buttons, the projection tick and the apply row.</summary>
    private void RenderFilterPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "fm-filter-panel");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fm-apply-row");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fm-field");
        builder.AddAttribute(34, "title", "Search for a role: its holders and the unemployed who want the job, sorted by Role CA for it - the CA FM would give them in that job.");
        builder.OpenComponent<RadzenDropDown<string>>(35);
        builder.AddComponentParameter(36, "Value", Vm.Role);
        builder.AddComponentParameter(37, "Data", IxreVia.ViewModels.Staff.StaffSearchViewModel.RoleOptions);
        builder.AddComponentParameter(38, "Change",
            EventCallback.Factory.Create<object>(this, value => OnRoleAsync((string)value)));
        builder.AddComponentParameter(39, "Style", "width: 220px");
        builder.AddComponentParameter(40, "PopupStyle", "max-height: 460px");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(41, " ");

        builder.OpenComponent<RadzenButton>(42);
        builder.AddComponentParameter(43, "Text", FilterButtonText);
        builder.AddComponentParameter(44, "Icon", "filter_list");
        builder.AddComponentParameter(45, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFilters = true));
        builder.AddComponentParameter(46, "title", "Job, nation, contract, and ranges on any figure or attribute - hidden ones included.");
        builder.AddComponentParameter(47, "ButtonStyle",
            Vm.ActiveFilterCount > 0 ? Radzen.ButtonStyle.Secondary : Radzen.ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(48, " ");

        builder.OpenComponent<RadzenButton>(49);
        builder.AddComponentParameter(50, "Text", "Show / hide columns");
        builder.AddComponentParameter(51, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showColumns = true));
        builder.AddComponentParameter(52, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.CloseComponent();

        if (Vm.CanProject)
        {
            builder.OpenElement(53, "label");
            builder.AddAttribute(54, "class", "fm-check");
            builder.AddAttribute(55, "title", ProjectionTitle);
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "checkbox");
            builder.AddAttribute(58, "checked", Vm.Projecting);
            // A checkbox's change value arrives as a bool. Anything else reads as off.
            builder.AddAttribute(59, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnProjectingAsync(e.Value is true)));
            // The key belongs on the checkbox input. Changing it makes Blazor replace the element
            // instead of patching it, which resets its checked state to the view model's value.
            builder.SetKey(_projectingKey);
            builder.CloseElement();
            builder.AddMarkupContent(60, " In ");
            builder.AddContent(61, ProjectionSeasonsAhead);
            builder.AddContent(62, " seasons ");
            builder.AddMarkupContent(63, "<span class=\"fm-sp-pass\">&#10022;</span>");
            builder.CloseElement();
        }

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "fm-apply-actions");
        if (Vm.IsBusy)
        {
            builder.OpenComponent<RadzenProgressBarCircular>(66);
            builder.AddComponentParameter(67, "ShowValue", false);
            builder.AddComponentParameter(68, "Mode", Radzen.ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(69, "Size", Radzen.ProgressBarCircularSize.ExtraSmall);
            builder.CloseComponent();
        }
        builder.OpenElement(70, "span");
        builder.AddAttribute(71, "class", "fm-filter-note");
        builder.AddContent(72, Vm.ResultSummary);
        builder.CloseElement();
        if (Vm.CanPlan)
        {
            builder.OpenComponent<RadzenButton>(73);
            builder.AddComponentParameter(74, "Text", $"Shortlist ({Vm.ShortlistCount})");
            builder.AddComponentParameter(75, "Icon", "playlist_add_check");
            builder.AddComponentParameter(76, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenShortlistAsync));
            builder.AddComponentParameter(77, "ButtonStyle",
                Vm.ShortlistedOnly ? Radzen.ButtonStyle.Secondary : Radzen.ButtonStyle.Light);
            builder.AddComponentParameter(78, "title", "Your staff shortlist. FM keeps one per save; here each person is filed under the role you added him for, and the Staff Planner shows them as targets.");
            builder.CloseComponent();
        }
        builder.OpenComponent<RadzenButton>(79);
        builder.AddComponentParameter(80, "Text", "Reset");
        builder.AddComponentParameter(81, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(82, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(83, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(84, " ");
        builder.OpenComponent<RadzenButton>(85);
        builder.AddComponentParameter(86, "Text", "Apply filters");
        builder.AddComponentParameter(87, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        builder.AddComponentParameter(88, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(89, "ButtonStyle", Radzen.ButtonStyle.Primary);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The results grid, or the status note when the save holds no staff.</summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "fm-grid");
        // The note replaces the grid only after loading, so an unloaded page shows the grid rather
        // than a no-staff message.
        if (_loaded && !Vm.HasStaff)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "fm-empty-note");
            builder.AddContent(95, Vm.StatusLine);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<RadzenDataGrid<StaffRow>>(96);
            builder.AddComponentParameter(97, "Data", _rows);
            builder.AddComponentParameter(98, "Count", _count);
            builder.AddComponentParameter(99, "LoadData", EventCallback.Factory.Create<Radzen.LoadDataArgs>(this, OnLoadDataAsync));
            builder.AddComponentParameter(100, "PageSize", PageSize);
            builder.AddComponentParameter(101, "Density", Radzen.Density.Compact);
            // With virtualization and LoadData, the grid asks for rows by Skip and Top as it
            // scrolls. OnLoadDataAsync must therefore serve any offset, not just page boundaries.
            builder.AddComponentParameter(102, "AllowVirtualization", true);
            // The grid's own sorting is off. Headers call OnSortAsync instead, so the view model
            // orders the rows and every sort reloads from the top.
            builder.AddComponentParameter(103, "AllowSorting", false);
            builder.AddComponentParameter(104, "AllowFiltering", false);
            builder.AddComponentParameter(105, "AllowColumnResize", true);
            builder.AddComponentParameter(106, "GridLines", Radzen.DataGridGridLines.Both);
            builder.AddComponentParameter(107, "Style", "height: 100%");
            builder.AddAttribute(108, "Columns", (RenderFragment)RenderColumns);
            builder.AddComponentReferenceCapture(146, value => _grid = (RadzenDataGrid<StaffRow>)value);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>The frozen actions column, then one column per visible staff column.</summary>
    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDataGridColumn<StaffRow>>(109);
        builder.AddComponentParameter(110, "Title", "");
        builder.AddComponentParameter(111, "Width", "58px");
        builder.AddComponentParameter(112, "Frozen", true);
        builder.AddComponentParameter(113, "Sortable", false);
        builder.AddComponentParameter(114, "Filterable", false);
        // -1 sorts before every catalogue index, so the actions column always stays first.
        builder.AddComponentParameter(115, "OrderIndex", (int?)-1);
        builder.AddAttribute(116, "Template", (RenderFragment<StaffRow>)(row => actions => RenderRowActions(actions, row)));
        builder.CloseComponent();

        foreach (var column in Vm.VisibleColumns)
        {
            builder.OpenComponent<RadzenDataGridColumn<StaffRow>>(131);
            builder.AddComponentParameter(132, "Title", column.Header);
            // Columns are placed by their position in StaffColumns, so grid order follows the
            // catalogue.
            builder.AddComponentParameter(133, "OrderIndex", (int?)StaffColumns.IndexOf(column.Property));
            builder.AddComponentParameter(134, "Width", column.Width);
            // Name is frozen beside the actions column, and its tick in the Columns modal is
            // disabled, so it always stays visible.
            builder.AddComponentParameter(135, "Frozen", column.Property == "Name");
            builder.AddComponentParameter(136, "Sortable", false);
            builder.AddComponentParameter(137, "Filterable", false);
            builder.AddComponentParameter(138, "TextAlign", column.IsNumeric ? Radzen.TextAlign.Right : Radzen.TextAlign.Left);
            builder.AddAttribute(139, "HeaderTemplate", (RenderFragment)(header => header.AddContent(140, SortHeader(column))));
            builder.AddAttribute(141, "Template", (RenderFragment<StaffRow>)(row => cell =>
            {
                cell.OpenElement(142, "span");
                cell.AddAttribute(143, "class", CellClass(column, row));
                cell.AddAttribute(144, "title", CellTitle(column, row));
                // Cells format through the view model's current figure setting, which
                // OnNonCheatChanged keeps up to date.
                cell.AddContent(145, column.Display(row, Vm.Figures));
                cell.CloseElement();
            }));
            // Keyed by property, so each column keeps its own component as other columns are shown
            // or hidden. Two visible columns with the same property would be duplicate keys, and
            // Blazor throws on those.
            builder.SetKey(column.Property);
            builder.CloseComponent();
        }
    }

    /// <summary>A row's shortlist star (when the save can be planned) and its details button.</summary>
    private void RenderRowActions(RenderTreeBuilder builder, StaffRow row)
    {
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "fm-staff-actions");
        if (Vm.CanPlan)
        {
            var isTarget = Vm.IsTarget(row);
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "type", "button");
            builder.AddAttribute(121, "class", "fm-staff-star " + (isTarget ? "on" : ""));
            builder.AddAttribute(122, "title", isTarget
                ? "On your staff shortlist: click to take him off"
                : "Add to your staff shortlist, for " + TargetRoleLabel(row) + " (the Staff Planner shows him as a target)");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.ToggleTargetAsync(row)));
            builder.AddContent(124, "★");
            builder.CloseElement();
        }
        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "class", "fm-staff-info");
        builder.AddAttribute(128, "title", row.Name + ": details");
        builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _info = row));
        builder.AddContent(130, "ⓘ");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The filters modal: one card per filter in play, with add, reset, close and apply.</summary>
    private void RenderFiltersModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "fm-modal-backdrop");
        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFilters = false));
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "fm-modal fm-modal-filters");
        // Stops clicks inside the modal from reaching the backdrop, whose click closes it without
        // applying anything.
        builder.AddEventStopPropagationAttribute(156, "onclick", true);

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "fm-modal-head");
        builder.AddMarkupContent(159, "<div><h2 class=\"fm-modal-title\">Staff filters</h2></div>");
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "fm-modal-head-actions");
        builder.OpenComponent<RadzenButton>(162);
        builder.AddComponentParameter(163, "Text", "Add filters");
        builder.AddComponentParameter(164, "Icon", "add");
        builder.AddComponentParameter(165, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddFilters = true));
        builder.AddComponentParameter(166, "ButtonStyle", Radzen.ButtonStyle.Secondary);
        builder.AddComponentParameter(167, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(168, " ");
        builder.OpenComponent<RadzenButton>(169);
        builder.AddComponentParameter(170, "Text", "Reset");
        builder.AddComponentParameter(171, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(172, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(173, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.AddComponentParameter(174, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(175, " ");
        builder.OpenElement(176, "button");
        builder.AddAttribute(177, "type", "button");
        builder.AddAttribute(178, "class", "fm-modal-close");
        builder.AddAttribute(179, "aria-label", "Close");
        builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFilters = false));
        builder.AddContent(181, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "fm-modal-body");
        if (Vm.ShownFilterCount == 0)
        {
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "fm-filters-empty");
            builder.AddMarkupContent(187, "<p class=\"fm-filter-note\">No filters yet.</p> ");
            builder.OpenComponent<RadzenButton>(188);
            builder.AddComponentParameter(189, "Text", "Add filters");
            builder.AddComponentParameter(190, "Icon", "add");
            builder.AddComponentParameter(191, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddFilters = true));
            builder.AddComponentParameter(192, "ButtonStyle", Radzen.ButtonStyle.Secondary);
            builder.AddComponentParameter(193, "Size", Radzen.ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "fm-fcards");
            RenderFilterCards(builder);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(301);
        builder.AddComponentParameter(302, "Text", "Close");
        builder.AddComponentParameter(303, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFilters = false));
        builder.AddComponentParameter(304, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.AddComponentParameter(305, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(306, " ");
        builder.OpenComponent<RadzenButton>(307);
        builder.AddComponentParameter(308, "Text", "Apply filters");
        builder.AddComponentParameter(309, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        builder.AddComponentParameter(310, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(311, "ButtonStyle", Radzen.ButtonStyle.Primary);
        builder.AddComponentParameter(312, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The filter cards: job, nation, employment, contract end, reach, shortlist, then the ranges.</summary>
    private void RenderFilterCards(RenderTreeBuilder builder)
    {
        if (Vm.IsFilterShown("Jobs"))
        {
            builder.OpenComponent<SearchFilterCard>(196);
            builder.AddComponentParameter(197, "Label", "Job");
            builder.AddComponentParameter(198, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("Jobs")));
            builder.AddComponentParameter(199, "Title", "The jobs they hold, OR-ed. Unemployed staff have no job.");
            builder.AddAttribute(200, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RadzenDropDown<IEnumerable<string>>>(201);
                content.AddComponentParameter(202, "Data", Vm.JobOptions);
                content.AddComponentParameter(203, "Multiple", true);
                content.AddComponentParameter(204, "AllowClear", true);
                content.AddComponentParameter(205, "AllowFiltering", true);
                content.AddComponentParameter(206, "FilterCaseSensitivity", Radzen.FilterCaseSensitivity.CaseInsensitive);
                content.AddComponentParameter(207, "MaxSelectedLabels", 2);
                content.AddComponentParameter(208, "Placeholder", "Any");
                content.AddComponentParameter(209, "SelectedItemsText", "jobs");
                content.AddComponentParameter(210, "Style", "width: 240px");
                content.AddComponentParameter(211, "Value", Vm.JobFilter);
                content.AddComponentParameter(212, "ValueChanged",
                    EventCallback.Factory.Create<IEnumerable<string>>(this, value => Vm.JobFilter = value));
                content.AddComponentParameter(213, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => Vm.JobFilter));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (Vm.IsFilterShown("Nation"))
        {
            builder.OpenComponent<SearchFilterCard>(214);
            builder.AddComponentParameter(215, "Label", "Nation");
            builder.AddComponentParameter(216, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("Nation")));
            builder.AddAttribute(217, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RadzenDropDown<string>>(218);
                content.AddComponentParameter(219, "Data", Vm.NationOptions);
                content.AddComponentParameter(220, "AllowFiltering", true);
                content.AddComponentParameter(221, "Style", "width: 180px");
                content.AddComponentParameter(222, "Value", Vm.NationFilter);
                content.AddComponentParameter(223, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => Vm.NationFilter = value));
                content.AddComponentParameter(224, "ValueExpression", (Expression<Func<string>>)(() => Vm.NationFilter));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (Vm.IsFilterShown("Employment"))
        {
            builder.OpenComponent<SearchFilterCard>(225);
            builder.AddComponentParameter(226, "Label", "Employment");
            builder.AddComponentParameter(227, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("Employment")));
            builder.AddComponentParameter(228, "Title", "Employed: has a contract at a club. No contract: unemployed staff, and owners and chairmen, whose board seats are not contracts.");
            builder.AddAttribute(229, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RadzenDropDown<string>>(230);
                content.AddComponentParameter(231, "Data", IxreVia.ViewModels.Staff.StaffSearchViewModel.EmploymentOptions);
                content.AddComponentParameter(232, "Style", "width: 150px");
                content.AddComponentParameter(233, "Value", Vm.Employment);
                content.AddComponentParameter(234, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => Vm.Employment = value));
                content.AddComponentParameter(235, "ValueExpression", (Expression<Func<string>>)(() => Vm.Employment));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The window is measured from the save's date, so the card is hidden until a game date is
        // known.
        if (Vm.IsFilterShown("ContractEnds") && Vm.GameDate != null)
        {
            builder.OpenComponent<SearchFilterCard>(236);
            builder.AddComponentParameter(237, "Label", "Contract ends");
            builder.AddComponentParameter(238, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("ContractEnds")));
            builder.AddComponentParameter(239, "Title",
                "Contracts ending within this long of the save's date (" + Vm.GameDate + "). Staff without a contract always pass.");
            builder.AddAttribute(240, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RadzenDropDown<string>>(241);
                content.AddComponentParameter(242, "Data", WindowLabels);
                content.AddComponentParameter(243, "Style", "width: 160px");
                content.AddComponentParameter(244, "Value", Vm.ContractWindow);
                content.AddComponentParameter(245, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => Vm.ContractWindow = value));
                content.AddComponentParameter(246, "ValueExpression", (Expression<Func<string>>)(() => Vm.ContractWindow));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The reach card shows only when the view model can filter by reach. The shortlist card
        // below needs CanPlan in the same way.
        if (Vm.IsFilterShown("WithinReach") && Vm.CanFilterReach)
        {
            builder.OpenComponent<SearchFilterCard>(247);
            builder.AddComponentParameter(248, "Label", "Only");
            builder.AddComponentParameter(249, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("WithinReach")));
            builder.AddComponentParameter(250, "Title", Vm.ReachTooltip);
            builder.AddAttribute(251, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(252, "label");
                content.AddAttribute(253, "class", "fm-check");
                content.OpenElement(254, "input");
                content.AddAttribute(255, "type", "checkbox");
                content.AddAttribute(256, "checked", Vm.WithinReach);
                content.AddAttribute(257, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.WithinReach = e.Value is true));
                content.CloseElement();
                content.AddMarkupContent(258, " ");
                content.AddContent(259, Vm.ReachLabel);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        if (Vm.IsFilterShown("Shortlisted") && Vm.CanPlan)
        {
            builder.OpenComponent<SearchFilterCard>(260);
            builder.AddComponentParameter(261, "Label", "Only");
            builder.AddComponentParameter(262, "OnRemove", EventCallback.Factory.Create(this, () => Vm.ToggleFilter("Shortlisted")));
            builder.AddComponentParameter(263, "Title", "Only people on your staff shortlist (the star in the grid).");
            builder.AddAttribute(264, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(265, "label");
                content.AddAttribute(266, "class", "fm-check");
                content.OpenElement(267, "input");
                content.AddAttribute(268, "type", "checkbox");
                content.AddAttribute(269, "checked", Vm.ShortlistedOnly);
                content.AddAttribute(270, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.ShortlistedOnly = e.Value is true));
                content.CloseElement();
                content.AddMarkupContent(271, " On the staff shortlist ");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        foreach (var filter in Vm.RangeFilters.ToList())
        {
            builder.OpenComponent<SearchFilterCard>(272);
            builder.AddComponentParameter(273, "Label", RangeLabel(filter.Column));
            builder.AddComponentParameter(274, "Title", filter.Column.Description);
            builder.AddComponentParameter(275, "OnRemove", EventCallback.Factory.Create(this, () => Vm.RemoveRangeFilter(filter)));
            builder.AddAttribute(276, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(277, "div");
                content.AddAttribute(278, "class", "fm-fbox");
                // AddRangeBox takes nine sequence numbers from the one it is given: 279 to 287 and
                // 289 to 297. 288 and the next card's 299 sit outside those ranges, and any frame
                // added to this card must avoid them too.
                AddRangeBox(content, 279, filter, "min", filter.Min, value => filter.Min = value, () => filter.Min);
                content.AddMarkupContent(288, " &ndash; ");
                AddRangeBox(content, 289, filter, "max", filter.Max, value => filter.Max = value, () => filter.Max);
                content.CloseElement();
            }));
            // Keys must be unique among siblings, or Blazor throws. This holds only while a column
            // has at most one range filter.
            builder.SetKey(filter.Column.Property);
            builder.CloseComponent();
        }
    }

    /// <summary>One of a range card's two numeric boxes, bound to the filter's minimum or maximum.</summary>
    private void AddRangeBox(RenderTreeBuilder builder, int sequence, StaffRangeFilter filter, string placeholder,
        double? value, Action<double?> setValue, Expression<Func<double?>> valueExpression)
    {
        builder.OpenComponent<RadzenNumeric<double?>>(sequence);
        // The column's range bounds are cast to decimal. They must be finite and within decimal's
        // range, or the cast throws OverflowException.
        builder.AddComponentParameter(sequence + 1, "Min", (decimal)filter.Column.RangeMin);
        builder.AddComponentParameter(sequence + 2, "Max", (decimal)filter.Column.RangeMax);
        // Figures step by 0.5 and every other column by 1.
        builder.AddComponentParameter(sequence + 3, "Step", StepFor(filter.Column));
        builder.AddComponentParameter(sequence + 4, "Placeholder", placeholder);
        // Width follows the column's upper bound. A RangeMax of 200 gets 58px, 201 to 10000 gets
        // 72px, and anything above 10000 gets 96px.
        builder.AddComponentParameter(sequence + 5, "Style", BoxStyle(filter.Column));
        builder.AddComponentParameter(sequence + 6, "Value", value);
        builder.AddComponentParameter(sequence + 7, "ValueChanged", EventCallback.Factory.Create<double?>(this, setValue));
        builder.AddComponentParameter(sequence + 8, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>The Columns modal: each column group with all/none links and a tick per column.</summary>
    private void RenderColumnsModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(323, "div");
        builder.AddAttribute(324, "class", "fm-modal-backdrop");
        builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showColumns = false));
        builder.OpenElement(326, "div");
        builder.AddAttribute(327, "class", "fm-modal fm-modal-filters");
        // Same as the filters modal: only clicks on the scrim itself close the Columns modal.
        builder.AddEventStopPropagationAttribute(328, "onclick", true);

        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "fm-modal-head");
        builder.AddMarkupContent(331, "<div><h2 class=\"fm-modal-title\">Columns</h2></div>");
        builder.OpenElement(332, "div");
        builder.AddAttribute(333, "class", "fm-modal-head-actions");
        builder.OpenComponent<RadzenButton>(334);
        builder.AddComponentParameter(335, "Text", "Defaults");
        builder.AddComponentParameter(336, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.ResetColumnsAsync()));
        builder.AddComponentParameter(337, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.AddComponentParameter(338, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(339, " ");
        builder.OpenElement(340, "button");
        builder.AddAttribute(341, "type", "button");
        builder.AddAttribute(342, "class", "fm-modal-close");
        builder.AddAttribute(343, "aria-label", "Close");
        builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumnsAsync));
        builder.AddContent(345, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(347, "div");
        builder.AddAttribute(348, "class", "fm-modal-body");
        // GroupBy keeps groups in the order their first column appears in StaffColumns.All. Within
        // a group, columns keep catalogue order.
        foreach (var group in StaffColumns.All.Where(Vm.ShowsColumn).GroupBy(c => c.Group))
        {
            builder.OpenElement(349, "div");
            builder.AddAttribute(350, "class", "fm-column-group");
            builder.OpenElement(351, "div");
            builder.AddAttribute(352, "class", "fm-column-group-head");
            builder.OpenElement(353, "span");
            builder.AddAttribute(354, "class", "fm-flabel");
            builder.AddContent(355, StaffColumns.GroupLabel(group.Key));
            builder.CloseElement();
            builder.AddMarkupContent(356, " ");
            builder.OpenElement(357, "button");
            builder.AddAttribute(358, "type", "button");
            builder.AddAttribute(359, "class", "fm-link");
            builder.AddAttribute(360, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetGroupVisibleAsync(group.Key, true)));
            builder.AddContent(361, "all");
            builder.CloseElement();
            builder.AddMarkupContent(362, " ");
            builder.OpenElement(363, "button");
            builder.AddAttribute(364, "type", "button");
            builder.AddAttribute(365, "class", "fm-link");
            builder.AddAttribute(366, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetGroupVisibleAsync(group.Key, false)));
            builder.AddContent(367, "none");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(369, "div");
            builder.AddAttribute(370, "class", "fm-check-grid fm-check-grid--3");
            foreach (var column in group)
            {
                builder.OpenElement(371, "label");
                builder.AddAttribute(372, "class", "fm-check");
                builder.AddAttribute(373, "title", column.Description);
                builder.OpenElement(374, "input");
                builder.AddAttribute(375, "type", "checkbox");
                // A property with no visibility entry shows as unticked.
                builder.AddAttribute(376, "checked", Vm.ColumnVisibility.GetValueOrDefault(column.Property));
                builder.AddAttribute(377, "disabled", column.Property == "Name");
                builder.AddAttribute(378, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => Vm.SetColumnVisibleAsync(column.Property, e.Value is true)));
                builder.CloseElement();
                builder.AddMarkupContent(379, " ");
                builder.AddContent(380, column.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// Opens the staff shortlist popup, freshening its roster first so the people's roles are the
    /// save's.
    private async Task OpenShortlistAsync()
    {
        // Awaited before the popup opens, so its first render shows the refreshed roster.
        await Planner.LoadAsync();
        _showShortlist = true;
    }

    /// The shortlist popup reports a change: in shortlist-only mode the grid reloads so it matches
    /// the list.
    private async Task OnShortlistChangedAsync()
    {
        // Outside shortlist-only mode the rows stay the same, so only the stars and the count need
        // repainting.
        if (Vm.ShortlistedOnly) await ReloadGridAsync();
        StateHasChanged();
    }

    /// The shortlist popup's "Show only my shortlist": the page filters to the list.
    private async Task ShowShortlistOnlyAsync()
    {
        // The flag is set before the reload, so the first page fetched is already limited to the
        // shortlist.
        Vm.ShortlistedOnly = true;
        _showShortlist = false;
        await ReloadGridAsync();
    }

    /// <summary>
    /// The star button's tooltip: what clicking it does, naming the role he will be added for.
    /// </summary>
    private string TargetRoleLabel(IxreVia.Contracts.Staff.StaffRow row)
    {
        // The role comes from the view model's choice for this row and the role in use. An unknown
        // key gives a null role and the generic label.
        var role = IxreVia.Contracts.Staff.StaffRoles.Find(
            IxreVia.ViewModels.Staff.StaffSearchViewModel.TargetRoleFor(row, Vm.SelectedRole));
        return role?.Label ?? "his best role";
    }

    /// <summary>The filter button's label, counting the jobs, nation and contract filters in play.</summary>
    private string FilterButtonText => Vm.ActiveFilterCount > 0
        ? $"Filters ({Vm.ActiveFilterCount})"
        : "Filters";


    /// <summary>
    /// The contract cell's colour: red once the deal ends this season, amber within the year after -
    /// the FM home screen's own warning colours. Empty for a deal with years to run.
    /// </summary>
    private string ContractClass(IxreVia.Contracts.Staff.StaffRow row) =>
        IxreVia.ViewModels.Staff.StaffPlannerViewModel.ContractUrgency(row.ContractExpiryDate, Vm.GameDate) switch
        {
            1 => "fm-contract--next",
            2 => "fm-contract--soon",
            _ => "",
        };

    /// <summary>
    /// Subscribes to the view model and the app's services, then loads the search once for the
    /// open save's database.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first await. OnPageAppearing and RefreshForDatabaseAsync check
        // _loaded, so those events are ignored until the initial load is done.
        Vm.PropertyChanged += OnViewModelChanged;
        Vm.Figures = await NonCheatMode.FiguresAsync();
        NonCheatMode.Changed += OnNonCheatChanged;
        Ready.Appearing += OnPageAppearing;
        SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
        // Paired with NotifyReady in OnAfterRenderAsync and NotifyGone in Dispose.
        Ready.NotifyLoading();
        try
        {
            await Vm.LoadAsync();
            // RefreshForDatabaseAsync compares against this value, so an unchanged generation on a
            // later appearance or update causes no re-read.
            _generationShown = Database.Generation;
            // Any pending reload request is dropped, since the load just done covers it. Otherwise
            // OnPageAppearing would reload the grid a second time.
            Vm.ConsumeReloadRequest();
        }
        finally
        {
            // Set in finally, so a failed load still lets the page leave its loading state. The
            // no-staff note and OnAfterRenderAsync's readiness call both wait on it.
            _loaded = true;
        }
    }

    /// <summary>
    /// Announces readiness once, after the first render - the grid control's own markup is done -
    /// and loads the page: the loading overlay's job ends only once a page of staff is on it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The first render runs while OnInitializedAsync is still awaiting, with _loaded false, so
        // firstRender cannot mark the right render. The two flags make this run once, on the first
        // render after loading.
        if (!_loaded || _announcedReady) return;
        // Set before the await, so renders triggered while the grid reloads cannot start a second
        // reload and a second NotifyReady.
        _announcedReady = true;
        try
        {
            await ReloadGridAsync();
        }
        finally
        {
            // Runs even when loading the page throws, so the loading overlay is always released
            // once this has started.
            Ready.NotifyReady();
        }
    }

    /// <summary>The figure format changed: the view model takes the new one and the grid reloads,
    /// so its pages show it - the database is untouched.</summary>
    private void OnNonCheatChanged() => _ = InvokeAsync(async () =>
    {
        // The new format is taken before the reload, so the pages fetched display it.
        Vm.Figures = await NonCheatMode.FiguresAsync();
        await ReloadGridAsync();
        StateHasChanged();
    });

    /// <summary>Closes the filter modal, then recomputes the list.</summary>
    private async Task ApplyAsync()
    {
        // Both the filters modal and the add dialog close. The add dialog can be open on top of
        // the filters modal.
        _showFilters = false;
        _showAddFilters = false;
        await ReloadGridAsync();
    }

    /// <summary>Clears every filter and reloads; the modal stays open so the fresh list can be filtered again.</summary>
    private async Task ResetAsync()
    {
        // _showFilters is left as it is, so a reset from the modal keeps it open.
        Vm.Reset();
        await ReloadGridAsync();
    }

    /// <summary>
    /// Closes the Columns modal, then repaints. Closing removes the modal's scrim from the layout, and
    /// the footer pill belongs to that same layout but is not part of the modal, so without a fresh
    /// render Radzen keeps it where the pushed-up scrim left it until the next refresh.
    /// </summary>
    private async Task CloseColumnsAsync()
    {
        _showColumns = false;
        // Yielding lets the render with the modal closed happen first. StateHasChanged then queues
        // the second render that repaints the footer pill.
        await Task.Yield();
        StateHasChanged();
    }

    private async Task OnRoleAsync(string label)
    {
        // The role is applied before the reload, so pages are ranked by the new role's CA.
        await Vm.UseRoleAsync(label);
        await ReloadGridAsync();
    }

    private async Task OnSortAsync(string property)
    {
        Vm.ToggleSort(property);
        await ReloadGridAsync();
    }

    /// <summary>
    /// Radzen's paging callback. The first page is already on the grid when it renders (the control
    /// is given the rows up front), so the first callback is answered from the grid's own data rather
    /// than re-opening the database; every later one is a real page fetch.
    /// </summary>
    private async Task OnLoadDataAsync(Radzen.LoadDataArgs args)
    {
        // A missing Skip reads as 0 and a missing Top as PageSize, which is 100.
        var skip = args.Skip ?? 0;
        var top = args.Top ?? PageSize;
        // Cleared before the check, so only the grid's first callback after priming can be served
        // from memory. Any later callback, such as a scroll, a second page or a reload, always
        // goes to the database.
        if (_primed)
        {
            _primed = false;
            // A first callback asking for no more than the primed page is answered from it; one
            // asking for more goes to the database.
            if (skip == 0 && top <= _rows.Count)
            {
                // The held page is trimmed to what the grid asked for. With 100 rows held and Top
                // 50, 50 stay. _count is left alone, so the grid still knows the full total.
                _rows = [.. _rows.Take(top)];
                return;
            }
        }
        // The returned count replaces _count, so the grid's scroll extent follows the filtered
        // total rather than the whole save.
        var (rows, count) = await Vm.LoadPageAsync(skip, top);
        _rows = [.. rows];
        _count = count;
        // Yields so the grid's re-render with the new page runs within this task.
        await Task.Yield();
    }

    /// <summary>
    /// Re-reads the grid from the top: a grid that already has rows reloads through its LoadData
    /// callback; an empty one is given its first page here and re-rendered.
    /// </summary>
    private async Task ReloadGridAsync()
    {
        // Cleared first, so a page primed by an earlier load can never answer this reload's
        // callback with rows read under the old filters, sort or role.
        _primed = false;
        // With no grid captured there is nothing to reload. The reference is set once the grid
        // renders.
        if (_grid == null) return;
        // A grid that has rows reloads through its own LoadData call, which reaches
        // OnLoadDataAsync with the grid's own Skip and Top.
        if (_count > 0)
        {
            await _grid.Reload();
        }
        else
        {
            // An empty grid gets its first page fetched here. The rows and count reach the grid
            // through its Data and Count parameters on the next render.
            await OnLoadDataAsync(new Radzen.LoadDataArgs { Skip = 0, Top = PageSize });
            // With a first page in hand, the grid's first paging callback is answered from it.
            _primed = _count > 0;
            StateHasChanged();
        }
    }

    private string ProjectionTitle
    {
        get
        {
            var baseText = $"Each person's CA and Role CA {ProjectionSeasonsAhead} seasons on, projected by the pass";
            var asOf = Vm.ProjectionAsOf;
            // The made-at date is added only when it is present and differs from the save's date.
            // A projection made on 1 July shown for a save on 3 August gets "(made at 1 July)".
            return asOf != null && asOf.Length > 0 && asOf != Vm.GameDate
                ? $"{baseText} (made at {asOf})."
                : baseText + ".";
        }
    }

    /// <summary>
    /// The projected-columns tick. Turning it on asks for the trained pass first and prompts to
    /// install it; a refusal leaves the tick off. Turning it off never asks.
    /// </summary>
    private int _projectingKey;

    private async Task OnProjectingAsync(bool on)
    {
        // Only turning the tick on asks for the pass. A refusal returns without touching the view
        // model, so projection stays off.
        if (on && !await Pass.EnsureAsync("projection"))
        {
            // The checkbox has already flipped client-side; bump its diff key so the next
            // render rebuilds it from the view model's still-false state.
            _projectingKey++;
            return;
        }
        // Set before the reload, so the pages fetched carry the projected values, or no longer
        // carry them.
        Vm.SetProjecting(on);
        await ReloadGridAsync();
    }

    private RenderFragment SortHeader(StaffColumn column) => builder =>
    {
        if (!Vm.IsSortable(column.Property))
        {
            // Columns that cannot be sorted render as plain headers.
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "fm-col-header fm-right-header");
            builder.AddAttribute(2, "title", column.Description);
            builder.AddContent(3, column.Header);
            builder.CloseElement();
            return;
        }
        // The sorted column carries an arrow for the direction of its sort.
        var sorted = string.Equals(Vm.SortColumn, column.Property, StringComparison.Ordinal);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class",
            "fm-col-header fm-sortable" + (sorted ? " fm-sorted" : "") + (column.IsNumeric ? " fm-right-header" : ""));
        builder.AddAttribute(2, "title", column.Description != null
            ? $"{column.Description}. Click to sort."
            : "Sort by " + column.Header);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, () => OnSortAsync(column.Property)));
        builder.AddContent(4, column.Header);
        if (sorted) builder.AddContent(5, Vm.SortDescending ? " ▼" : " ▲");
        builder.CloseElement();
    };

    private string CellClass(StaffColumn column, IxreVia.Contracts.Staff.StaffRow row)
    {
        // The contract cell takes its urgency colour; morale is coloured on its own scale.
        if (column.Property == "ContractExpiryDate") return ContractClass(row);
        if (column.Format == StaffColumnFormat.Morale)
        {
            if (StaffColumns.Value(row, column.Property) is not double morale) return "fm-score-none";
            // Morale of 4 or more is good and 2 or less is low, so 3 reads as high. A value that
            // is missing or not boxed as a double gets fm-score-none.
            return morale >= 4 ? "fm-attr-good" : morale <= 2 ? "fm-attr-low" : "fm-attr-high";
        }
        // The Role CAs take their own palette; the job rank is left plain.
        if (column.Group == StaffColumnGroup.Roles
            && column.Format == StaffColumnFormat.Integer
            && column.Property != "JobRoleRank")
            return StaffStyles.RoleCaClass(StaffColumns.Value(row, column.Property));
        // Only attributes and the 1-20 personality columns are coloured past this point. Every other column
        // gets no class.
        if (column.Format != StaffColumnFormat.Attribute
            && column.Group != StaffColumnGroup.Personality) return "";
        var value = StaffColumns.Value(row, column.Property);
        if (value == null) return "fm-score-none";
        // The value can be any boxed numeric. Converting with the invariant culture gives the same
        // double whatever the machine's culture.
        var rating = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        // 15 or more is good, 8 or less is low, and 9 to 14 is high. For example, 14.5 reads as
        // high and 8.5 also reads as high.
        return rating >= 15 ? "fm-attr-good" : rating <= 8 ? "fm-attr-low" : "fm-attr-high";
    }

    /// <summary>
    /// A cell's hover tooltip. A ranged potential shows its bounds, the name reports the birth date,
    /// a contract expiring within a year or two reads as said; everything else carries the column's
    /// own definition.
    /// </summary>
    private string? CellTitle(StaffColumn column, IxreVia.Contracts.Staff.StaffRow row)
    {
        // Only a flag of exactly 1 shows the bounds. Any other value falls through to the column's
        // description.
        if (column.Property == "PotentialAbility" && row.PotentialAbilityIsRange == 1)
            return $"A range: {row.PotentialAbilityMin}-{row.PotentialAbilityMax}";
        if (column.Property == "Name") return row.DateOfBirth != null ? "Born " + row.DateOfBirth : null;
        if (column.Property == "ContractExpiryDate")
        {
            var urgency = IxreVia.ViewModels.Staff.StaffPlannerViewModel.ContractUrgency(
                row.ContractExpiryDate, Vm.GameDate);
            // Urgency 2 reads as ending within a year and 1 as within two years. Zero falls
            // through to the column's description. This is the same 1 and 2 scale ContractClass
            // colours.
            if (urgency > 0) return urgency == 2 ? "Ends within a year" : "Ends within two years";
        }
        return column.Description;
    }

    /// <summary>
    /// A range chip's label; a range on a hidden column names it, since it filters without
    /// showing, which would otherwise read as nothing having happened.
    /// </summary>
    private static string RangeLabel(StaffColumn column) =>
        column.Hidden ? column.Label + " (hidden)" : column.Label;

    /// <summary>A figure can be fractional, so its numeric boxes step in halves, not ones.</summary>
    private static string StepFor(StaffColumn column) =>
        column.Format == StaffColumnFormat.Attribute ? "0.5" : "1";

    /// <summary>
    /// Wider boxes for a wage or a fee's thousands, most a range's bounds can reach (IxreVia.Contracts.Staff.StaffColumns), so the
    /// minimum and maximum can be typed exactly.
    /// </summary>
    private static string BoxStyle(StaffColumn column) => column.RangeMax switch
    {
        > 10000 => "width: 96px",
        > 200 => "width: 72px",
        _ => "width: 58px",
    };

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which StateHasChanged
    /// requires. The task is not awaited, so the view model's setter never waits on a render.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e) => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs when the page appears: reloads when a search is waiting for the grid, and brings the
    /// data up to date if the database changed.
    /// </summary>
    private void OnPageAppearing(object? sender, EventArgs e) => _ = InvokeAsync(async () =>
    {
        // _loaded is tested first, so the request is not consumed before the initial load, which
        // clears it itself.
        if (_loaded && Vm.ConsumeReloadRequest())
            await ReloadGridAsync();
        // Runs after the request check. A database change re-reads the view model as well as the
        // grid.
        await RefreshForDatabaseAsync();
    });

    /// <summary>A save, a backup or a reset finished: refreshes the grid if the database changed.</summary>
    private void OnDatabaseUpdated(IxreVia.Contracts.Import.BuildOutcome outcome) =>
        _ = InvokeAsync(RefreshForDatabaseAsync);

    /// <summary>
    /// Re-reads the grid when the open database changed behind the page: the counter survives every
    /// navigation, so it tells a save, a backup or a reset apart from a mere return to the page.
    /// </summary>
    private async Task RefreshForDatabaseAsync()
    {
        if (!_loaded || Database.Generation == _generationShown) return;
        // Recorded before the awaits, so a second update for the same generation that arrives
        // during the reload returns early instead of loading twice.
        _generationShown = Database.Generation;
        // Zeroing the count sends ReloadGridAsync down its empty-grid path. Clearing the rows
        // stops the previous data's rows from standing in while the new data loads.
        _count = 0;
        _rows = [];
        // The view model loads before the grid reloads, so the pages fetched come from the changed
        // database.
        await Vm.LoadAsync();
        await ReloadGridAsync();
    }

    public void Dispose()
    {
        // Each subscription made in OnInitializedAsync is removed here. Otherwise the services
        // would keep the disposed page reachable and keep calling into it.
        Vm.PropertyChanged -= OnViewModelChanged;
        NonCheatMode.Changed -= OnNonCheatChanged;
        Ready.Appearing -= OnPageAppearing;
        SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
        // Closes the loading and ready cycle begun with NotifyLoading.
        Ready.NotifyGone();
    }
}
