/*
 * Renders the stats page as a hand-built Blazor render tree: a head bar, a panel of query
 * controls, a virtualised Radzen grid of season rows, a status bar, four modals shown by flags and
 * a shortlist manager that is always present. All query state lives in the injected
 * DetailedStatsViewModel. The page writes choices into it, then calls SearchAsync, which has the
 * view model run the query and reloads the grid; the grid's LoadData handler then pulls windows of
 * rows back through LoadPageAsync. Service events (page appearing, database rebuilt, pending
 * shortlist edits discarded) are moved onto the renderer and refresh the view model, the grid or
 * the local set of shortlisted ids behind each row's + button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.ViewModels.Charts;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Stats;
using FMDbApp.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>
/// One line per player per season, every stored column on it, on the staged-query pattern:
/// popup choices take effect on Apply, the per-90, peer and tier switches at once.
/// The grid is read-only and does no sorting or filtering of its own - the view model answers the query.
/// </summary>
public class DetailedStats : ComponentBase, IDisposable
{
    /// <summary>
    /// Inline SVG markup, emitted as MarkupString inside the name cell. TickIcon replaces CopyIcon
    /// for the copy feedback and PlusIcon for shortlist membership, so the icons swap without any
    /// other change to the button.
    /// </summary>
    internal const string CopyIcon = "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\"\n     stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">\n  <rect x=\"8\" y=\"8\" width=\"12\" height=\"12\" rx=\"2\" />\n  <path d=\"M16 8V6a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v8a2 2 0 0 0 2 2h2\" />\n</svg>";
    internal const string TickIcon = "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\"\n     stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">\n  <path d=\"M5 12.5 10 17.5 19 7\" />\n</svg>";
    private const string AttributesIcon = "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\"\n     stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">\n  <path d=\"M13 5h8M13 9h5M13 15h8M13 19h5\" />\n  <rect x=\"3\" y=\"4\" width=\"6\" height=\"6\" rx=\"1\" />\n  <rect x=\"3\" y=\"14\" width=\"6\" height=\"6\" rx=\"1\" />\n</svg>";
    internal const string PlusIcon = "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\"\n     stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">\n  <path d=\"M12 5v14M5 12h14\" />\n</svg>";
    /// <summary>
    /// The seasons modal finds the combined-seasons chip by comparing each option to this text, so
    /// it has to match the matching entry of Vm.SeasonOptions exactly. SeasonTooltip uses the same
    /// comparison to pick that chip's long tooltip.
    /// </summary>
    private const string AllSeasonsName = "All seasons (combined)";

    /// <summary>
    /// Compiled once per process by BuildReaders and shared by every instance. It maps a field name
    /// to a delegate that reads the property of the same name from a row, so StatCell can read any
    /// stat column without reflection per cell.
    /// </summary>
    private static readonly Dictionary<string, Func<SeasonStatRow, double?>> Readers = BuildReaders();
    /// <summary>
    /// How long the tick stays on a name cell after a successful copy before CopyNameAsync puts the
    /// copy icon back.
    /// </summary>
    private static readonly TimeSpan CopiedFeedback = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Captured through the component reference on the grid. It stays null until the grid has
    /// rendered once, and ReloadGridAsync does nothing while it is null.
    /// </summary>
    private RadzenDataGrid<SeasonStatRow> _grid;
    /// <summary>
    /// Only the window of rows the grid last asked for, while _count is the size of the whole
    /// answer. Both are replaced together by OnLoadDataAsync.
    /// </summary>
    private IList<SeasonStatRow> _rows = new List<SeasonStatRow>();
    private int _count;
    /// <summary>
    /// Flags that add the matching modal to the render tree; each close handler clears its own
    /// flag.
    /// </summary>
    private bool _showColumns;
    /// <summary>
    /// Chooses what the columns modal lists: role-profile groups when true, all other stat groups
    /// when false.
    /// </summary>
    private bool _columnsAreProfiles;
    private bool _showFilters;
    private bool _showSeasons;
    private bool _showShortlists;
    /// <summary>
    /// Set in a finally block once the first view-model load has ended, whether or not it threw.
    /// OnAfterRenderAsync and RefreshForDatabaseAsync both do nothing until it is set.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Makes the first grid load and the ready notice happen once per component instance, however
    /// many renders follow.
    /// </summary>
    private bool _announcedReady;
    private bool _showChart;
    /// <summary>
    /// One-shot flag set when ReloadGridAsync has fetched the first page itself. The grid's next
    /// LoadData call for the first page then reuses those rows instead of running the same query
    /// again.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// The row whose copy button shows the tick. CopyNameAsync clears it after the delay only if no
    /// later copy replaced it.
    /// </summary>
    private SeasonStatRow _copiedRow;
    /// <summary>
    /// At most one row carries a failed shortlist change at a time. A later success on any row
    /// clears both the id and the error text.
    /// </summary>
    private long? _shortlistFailedId;
    private string _shortlistError;
    /// <summary>
    /// Player ids on the current shortlist, used to draw each + button. The set is never replaced,
    /// only cleared and refilled, so the field can stay readonly.
    /// </summary>
    private readonly HashSet<long> _shortlisted = new HashSet<long>();
    /// <summary>
    /// The Database.Generation the view model was last loaded for. RefreshForDatabaseAsync reloads
    /// only when the live generation differs from it.
    /// </summary>
    private int _generationShown;

    [Inject] private SaveWatchService SaveWatch { get; set; }
    [Inject] private PlayerDatabaseService Database { get; set; }
    [Inject] private PendingSaveChanges Pending { get; set; }
    [Inject] private ShortlistService Shortlist { get; set; }
    [Inject] private PluginSetupDialogService PluginSetup { get; set; }
    [Inject] private SeasonAttributesDialogService SeasonAttributes { get; set; }
    [Inject] private DetailedStatsReadyService Ready { get; set; }
    [Inject] private PlayerNavigationService Navigation { get; set; }
    [Inject] private SaveInfoDialogService SaveInfo { get; set; }
    [Inject] private DetailedStatsViewModel Vm { get; set; }

    /// <summary>
    /// Sequence numbers are fixed by hand and each helper owns a range: head 4–24, filter panel
    /// 28–154, grid 156–172 and 313, status bar 315–324, seasons modal 325–440, filters modal
    /// 441–664 plus 798 and 799, shortlist manager 665–668, chart 669–692, columns modal 693–781.
    /// The diff matches frames by these numbers, so a new frame needs a number no other frame in
    /// this tree uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hosts Radzen's service-driven popups for this page. It sits outside the fm-page wrapper
        // and takes no parameters.
        builder.OpenComponent<RadzenComponents>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, " ");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fm-page");
        RenderHead(builder);
        builder.AddMarkupContent(25, " ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "fm-app");
        RenderFilterPanel(builder);
        builder.AddMarkupContent(155, " ");
        RenderGrid(builder);
        builder.AddMarkupContent(314, " ");
        RenderStatusBar(builder);
        builder.CloseElement();

        // The seasons, filters, chart and columns modals exist in the tree only while their flag
        // is set. Closing one drops its component state, and reopening builds it again from the
        // view model's current values.
        if (_showSeasons)
        {
            RenderSeasonsModal(builder);
        }

        if (_showFilters)
        {
            RenderFiltersModal(builder);
        }

        // Always rendered and shown through Visible, unlike the other modals. OnChanged re-reads
        // the current shortlist so the grid's + buttons follow edits made inside the manager.
        builder.OpenComponent<ShortlistManager>(665);
        builder.AddComponentParameter(666, "Visible", _showShortlists);
        builder.AddComponentParameter(667, "OnClose", EventCallback.Factory.Create(this, CloseShortlists));
        builder.AddComponentParameter(668, "OnChanged", EventCallback.Factory.Create(this, ReloadShortlistedAsync));
        builder.CloseComponent();

        if (_showChart)
        {
            RenderChartModal(builder);
        }

        if (_showColumns)
        {
            RenderColumnsModal(builder);
        }

        builder.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fm-head");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-head-row");
        builder.AddMarkupContent(8, "<h1>Stats</h1> ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fm-head-chrome");
        builder.OpenComponent<PendingChangesPill>(11);
        builder.CloseComponent();

        // An empty SaveName leaves the save pill out entirely; clicking the pill opens the save
        // info dialog.
        if (Vm.SaveName.Length > 0)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "fm-save-pill");
            builder.AddAttribute(15, "title", "About this save");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveInfo.ShowAsync()));
            builder.AddMarkupContent(17, "<span class=\"fm-save-dot\"></span>");
            builder.AddContent(18, Vm.SaveName);
            builder.CloseElement();
        }

        // Opens the plugin setup dialog. The button's only content is one icon-font glyph, so its
        // title is its only readable label.
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "fm-gear");
        builder.AddAttribute(22, "title", "Football Manager and in-game faces");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PluginSetup.ShowAsync()));
        builder.AddContent(24, "\uEB40");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilterPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "fm-filter-panel");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fm-apply-row");

        // Each toolbar button here only sets a flag or calls one handler. The seasons and chart
        // buttons are disabled while the view model has no season options.
        builder.OpenComponent<RadzenButton>(32);
        builder.AddComponentParameter(33, "Text", SeasonButtonText);
        builder.AddComponentParameter(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSeasons = true; }));
        builder.AddComponentParameter(35, "Disabled", Vm.SeasonOptions.Count == 0);
        builder.AddComponentParameter(36, "title", "Which seasons make up a line, and which positions are shown.");
        // Secondary style marks a narrowed position set. It is used whenever the number of chosen
        // positions differs from PositionChoices.Count, and Light when they are equal.
        builder.AddComponentParameter(37, "ButtonStyle", Vm.Positions.Count != DetailedStatsViewModel.PositionChoices.Count ? ButtonStyle.Secondary : ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(38, " ");

        builder.OpenComponent<RadzenButton>(39);
        builder.AddComponentParameter(40, "Text", FilterButtonText);
        builder.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showFilters = true; }));
        // Highlights the filters button the same way once ActiveFilterCount is above zero;
        // FilterButtonText also shows that count.
        builder.AddComponentParameter(42, "ButtonStyle", Vm.ActiveFilterCount > 0 ? ButtonStyle.Secondary : ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(43, " ");

        builder.OpenComponent<RadzenButton>(44);
        builder.AddComponentParameter(45, "Text", "Show / hide stats");
        // Both column buttons open the same modal. The flag passed to OpenColumns decides whether
        // it lists ordinary stat groups or role-profile groups.
        builder.AddComponentParameter(46, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenColumns(false)));
        builder.AddComponentParameter(47, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(48, " ");

        builder.OpenComponent<RadzenButton>(49);
        builder.AddComponentParameter(50, "Text", "Show / hide profiles");
        builder.AddComponentParameter(51, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenColumns(true)));
        builder.AddComponentParameter(52, "title", "The role profiles: how much a season looks like a role, from its percentiles.");
        builder.AddComponentParameter(53, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(54, " ");

        builder.OpenComponent<RadzenButton>(55);
        builder.AddComponentParameter(56, "Text", "Chart");
        builder.AddComponentParameter(57, "Icon", "bubble_chart");
        builder.AddComponentParameter(58, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showChart = true; }));
        builder.AddComponentParameter(59, "Disabled", Vm.SeasonOptions.Count == 0);
        builder.AddComponentParameter(60, "title", "Plot the lines the grid lists: two statistics against each other, and optionally a third as each bubble's size.");
        builder.AddComponentParameter(61, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();

        // Shown only while the view model holds a chart selection. The × clears it and runs a
        // search straight away, without waiting for Apply.
        if (Vm.ChartSelection is { } selection)
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "fm-chip on");
            builder.AddAttribute(64, "title", "The grid shows only the players a box on the chart took in.");
            builder.AddMarkupContent(65, " Chart selection: ");
            builder.AddContent(66, selection.Count.ToString("N0"));
            builder.AddContent(67, " player");
            // A count of 1 gives "1 player"; any other count, zero included, adds the s, as in "3
            // players".
            builder.AddContent(68, selection.Count == 1 ? "" : "s");
            builder.AddMarkupContent(69, " ");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "fm-chip-clear");
            builder.AddAttribute(73, "aria-label", "Clear the chart selection");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearChartSelectionAsync));
            builder.AddContent(75, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<RadzenButton>(76);
        builder.AddComponentParameter(77, "Text", "Manage shortlists");
        builder.AddComponentParameter(78, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showShortlists = true; }));
        builder.AddComponentParameter(79, "title", "The shortlists inside the loaded save and in FM's own folder. Current: " + Shortlist.CurrentLabel + " - the list the grid's + buttons add to.");
        builder.AddComponentParameter(80, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(81, " ");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "fm-seg");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        // The segmented switches mark the mode in force with the "on" class. Clicking that same
        // mode returns early in OnModeChanged and costs no query; clicking the other one sets
        // PerNinety and searches straight away.
        builder.AddAttribute(86, "class", Vm.PerNinety ? "" : "on");
        builder.AddAttribute(87, "title", "Season totals, as the save stores them.");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeChanged(false)));
        builder.AddContent(89, "Totals");
        builder.CloseElement();
        builder.AddMarkupContent(90, " ");
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", Vm.PerNinety ? "on" : "");
        builder.AddAttribute(94, "title", "Rates per 90 minutes, for the stats a rate suits. A rate over a handful of minutes ranks a cameo above a season, so add a Minutes filter - the first stat filter you add is already one.");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModeChanged(true)));
        builder.AddContent(96, "Per 90");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, " <div class=\"fm-row-break\"></div> ");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "fm-seg");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        // Three peer modes, one of which is always marked on by Vm.PercentilePeers. OnPeersChanged
        // searches only when the choice actually changes.
        builder.AddAttribute(102, "class", Vm.PercentilePeers == SeasonPercentilePeers.League ? "on" : "");
        builder.AddAttribute(103, "title", "Percentiles against players of the same position family in the same league that season. Blank for seasons whose league the database never recorded - seasons captured before 2026-10-23 - and for leagues with too few players at that position.");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPeersChanged(SeasonPercentilePeers.League)));
        builder.AddContent(105, "Vs league");
        builder.CloseElement();
        builder.AddMarkupContent(106, " ");
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "type", "button");
        builder.AddAttribute(109, "class", Vm.PercentilePeers == SeasonPercentilePeers.AllLeagues ? "on" : "");
        builder.AddAttribute(110, "title", "Percentiles against players of the same position family that season in every league in the database, unweighted: a League Two season ranks against Premier League ones. Narrow it to the leagues you want to compare with the other filters.");
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPeersChanged(SeasonPercentilePeers.AllLeagues)));
        builder.AddContent(112, "Vs all leagues");
        builder.CloseElement();
        builder.AddMarkupContent(113, " ");
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "type", "button");
        builder.AddAttribute(116, "class", Vm.PercentilePeers == SeasonPercentilePeers.Weighted ? "on" : "");
        builder.AddAttribute(117, "title", "Percentiles across every league, weighted by league strength: each season's standing within its league is shifted by how strong the league is (FM's own league reputation), then ranked against every league. A fixed weighting, the same for every statistic. Blank where the league, or its reputation, is not recorded.");
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPeersChanged(SeasonPercentilePeers.Weighted)));
        builder.AddContent(119, "Weighted");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, " ");

        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "fm-seg");
        builder.OpenElement(123, "button");
        builder.AddAttribute(124, "type", "button");
        // Tier switch driven by Vm.SeniorOnly. Like the other switches, it searches at once when
        // changed and does nothing when the choice is already in force.
        builder.AddAttribute(125, "class", Vm.SeniorOnly ? "" : "on");
        builder.AddAttribute(126, "title", "Every season the database holds, whatever football it was.");
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTierChanged(false)));
        builder.AddContent(128, "All football");
        builder.CloseElement();
        builder.AddMarkupContent(129, " ");
        builder.OpenElement(130, "button");
        builder.AddAttribute(131, "type", "button");
        builder.AddAttribute(132, "class", Vm.SeniorOnly ? "on" : "");
        builder.AddAttribute(133, "title", "First-team football only: seasons whose recent matches were mostly in a competition this database's first teams play in. Drops under-19, under-21 and reserve seasons - which are filed under the same club as the first team - and seasons the save gave no recent matches for. Blank on a database built before 2026-09-09 unless its rings were backfilled.");
        builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTierChanged(true)));
        builder.AddContent(135, "First team");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(136, " ");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "fm-apply-actions");
        // The spinner and the disabled state of Reset and Apply both follow Vm.IsBusy, so these
        // two buttons cannot start a second query while one is running.
        if (Vm.IsBusy)
        {
            builder.OpenComponent<RadzenProgressBarCircular>(139);
            builder.AddComponentParameter(140, "ShowValue", false);
            builder.AddComponentParameter(141, "Mode", ProgressBarMode.Indeterminate);
            builder.AddComponentParameter(142, "Size", ProgressBarCircularSize.ExtraSmall);
            builder.CloseComponent();
        }
        builder.AddMarkupContent(143, "<span class=\"fm-filter-note\">Popup choices take effect on Apply; the per-90 switch at once.</span> ");
        builder.OpenComponent<RadzenButton>(144);
        builder.AddComponentParameter(145, "Text", "Reset");
        builder.AddComponentParameter(146, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(147, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(148, "ButtonStyle", ButtonStyle.Light);
        builder.CloseComponent();
        builder.AddMarkupContent(149, " ");
        builder.OpenComponent<RadzenButton>(150);
        builder.AddComponentParameter(151, "Text", "Apply filters");
        builder.AddComponentParameter(152, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAsync));
        builder.AddComponentParameter(153, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(154, "ButtonStyle", ButtonStyle.Primary);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The grid never orders or filters rows itself. Sorting is off on the grid and on every
    /// column, and the custom headers from SortHeader send clicks to OnSortAsync instead. With
    /// virtualization on, the grid asks OnLoadDataAsync for windows of up to PageSize rows and
    /// sizes its scroll area from Count.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "fm-grid");
        builder.OpenComponent<RadzenDataGrid<SeasonStatRow>>(158);
        builder.AddComponentParameter(159, "Data", _rows);
        builder.AddComponentParameter(160, "Count", _count);
        builder.AddComponentParameter(161, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, OnLoadDataAsync));
        builder.AddComponentParameter(162, "PageSize", 100);
        builder.AddComponentParameter(163, "Density", Density.Compact);
        builder.AddComponentParameter(164, "AllowVirtualization", true);
        builder.AddComponentParameter(165, "AllowSorting", false);
        builder.AddComponentParameter(166, "AllowFiltering", false);
        builder.AddComponentParameter(167, "AllowColumnResize", true);
        builder.AddComponentParameter(168, "SelectionMode", DataGridSelectionMode.Single);
        // Selecting a row opens that player. The buttons in the name cell stop click propagation
        // so pressing them does not also select the row.
        builder.AddComponentParameter(169, "RowSelect", EventCallback.Factory.Create<SeasonStatRow>(this, OnRowSelect));
        builder.AddComponentParameter(170, "GridLines", DataGridGridLines.Both);
        builder.AddComponentParameter(171, "Style", "height: 100%");
        builder.AddComponentParameter(172, "Columns", (RenderFragment)RenderColumns);
        // Keeps the grid instance for ReloadGridAsync, which calls its Reload. The sequence number
        // 313 is the last one in the grid's range.
        builder.AddComponentReferenceCapture(313, grid => _grid = (RadzenDataGrid<SeasonStatRow>)grid);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Eight fixed columns come first, then one column per field in Vm.VisibleColumns, in that
    /// order. Each header goes through SortHeader with the view model's column name, so a label and
    /// its sort key can differ: the Wage header sorts by WageGbpPerWeek.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder columns)
    {
        AddColumn(columns, "Player", "210px", SortHeader("Player", "Name", true), row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "fm-name-cell");
            cell.OpenElement(2, "span");
            cell.AddAttribute(3, "class", "fm-name-text");
            cell.AddContent(4, row.Name);
            cell.CloseElement();
            cell.AddMarkupContent(5, " ");

            // The tick and "Copied" title appear only on the row CopyNameAsync last copied; every
            // other row keeps the copy icon.
            bool copied = _copiedRow == row;
            cell.OpenElement(6, "button");
            cell.AddAttribute(7, "type", "button");
            cell.AddAttribute(8, "class", copied ? "fm-copy fm-copy-done" : "fm-copy");
            cell.AddAttribute(9, "title", copied ? "Copied" : "Copy \"" + row.Name + "\"");
            cell.AddAttribute(10, "aria-label", "Copy " + row.Name);
            cell.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyNameAsync(row)));
            // Stopping propagation keeps this click from reaching the grid row, which would
            // otherwise open the player as well.
            cell.AddEventStopPropagationAttribute(12, "onclick", true);
            cell.AddContent(13, (MarkupString)(copied ? TickIcon : CopyIcon));
            cell.CloseElement();
            cell.AddMarkupContent(14, " ");

            cell.OpenElement(15, "button");
            cell.AddAttribute(16, "type", "button");
            cell.AddAttribute(17, "class", "fm-copy");
            cell.AddAttribute(18, "title", row.Name + "'s attributes in " + SeasonLabel(row));
            cell.AddAttribute(19, "aria-label", "Show " + row.Name + "'s attributes for " + SeasonLabel(row));
            cell.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAttributesAsync(row)));
            cell.AddEventStopPropagationAttribute(21, "onclick", true);
            cell.AddContent(22, (MarkupString)AttributesIcon);
            cell.CloseElement();
            cell.AddMarkupContent(23, " ");

            cell.OpenElement(24, "button");
            cell.AddAttribute(25, "type", "button");
            cell.AddAttribute(26, "class", ShortlistCss(row));
            cell.AddAttribute(27, "title", ShortlistTitle(row));
            cell.AddAttribute(28, "aria-label", ShortlistAction(row));
            cell.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleShortlistAsync(row)));
            cell.AddEventStopPropagationAttribute(30, "onclick", true);
            // A tick shows only for a listed player whose last change did not fail. After a
            // failure the plus comes back, and ShortlistCss and ShortlistTitle mark the button and
            // carry the error.
            cell.AddContent(31, (MarkupString)(_shortlisted.Contains(row.UniqueId) && _shortlistFailedId != row.UniqueId ? TickIcon : PlusIcon));
            cell.CloseElement();
            cell.CloseElement();
        }, frozen: true);

        AddColumn(columns, "Club", "130px", SortHeader("Club", "Club", true), row => cell =>
        {
            cell.OpenElement(0, "span");
            // A null Club shows a dimmed em dash. ClubName goes in the tooltip either way.
            cell.AddAttribute(1, "class", row.Club == null ? "fm-score-none" : "");
            cell.AddAttribute(2, "title", row.ClubName);
            cell.AddContent(3, row.Club ?? "—");
            cell.CloseElement();
        });

        AddColumn(columns, "Pos", "150px", SortHeader("Pos", "PositionSummary", true), row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "title", row.PositionSummary);
            cell.AddContent(2, row.PositionSummary);
            cell.CloseElement();
        });

        // An age of zero or below shows as a dash instead of a number.
        AddColumn(columns, "Age", "60px", SortHeader("Age", "Age", false, "Age in the save, not age in this season"),
            row => cell => cell.AddContent(0, row.Age > 0 ? row.Age.ToString() : "—"), TextAlign.Right);

        // N0 gives the current culture's group separators and no decimals, so 12500 becomes
        // "12,500" under an English culture.
        AddColumn(columns, "Wage", "90px", SortHeader("Wage", "WageGbpPerWeek", false, "Wage per week. The database has no transfer value - FM computes valuations live."),
            row => cell => cell.AddContent(0, row.WageGbpPerWeek.ToString("N0")), TextAlign.Right);

        AddColumn(columns, "Nat", "60px", SortHeader("Nat", "NationCode", true), row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "fm-mono");
            cell.AddContent(2, row.NationCode);
            cell.CloseElement();
        });

        AddColumn(columns, "Season", "100px", SortHeader("Season", "Season", true), row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "fm-mono");
            cell.AddContent(2, SeasonLabel(row));
            cell.CloseElement();
        });

        // When DetailBadge returns a badge, it follows the scope key inside the same span and
        // carries its own hover text. edgeClass adds fm-edge to both the cell and the header.
        AddColumn(columns, "Scope", "150px", SortHeader("Scope", "ScopeKey", true, "The stored row: overall is the season total, group1..N and other1..N are the rows it is made of. They are not competitions - the ordinals are positional."), row => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "fm-scope");
            cell.AddContent(2, row.ScopeKey);
            if (DetailBadge(row) is { } badge)
            {
                cell.OpenElement(3, "span");
                cell.AddAttribute(4, "class", "fm-nodetail");
                cell.AddAttribute(5, "title", badge.Hover);
                cell.AddContent(6, badge.Text);
                cell.CloseElement();
            }
            cell.CloseElement();
        }, edgeClass: "fm-edge");

        // Stat columns are keyed by field name, so showing or hiding one column leaves the other
        // columns' components matched to their own fields instead of shifting along.
        foreach (SeasonStatField field in Vm.VisibleColumns)
        {
            AddColumn(columns, field.Label, "72px", SortHeader(field.Label, field.Name, false, Tooltip(field)),
                row => StatCell(field, row), TextAlign.Right, key: field.Name);
        }
    }

    /// <summary>
    /// Optional parameters are added only when they differ from the defaults (left alignment, not
    /// frozen, no CSS class, no key), so otherwise the column keeps its own defaults. Sortable and
    /// Filterable are always false, matching the grid-level switches, because ordering and
    /// filtering come from the view model's query.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder columns, string title, string width, RenderFragment header,
        RenderFragment<SeasonStatRow> template, TextAlign align = TextAlign.Left, bool frozen = false,
        string edgeClass = null, object key = null)
    {
        columns.OpenComponent<RadzenDataGridColumn<SeasonStatRow>>(0);
        columns.AddComponentParameter(1, "Title", title);
        columns.AddComponentParameter(2, "Width", width);
        if (frozen)
        {
            columns.AddComponentParameter(3, "Frozen", true);
        }
        if (align != TextAlign.Left)
        {
            columns.AddComponentParameter(4, "TextAlign", align);
        }
        if (edgeClass != null)
        {
            columns.AddComponentParameter(5, "CssClass", edgeClass);
            columns.AddComponentParameter(6, "HeaderCssClass", edgeClass);
        }
        columns.AddComponentParameter(7, "Sortable", false);
        columns.AddComponentParameter(8, "Filterable", false);
        columns.AddComponentParameter(9, "HeaderTemplate", header);
        columns.AddComponentParameter(10, "Template", template);
        if (key != null)
        {
            columns.SetKey(key);
        }
        columns.CloseComponent();
    }

    /// <summary>
    /// The left text is ResultSummary once the database is available and StatusLine before that,
    /// with ResultDetail as its tooltip. The right span shows the stored row count, shows
    /// StatusLine when that count is zero, and stays empty while no database is available.
    /// </summary>
    private void RenderStatusBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "fm-statusbar");
        builder.OpenElement(317, "span");
        builder.AddAttribute(318, "title", Vm.ResultDetail);
        builder.AddContent(319, Vm.IsDatabaseAvailable ? Vm.ResultSummary : Vm.StatusLine);
        builder.CloseElement();
        builder.AddMarkupContent(320, " ");
        builder.OpenElement(321, "span");
        builder.AddAttribute(322, "class", "fm-right");
        builder.AddAttribute(323, "title", "Stored season rows in this database, across every season, stint and scope, before any filter.");
        if (Vm.IsDatabaseAvailable)
        {
            builder.AddContent(324, Vm.StoredRowCount > 0 ? $"{Vm.StoredRowCount:N0} rows" : Vm.StatusLine);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Clicking the backdrop closes the modal, and the inner panel stops propagation so clicks
    /// inside it never reach the backdrop. Every control writes straight into the view model, but
    /// only Apply (through ApplySeasonsAsync) and Reset run a query. Close, the × and the backdrop
    /// just hide the modal.
    /// </summary>
    private void RenderSeasonsModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "fm-modal-backdrop");
        builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSeasons));
        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "fm-modal fm-modal-filters");
        builder.AddEventStopPropagationAttribute(330, "onclick", true);

        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "fm-modal-head");
        builder.OpenElement(333, "div");
        builder.AddMarkupContent(334, "<h2 class=\"fm-modal-title\">Season &amp; position</h2> ");
        builder.OpenElement(335, "span");
        builder.AddAttribute(336, "class", "fm-filter-note");
        builder.AddContent(337, SeasonCountLine);
        builder.AddContent(338, " Nothing takes effect until Apply.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(339, " ");
        builder.OpenElement(340, "div");
        builder.AddAttribute(341, "class", "fm-modal-head-actions");
        builder.OpenComponent<RadzenButton>(342);
        builder.AddComponentParameter(343, "Text", "Reset");
        builder.AddComponentParameter(344, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(345, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(346, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(347, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(348, " ");
        builder.OpenElement(349, "button");
        builder.AddAttribute(350, "type", "button");
        builder.AddAttribute(351, "class", "fm-modal-close");
        builder.AddAttribute(352, "aria-label", "Close");
        builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSeasons));
        builder.AddContent(354, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(355, " ");

        builder.OpenElement(356, "div");
        builder.AddAttribute(357, "class", "fm-modal-body");
        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "fm-columns-group-header");
        builder.AddAttribute(360, "style", "margin-top:12px");
        builder.AddMarkupContent(361, "<span class=\"fm-section-title\">Season</span> ");
        // Calls SelectEverySeason. Like the chips, it only stages the choice.
        builder.OpenElement(362, "a");
        builder.AddAttribute(363, "href", "javascript:void(0)");
        builder.AddAttribute(364, "title", "Every captured season, one line per player per season");
        builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEverySeason));
        builder.AddContent(366, "all");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(367, " ");

        builder.OpenElement(368, "div");
        builder.AddAttribute(369, "class", "fm-filter-row");
        builder.AddAttribute(370, "style", "align-items:center; margin-top:8px");
        // One chip per season option, keyed by the season text, so each checkbox stays with its
        // own season if the option list changes between renders.
        foreach (string season in Vm.SeasonOptions)
        {
            builder.OpenElement(371, "label");
            builder.AddAttribute(372, "class", "fm-chip " + (Vm.SelectedSeasons.Contains(season) ? "on" : ""));
            builder.AddAttribute(373, "title", SeasonTooltip(season));
            builder.SetKey(season);
            builder.OpenElement(374, "input");
            builder.AddAttribute(375, "type", "checkbox");
            builder.AddAttribute(376, "checked", Vm.SelectedSeasons.Contains(season));
            // The checkbox's change value is cast to bool?; a null value counts as unticked.
            builder.AddAttribute(377, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnSeasonToggled(season, (bool?)e.Value ?? false)));
            builder.CloseElement();
            builder.AddMarkupContent(378, " ");
            builder.OpenElement(379, "span");
            builder.AddContent(380, season);
            builder.CloseElement();
            builder.CloseElement();

            // The minimum-seasons box appears only beside the all-seasons chip and only while
            // Vm.AverageSeasons is true. It runs from 1 to Vm.MinSeasonsCeiling, and changes go
            // through SetMinSeasons.
            if (season == AllSeasonsName && Vm.AverageSeasons)
            {
                builder.OpenElement(381, "span");
                builder.AddAttribute(382, "class", "fm-min-seasons");
                builder.AddAttribute(383, "title", "Only players with at least this many fully measured seasons behind their average - seasons FM gathered the detailed layer for, so a line marked detail 2/5 counts as two. 1 keeps everyone.");
                builder.AddMarkupContent(384, "<span class=\"fm-flabel\" style=\"margin:0\">min seasons</span> ");
                builder.OpenComponent<RadzenNumeric<int>>(385);
                builder.AddComponentParameter(386, "Value", Vm.MinSeasons);
                builder.AddComponentParameter(387, "Min", (decimal?)1);
                builder.AddComponentParameter(388, "Max", (decimal?)Vm.MinSeasonsCeiling);
                builder.AddComponentParameter(389, "ValueChanged", EventCallback.Factory.Create<int>(this, OnMinSeasonsChanged));
                builder.AddComponentParameter(390, "Style", "width: 58px");
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(391, " ");

        builder.OpenElement(392, "div");
        builder.AddAttribute(393, "class", "fm-filter-section");
        builder.AddMarkupContent(394, "<span class=\"fm-section-title\">Combining</span> ");
        builder.AddMarkupContent(395, "<span class=\"fm-flabel\">Aggregator</span> ");
        // A plain string from AggregatorOptions, written straight into Vm.SeasonAggregator. The
        // columns modal can set a different aggregator per column.
        builder.OpenComponent<RadzenDropDown<string>>(396);
        builder.AddComponentParameter(397, "Value", Vm.SeasonAggregator);
        builder.AddComponentParameter(398, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { Vm.SeasonAggregator = v; }));
        builder.AddComponentParameter(399, "Data", DetailedStatsViewModel.AggregatorOptions);
        builder.AddComponentParameter(400, "Style", "width: 160px");
        builder.AddComponentParameter(401, "title", "How a player's seasons combine into one line. Sum falls back to Average on ratios and percentiles, where a total is not a number anyone means. Min and Max favour players with more seasons - the season count stays on the line for exactly that reason. Weighted average counts recent, high-minute seasons more (half-life 1.75 seasons): the best measured predictor of the player's next season.");
        builder.CloseComponent();
        // Shown only when RealSelectedSeasonCount is above one. The label repeats that count, for
        // example "Combine the 3 ticked seasons".
        if (Vm.RealSelectedSeasonCount > 1)
        {
            builder.OpenElement(402, "label");
            builder.AddAttribute(403, "class", "fm-chip " + (Vm.CombineSelectedSeasons ? "on" : ""));
            builder.AddAttribute(404, "title", "One line per player, the ticked seasons combined by the aggregator - instead of one line per ticked season.");
            builder.OpenElement(405, "input");
            builder.AddAttribute(406, "type", "checkbox");
            builder.AddAttribute(407, "checked", Vm.CombineSelectedSeasons);
            builder.AddAttribute(408, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.CombineSelectedSeasons = (bool?)e.Value ?? false; }));
            builder.CloseElement();
            builder.AddMarkupContent(409, " ");
            builder.OpenElement(410, "span");
            builder.AddContent(411, "Combine the ");
            builder.AddContent(412, Vm.RealSelectedSeasonCount);
            builder.AddContent(413, " ticked seasons");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(414, "<span class=\"fm-filter-note\">\n                            Applies when seasons are combined — the all-seasons chip, or the box here.\n                            Per-column exceptions live in Show / hide stats.\n                        </span>");
        builder.CloseElement();
        builder.AddMarkupContent(415, " ");

        builder.OpenElement(416, "div");
        builder.AddAttribute(417, "class", "fm-filter-section");
        builder.AddMarkupContent(418, "<span class=\"fm-section-title\">Position</span>");
        // Each chip toggles its header in Vm.Positions and is keyed by that header. When every
        // chip is on, SeasonButtonText adds no position suffix.
        foreach (PlayerColumn choice in DetailedStatsViewModel.PositionChoices)
        {
            builder.OpenElement(419, "button");
            builder.AddAttribute(420, "type", "button");
            builder.AddAttribute(421, "class", "fm-chip " + (Vm.Positions.Contains(choice.Header) ? "on" : ""));
            builder.AddAttribute(422, "title", choice.Name);
            builder.AddAttribute(423, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPositionToggled(choice.Header)));
            builder.SetKey(choice.Header);
            builder.AddContent(424, choice.Header);
            builder.CloseElement();
        }
        builder.AddMarkupContent(425, "<span class=\"fm-filter-note\">Every chip on is no filter; a player listed at two ticked positions is in once.</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(426, " ");

        builder.OpenElement(427, "div");
        builder.AddAttribute(428, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(429);
        builder.AddComponentParameter(430, "Text", "Close");
        builder.AddComponentParameter(431, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSeasons));
        builder.AddComponentParameter(432, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(433, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(434, " ");
        // Apply hides the modal first and then runs SearchAsync. It is disabled while the view
        // model is busy.
        builder.OpenComponent<RadzenButton>(435);
        builder.AddComponentParameter(436, "Text", "Apply");
        builder.AddComponentParameter(437, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplySeasonsAsync));
        builder.AddComponentParameter(438, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(439, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(440, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses the same backdrop and propagation pattern as the seasons modal. Text, dropdown, numeric
    /// and checkbox inputs bind two-way to view-model properties through Value, ValueChanged and
    /// ValueExpression. A query runs only from Apply filters, Enter in a search box, or Reset.
    /// </summary>
    private void RenderFiltersModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(441, "div");
        builder.AddAttribute(442, "class", "fm-modal-backdrop");
        builder.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFilters));
        builder.OpenElement(444, "div");
        builder.AddAttribute(445, "class", "fm-modal fm-modal-filters");
        builder.AddEventStopPropagationAttribute(446, "onclick", true);

        builder.OpenElement(447, "div");
        builder.AddAttribute(448, "class", "fm-modal-head");
        builder.OpenElement(449, "div");
        builder.AddMarkupContent(450, "<h2 class=\"fm-modal-title\">Statistics filters</h2> ");
        builder.OpenElement(451, "span");
        builder.AddAttribute(452, "class", "fm-filter-note");
        builder.AddContent(453, FilterCountLine);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(454, " ");
        builder.OpenElement(455, "div");
        builder.AddAttribute(456, "class", "fm-modal-head-actions");
        builder.OpenComponent<RadzenButton>(457);
        builder.AddComponentParameter(458, "Text", "Reset");
        builder.AddComponentParameter(459, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddComponentParameter(460, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(461, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(462, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(463, " ");
        builder.OpenElement(464, "button");
        builder.AddAttribute(465, "type", "button");
        builder.AddAttribute(466, "class", "fm-modal-close");
        builder.AddAttribute(467, "aria-label", "Close");
        builder.AddAttribute(468, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFilters));
        builder.AddContent(469, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(470, " ");

        builder.OpenElement(471, "div");
        builder.AddAttribute(472, "class", "fm-modal-body");
        builder.OpenElement(473, "div");
        builder.AddAttribute(474, "class", "fm-filter-row");
        builder.AddAttribute(475, "style", "margin-top:12px");

        builder.OpenElement(476, "div");
        builder.AddAttribute(477, "class", "fm-field");
        builder.AddMarkupContent(478, "<span class=\"fm-flabel\">Name</span> ");
        builder.OpenComponent<RadzenTextBox>(479);
        builder.AddComponentParameter(480, "Placeholder", "Search name...");
        builder.AddComponentParameter(481, "Style", "width: 190px");
        builder.AddComponentParameter(482, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        // Numbered 798, outside the modal's range, so it cannot clash with other frames. oninput
        // copies each keystroke into Vm.Search, so Enter, handled by OnSearchKeyDown, searches
        // with the text as typed and not just the value committed by ValueChanged on change.
        builder.AddComponentParameter(798, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.Search = e.Value?.ToString(); }));
        builder.AddComponentParameter(483, "Value", Vm.Search);
        builder.AddComponentParameter(484, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Vm.Search = value; }));
        builder.AddComponentParameter(485, "ValueExpression", (Expression<Func<string>>)(() => Vm.Search));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(486, " ");

        builder.OpenElement(487, "div");
        builder.AddAttribute(488, "class", "fm-field");
        builder.AddMarkupContent(489, "<span class=\"fm-flabel\">Club</span> ");
        builder.OpenComponent<RadzenTextBox>(490);
        builder.AddComponentParameter(491, "Placeholder", "Search club...");
        builder.AddComponentParameter(492, "Style", "width: 170px");
        builder.AddComponentParameter(493, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        // Same keystroke binding for the club box, numbered 799, so Enter there also searches with
        // the typed club text.
        builder.AddComponentParameter(799, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.ClubSearch = e.Value?.ToString(); }));
        builder.AddComponentParameter(494, "Value", Vm.ClubSearch);
        builder.AddComponentParameter(495, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Vm.ClubSearch = value; }));
        builder.AddComponentParameter(496, "ValueExpression", (Expression<Func<string>>)(() => Vm.ClubSearch));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(497, " ");

        builder.OpenElement(498, "div");
        builder.AddAttribute(499, "class", "fm-field");
        builder.AddMarkupContent(500, "<span class=\"fm-flabel\">Nation</span> ");
        builder.OpenComponent<RadzenDropDown<string>>(501);
        builder.AddComponentParameter(502, "Data", Vm.NationOptions);
        builder.AddComponentParameter(503, "AllowFiltering", true);
        builder.AddComponentParameter(504, "Style", "width: 160px");
        builder.AddComponentParameter(505, "Value", Vm.NationFilter);
        builder.AddComponentParameter(506, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Vm.NationFilter = value; }));
        builder.AddComponentParameter(507, "ValueExpression", (Expression<Func<string>>)(() => Vm.NationFilter));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(508, " ");

        builder.OpenElement(509, "div");
        builder.AddAttribute(510, "class", "fm-field");
        builder.AddMarkupContent(511, "<span class=\"fm-flabel\" title=\"Only seasons played in these leagues - the division the season's club was in. Seasons captured before 2026-10-23 have no league recorded and drop out when any league is chosen.\">League</span> ");
        // A multi-select over LeagueOptions that shows each option's Text and stores its Id, so
        // SelectedLeagueIds holds league ids. With no options it is disabled and its placeholder
        // says so; past three choices the chips collapse into a summary.
        builder.OpenComponent<RadzenDropDown<IEnumerable<int>>>(512);
        builder.AddComponentParameter(513, "Data", Vm.LeagueOptions);
        builder.AddComponentParameter(514, "TextProperty", "Text");
        builder.AddComponentParameter(515, "ValueProperty", "Id");
        builder.AddComponentParameter(516, "Multiple", true);
        builder.AddComponentParameter(517, "Chips", true);
        builder.AddComponentParameter(518, "AllowFiltering", true);
        builder.AddComponentParameter(519, "AllowClear", true);
        builder.AddComponentParameter(520, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(521, "Disabled", Vm.LeagueOptions.Count == 0);
        builder.AddComponentParameter(522, "Placeholder", Vm.LeagueOptions.Count == 0 ? "No leagues recorded yet" : "Every league");
        builder.AddComponentParameter(523, "MaxSelectedLabels", 3);
        builder.AddComponentParameter(524, "Style", "width: 260px");
        builder.AddComponentParameter(525, "Value", Vm.SelectedLeagueIds);
        builder.AddComponentParameter(526, "ValueChanged", EventCallback.Factory.Create<IEnumerable<int>>(this, (IEnumerable<int> value) => { Vm.SelectedLeagueIds = value; }));
        builder.AddComponentParameter(527, "ValueExpression", (Expression<Func<IEnumerable<int>>>)(() => Vm.SelectedLeagueIds));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(528, " ");

        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "fm-field");
        builder.AddMarkupContent(531, "<span class=\"fm-flabel\" title=\"Newgens are the players the game created during the career, youth intakes included. The rest are the shipped database's real players.\">Newgen</span> ");
        builder.OpenComponent<RadzenDropDown<string>>(532);
        builder.AddComponentParameter(533, "Data", Vm.NewgenOptions);
        builder.AddComponentParameter(534, "Style", "width: 150px");
        builder.AddComponentParameter(535, "Value", Vm.NewgenFilter);
        builder.AddComponentParameter(536, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Vm.NewgenFilter = value; }));
        builder.AddComponentParameter(537, "ValueExpression", (Expression<Func<string>>)(() => Vm.NewgenFilter));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(538, " ");

        builder.OpenElement(539, "div");
        builder.AddAttribute(540, "class", "fm-field");
        builder.OpenElement(541, "span");
        builder.AddAttribute(542, "class", "fm-flabel");
        builder.AddAttribute(543, "title", "Age in the save, not age in the season. Leave the upper bound at " + Vm.AgeCeiling + " for no maximum.");
        builder.AddContent(544, "Age");
        builder.CloseElement();
        builder.AddMarkupContent(545, " ");
        builder.OpenElement(546, "div");
        builder.AddAttribute(547, "class", "fm-fbox");
        // Both age bounds are limited to 0 through Vm.AgeCeiling. The label's title says that
        // leaving the upper box at the ceiling means no maximum.
        builder.OpenComponent<RadzenNumeric<int>>(548);
        builder.AddComponentParameter(549, "Min", (decimal?)0m);
        builder.AddComponentParameter(550, "Max", (decimal?)Vm.AgeCeiling);
        builder.AddComponentParameter(551, "Style", "width: 46px");
        builder.AddComponentParameter(552, "Value", Vm.MinAge);
        builder.AddComponentParameter(553, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { Vm.MinAge = value; }));
        builder.AddComponentParameter(554, "ValueExpression", (Expression<Func<int>>)(() => Vm.MinAge));
        builder.CloseComponent();
        builder.AddMarkupContent(555, " &ndash; ");
        builder.OpenComponent<RadzenNumeric<int>>(556);
        builder.AddComponentParameter(557, "Min", (decimal?)0m);
        builder.AddComponentParameter(558, "Max", (decimal?)Vm.AgeCeiling);
        builder.AddComponentParameter(559, "Style", "width: 46px");
        builder.AddComponentParameter(560, "Value", Vm.MaxAge);
        builder.AddComponentParameter(561, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { Vm.MaxAge = value; }));
        builder.AddComponentParameter(562, "ValueExpression", (Expression<Func<int>>)(() => Vm.MaxAge));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(563, " ");

        builder.OpenElement(564, "div");
        builder.AddAttribute(565, "class", "fm-field");
        builder.AddMarkupContent(566, "<span class=\"fm-flabel\" title=\"Wage per week. The design's Value filter has no column: FM computes valuations live, so none is stored.\">Wage &pound;/wk</span> ");
        builder.OpenElement(567, "div");
        builder.AddAttribute(568, "class", "fm-fbox");
        // Wage bounds have a floor of 0 and no upper limit on the input itself.
        builder.OpenComponent<RadzenNumeric<int>>(569);
        builder.AddComponentParameter(570, "Min", (decimal?)0m);
        builder.AddComponentParameter(571, "Style", "width: 66px");
        builder.AddComponentParameter(572, "Value", Vm.MinWageGbpPerWeek);
        builder.AddComponentParameter(573, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { Vm.MinWageGbpPerWeek = value; }));
        builder.AddComponentParameter(574, "ValueExpression", (Expression<Func<int>>)(() => Vm.MinWageGbpPerWeek));
        builder.CloseComponent();
        builder.AddMarkupContent(575, " &ndash; ");
        builder.OpenComponent<RadzenNumeric<int>>(576);
        builder.AddComponentParameter(577, "Min", (decimal?)0m);
        builder.AddComponentParameter(578, "Style", "width: 66px");
        builder.AddComponentParameter(579, "Value", Vm.MaxWageGbpPerWeek);
        builder.AddComponentParameter(580, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { Vm.MaxWageGbpPerWeek = value; }));
        builder.AddComponentParameter(581, "ValueExpression", (Expression<Func<int>>)(() => Vm.MaxWageGbpPerWeek));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(582, " ");

        builder.OpenElement(583, "div");
        builder.AddAttribute(584, "class", "fm-field");
        builder.AddMarkupContent(585, "<span class=\"fm-flabel\" title=\"The season total, or every stored row including the competition groups it is made of.\">Rows</span> ");
        builder.OpenComponent<RadzenDropDown<string>>(586);
        builder.AddComponentParameter(587, "Data", Vm.ScopeOptions);
        builder.AddComponentParameter(588, "Style", "width: 175px");
        builder.AddComponentParameter(589, "Value", Vm.ScopeFilter);
        builder.AddComponentParameter(590, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Vm.ScopeFilter = value; }));
        builder.AddComponentParameter(591, "ValueExpression", (Expression<Func<string>>)(() => Vm.ScopeFilter));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(592, " ");

        builder.OpenElement(593, "div");
        builder.AddAttribute(594, "class", "fm-field");
        builder.AddMarkupContent(595, "<span class=\"fm-flabel\">Only</span> ");
        builder.OpenElement(596, "label");
        builder.AddAttribute(597, "class", "fm-check");
        builder.AddAttribute(598, "style", "padding-top:4px");
        // The title names Shortlist.CurrentName as it is at render time, so switching the current
        // list in the manager changes the text on the next render.
        builder.AddAttribute(599, "title", "Only players on the current shortlist (" + Shortlist.CurrentName + ") - the list the grids' + buttons add to, chosen in Manage shortlists. Read when the query runs, so players added inside FM count too.");
        builder.OpenComponent<RadzenCheckBox<bool>>(600);
        builder.AddComponentParameter(601, "Name", "inShortlist");
        builder.AddComponentParameter(602, "Value", Vm.InShortlistOnly);
        builder.AddComponentParameter(603, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { Vm.InShortlistOnly = value; }));
        builder.AddComponentParameter(604, "ValueExpression", (Expression<Func<bool>>)(() => Vm.InShortlistOnly));
        builder.CloseComponent();
        builder.AddMarkupContent(605, " ");
        builder.AddMarkupContent(606, "<span>In current shortlist</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(607, " ");

        builder.OpenElement(608, "div");
        builder.AddAttribute(609, "class", "fm-filter-section");
        builder.AddMarkupContent(610, "<span class=\"fm-section-title\">Stat filters</span> ");
        // Adding a filter only appends to Vm.StatFilters. The new row appears on the next render
        // and has no effect until Apply.
        builder.OpenComponent<RadzenButton>(611);
        builder.AddComponentParameter(612, "Text", "+ Add stat filter");
        builder.AddComponentParameter(613, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.AddStatFilter()));
        builder.AddComponentParameter(614, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(615, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        if (Vm.StatFilters.Count == 0)
        {
            builder.AddMarkupContent(616, "<div class=\"fm-filter-note\" style=\"margin-top:8px\">No stat filters added.</div>");
        }

        // The loop walks a copy of StatFilters, and each row element is keyed by its filter
        // object, so removing one filter leaves the other rows' inputs attached to their own
        // filters.
        foreach (SeasonStatFilterRow row in Vm.StatFilters.ToList())
        {
            builder.OpenElement(617, "div");
            builder.AddAttribute(618, "class", "fm-filter-row");
            builder.AddAttribute(619, "style", "margin-top:8px; align-items:center");
            builder.SetKey(row);
            // Writes the chosen SeasonStatField straight onto the filter row. The options come
            // from Vm.StatFilterOptions and are shown by Title.
            builder.OpenComponent<RadzenDropDown<SeasonStatField>>(620);
            builder.AddComponentParameter(621, "Value", row.Field);
            builder.AddComponentParameter(622, "ValueChanged", EventCallback.Factory.Create<SeasonStatField>(this, (SeasonStatField f) => { row.Field = f; }));
            builder.AddComponentParameter(623, "Data", Vm.StatFilterOptions);
            builder.AddComponentParameter(624, "TextProperty", "Title");
            builder.AddComponentParameter(625, "AllowFiltering", true);
            builder.AddComponentParameter(626, "Style", "width: 240px");
            builder.CloseComponent();
            builder.AddMarkupContent(627, " ");
            builder.OpenElement(628, "div");
            builder.AddAttribute(629, "class", "fm-fbox");
            builder.AddMarkupContent(630, "<span class=\"fm-flabel\">min</span> ");
            // The min and max bounds are nullable doubles that step by 0.1, written straight onto
            // the filter row as they change.
            builder.OpenComponent<RadzenNumeric<double?>>(631);
            builder.AddComponentParameter(632, "Value", row.Min);
            builder.AddComponentParameter(633, "ValueChanged", EventCallback.Factory.Create<double?>(this, (double? v) => { row.Min = v; }));
            builder.AddComponentParameter(634, "Step", "0.1");
            builder.AddComponentParameter(635, "Style", "width: 66px");
            builder.CloseComponent();
            builder.AddMarkupContent(636, " ");
            builder.AddMarkupContent(637, "<span class=\"fm-flabel\">max</span> ");
            builder.OpenComponent<RadzenNumeric<double?>>(638);
            builder.AddComponentParameter(639, "Value", row.Max);
            builder.AddComponentParameter(640, "ValueChanged", EventCallback.Factory.Create<double?>(this, (double? v) => { row.Max = v; }));
            builder.AddComponentParameter(641, "Step", "0.1");
            builder.AddComponentParameter(642, "Style", "width: 66px");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(643, " ");
            builder.OpenComponent<RadzenButton>(644);
            builder.AddComponentParameter(645, "Text", "Remove");
            builder.AddComponentParameter(646, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.RemoveStatFilter(row)));
            builder.AddComponentParameter(647, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(648, "Size", ButtonSize.Small);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.AddMarkupContent(649, "<div class=\"fm-filter-note\" style=\"margin-top:10px\">\n                        A bound is read against the figure the grid shows, and a blank never satisfies\n                        one: a season FM did not measure cannot answer a question about what was\n                        measured, and treating the blank as a zero would answer it wrongly.\n                    </div>");
        builder.CloseElement();
        builder.AddMarkupContent(650, " ");

        builder.OpenElement(651, "div");
        builder.AddAttribute(652, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(653);
        builder.AddComponentParameter(654, "Text", "Close");
        builder.AddComponentParameter(655, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFilters));
        builder.AddComponentParameter(656, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(657, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(658, " ");
        builder.OpenComponent<RadzenButton>(659);
        builder.AddComponentParameter(660, "Text", "Apply filters");
        // Hides the modal, then searches, through ApplyFiltersAsync, the same path Enter in a
        // search box takes.
        builder.AddComponentParameter(661, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFiltersAsync));
        builder.AddComponentParameter(662, "Disabled", Vm.IsBusy);
        builder.AddComponentParameter(663, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(664, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The bubble chart reads the view model directly as its source. Opening a player from it
    /// closes the modal before navigating. A box selection closes it, hands the ids to
    /// SelectFromChart and searches, which is what makes the chart-selection chip appear in the
    /// filter panel.
    /// </summary>
    private void RenderChartModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(669, "div");
        builder.AddAttribute(670, "class", "fm-modal-backdrop");
        builder.AddAttribute(671, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseChart));
        builder.OpenElement(672, "div");
        builder.AddAttribute(673, "class", "fm-modal fm-modal-chart");
        builder.AddEventStopPropagationAttribute(674, "onclick", true);

        builder.OpenElement(675, "div");
        builder.AddAttribute(676, "class", "fm-modal-head");
        builder.AddMarkupContent(677, "<div><h2 class=\"fm-modal-title\">Chart</h2>\n                        <span class=\"fm-filter-note\">The lines the grid lists, two statistics against each other. Change the filters on the page to change which lines.</span></div> ");
        builder.OpenElement(678, "div");
        builder.AddAttribute(679, "class", "fm-modal-head-actions");
        builder.OpenElement(680, "button");
        builder.AddAttribute(681, "type", "button");
        builder.AddAttribute(682, "class", "fm-modal-close");
        builder.AddAttribute(683, "aria-label", "Close");
        builder.AddAttribute(684, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseChart));
        builder.AddContent(685, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(686, " ");

        builder.OpenElement(687, "div");
        builder.AddAttribute(688, "class", "fm-modal-body");
        builder.OpenComponent<BubbleChart>(689);
        builder.AddComponentParameter(690, "Source", Vm);
        builder.AddComponentParameter(691, "OnOpenPlayer", EventCallback.Factory.Create<long>(this, OpenPlayerFromChart));
        builder.AddComponentParameter(692, "OnSelect", EventCallback.Factory.Create<IReadOnlyList<long>>(this, FilterToChartSelectionAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Serves both pickers; _columnsAreProfiles decides which groups and fields are listed.
    /// Visibility and per-column aggregator choices go straight to the view model and show in the
    /// grid on the next render. CloseColumns, which the backdrop, the × and Done all call, hides
    /// the modal and awaits SaveColumnsAsync.
    /// </summary>
    private void RenderColumnsModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(693, "div");
        builder.AddAttribute(694, "class", "fm-modal-backdrop");
        builder.AddAttribute(695, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
        builder.OpenElement(696, "div");
        builder.AddAttribute(697, "class", "fm-modal");
        builder.AddEventStopPropagationAttribute(698, "onclick", true);

        builder.OpenElement(699, "div");
        builder.AddAttribute(700, "class", "fm-modal-head");
        builder.OpenElement(701, "div");
        builder.OpenElement(702, "h2");
        builder.AddAttribute(703, "class", "fm-modal-title");
        builder.AddContent(704, _columnsAreProfiles ? "Show / hide profiles" : "Show / hide stats");
        builder.CloseElement();
        builder.AddMarkupContent(705, " ");
        List<SeasonStatField> pickerFields = PickerFields;
        builder.OpenElement(706, "span");
        builder.AddAttribute(707, "class", "fm-filter-note");
        // Counts how many of this picker's fields are visible against the picker's total, for
        // example "12 of 40 shown".
        builder.AddContent(708, pickerFields.Count(f => Vm.IsColumnVisible(f.Name)));
        builder.AddContent(709, " of ");
        builder.AddContent(710, pickerFields.Count);
        builder.AddMarkupContent(711, " shown ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(712, " ");
        builder.OpenElement(713, "div");
        builder.AddAttribute(714, "class", "fm-modal-head-actions");
        builder.OpenComponent<RadzenButton>(715);
        builder.AddComponentParameter(716, "Text", "Reset to defaults");
        // Calls ResetColumns on the view model and leaves the modal open.
        builder.AddComponentParameter(717, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.ResetColumns()));
        builder.AddComponentParameter(718, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(719, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(720, " ");
        builder.OpenElement(721, "button");
        builder.AddAttribute(722, "type", "button");
        builder.AddAttribute(723, "class", "fm-modal-close");
        builder.AddAttribute(724, "aria-label", "Close");
        builder.AddAttribute(725, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
        builder.AddContent(726, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(727, " ");

        builder.OpenElement(728, "div");
        builder.AddAttribute(729, "class", "fm-modal-body");
        builder.OpenElement(730, "div");
        builder.AddAttribute(731, "class", "fm-columns-groups");
        foreach (string group in PickerGroups)
        {
            // The group's fields are listed once, so the all and none links and the checkbox loop
            // below all work on the same list.
            List<SeasonStatField> fields = SeasonStatFields.InGroup(group).ToList();
            builder.OpenElement(732, "div");
            builder.AddAttribute(733, "class", "fm-columns-group");
            builder.SetKey(group);
            builder.OpenElement(734, "div");
            builder.AddAttribute(735, "class", "fm-columns-group-header");
            builder.OpenElement(736, "span");
            builder.AddAttribute(737, "class", "fm-section-title");
            builder.AddContent(738, group);
            builder.CloseElement();
            builder.AddMarkupContent(739, " ");
            builder.OpenElement(740, "a");
            builder.AddAttribute(741, "href", "javascript:void(0)");
            builder.AddAttribute(742, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumns(fields, true)));
            builder.AddContent(743, "all");
            builder.CloseElement();
            builder.AddMarkupContent(744, " ");
            builder.OpenElement(745, "a");
            builder.AddAttribute(746, "href", "javascript:void(0)");
            builder.AddAttribute(747, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumns(fields, false)));
            builder.AddContent(748, "none");
            builder.CloseElement();
            builder.CloseElement();

            foreach (SeasonStatField field in fields)
            {
                builder.OpenElement(749, "div");
                builder.AddAttribute(750, "style", "display:flex; align-items:center; gap:6px");
                builder.SetKey(field.Name);
                builder.OpenElement(751, "label");
                builder.AddAttribute(752, "class", "fm-columns-option");
                builder.AddAttribute(753, "title", Tooltip(field));
                builder.AddAttribute(754, "style", "flex:1; min-width:0");
                builder.OpenElement(755, "input");
                builder.AddAttribute(756, "type", "checkbox");
                builder.AddAttribute(757, "checked", Vm.IsColumnVisible(field.Name));
                // Each checkbox reads IsColumnVisible and writes through SetColumnVisible by field
                // name; a null change value counts as unticked.
                builder.AddAttribute(758, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Vm.SetColumnVisible(field.Name, (bool?)e.Value ?? false)));
                builder.CloseElement();
                builder.AddMarkupContent(759, " ");
                builder.OpenElement(760, "span");
                builder.AddContent(761, PickerTitle(field));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(762, " ");

                // The select's value is the field's current override name. The first option has an
                // empty value, so choosing it sends an empty string to SetAggregatorOverride; the
                // tooltip describes a blank as following the page-wide aggregator.
                builder.OpenElement(763, "select");
                builder.AddAttribute(764, "style", "font-size:11px; max-width:74px");
                builder.AddAttribute(765, "title", "How this column combines seasons, when they are combined. Blank follows the aggregator in Season & position (" + Vm.SeasonAggregator + ").");
                builder.AddAttribute(766, "value", Vm.AggregatorOverrideName(field.Name));
                builder.AddAttribute(767, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Vm.SetAggregatorOverride(field.Name, e.Value?.ToString())));
                builder.OpenElement(768, "option");
                // AddAttribute with a name and no value adds a boolean attribute set to true,
                // which renders as a bare value attribute, so the option's value is empty.
                builder.AddAttribute(769, "value");
                builder.AddMarkupContent(770, "—");
                builder.CloseElement();
                foreach (string choice in DetailedStatsViewModel.AggregatorOptions)
                {
                    builder.OpenElement(771, "option");
                    builder.AddAttribute(772, "value", choice);
                    builder.AddContent(773, choice);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(774, " ");

        builder.OpenElement(775, "div");
        builder.AddAttribute(776, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(777);
        builder.AddComponentParameter(778, "Text", "Done");
        builder.AddComponentParameter(779, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
        builder.AddComponentParameter(780, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(781, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sets the mode before raising the flag, so the modal's first render already lists the right
    /// groups.
    /// </summary>
    private void OpenColumns(bool profiles)
    {
        _columnsAreProfiles = profiles;
        _showColumns = true;
    }

    /// <summary>
    /// A group counts as a profile group when its name starts, by ordinal comparison, with the
    /// string SeasonStatFields.RoleProfiles returns for an empty argument.
    /// </summary>
    private static bool IsProfileGroup(string group) =>
        group.StartsWith(SeasonStatFields.RoleProfiles(""), StringComparison.Ordinal);

    /// <summary>
    /// The groups and fields lists use the same test as IsProfileGroup, so every group and every
    /// field appears in exactly one of the two pickers.
    /// </summary>
    private IEnumerable<string> PickerGroups =>
        SeasonStatFields.Groups.Where(g => IsProfileGroup(g) == _columnsAreProfiles);

    private List<SeasonStatField> PickerFields =>
        SeasonStatFields.All.Where(f => IsProfileGroup(f.Group) == _columnsAreProfiles).ToList();

    /// <summary>
    /// Stored fields show their full Title. A scored field shows the part of its Title before " —
    /// ", so "A — B" becomes "A"; a dash found at index 0 does not count. Anything else shows its
    /// Label with every trailing ᵖ trimmed.
    /// </summary>
    private static string PickerTitle(SeasonStatField field)
    {
        if (field.IsStored)
        {
            return field.Title;
        }
        if (field.Score != null)
        {
            int dash = field.Title.IndexOf(" — ", StringComparison.Ordinal);
            if (dash > 0)
            {
                return field.Title.Substring(0, dash);
            }
        }
        return field.Label.TrimEnd('ᵖ');
    }

    private void CloseShortlists() => _showShortlists = false;

    /// <summary>
    /// Appends the active filter count, for example "Statistics filters (3)", and shows the bare
    /// label when it is zero.
    /// </summary>
    private string FilterButtonText =>
        Vm.ActiveFilterCount > 0 ? $"Statistics filters ({Vm.ActiveFilterCount})" : "Statistics filters";

    /// <summary>
    /// Builds the seasons-button text from the staged view-model state. The seasons part comes
    /// first and a position suffix is added only when the position set is narrowed, joined with " ·
    /// ".
    /// </summary>
    private string SeasonButtonText
    {
        get
        {
            string seasons;
            // In all-seasons mode the aggregator's short label is lower-cased and the minimum is
            // shown only above 1. If the short label were "Avg" and MinSeasons 3, the text would
            // be "All seasons (avg, 3+)".
            if (Vm.AverageSeasons)
            {
                string aggregator = Vm.AggregatorShortLabel.ToLowerInvariant();
                seasons = Vm.MinSeasons > 1 ? $"All seasons ({aggregator}, {Vm.MinSeasons}+)" : $"All seasons ({aggregator})";
            }
            else
            {
                int selected = Vm.SelectedSeasons.Count;
                if (selected == 0)
                {
                    seasons = "No season";
                }
                else if (selected == 1)
                {
                    seasons = "Season " + Vm.SelectedSeasons.First();
                }
                else if (selected == Vm.SeasonOptions.Count - 1 && !Vm.CombiningSeasons)
                {
                    seasons = "Every season";
                }
                else
                {
                    seasons = Vm.CombiningSeasons
                        ? $"{selected} seasons ({Vm.AggregatorShortLabel.ToLowerInvariant()})"
                        : $"{selected} seasons";
                }
            }

            if (Vm.Positions.Count == DetailedStatsViewModel.PositionChoices.Count)
            {
                return seasons;
            }

            // Positions are listed in PositionChoices order, not the order they were ticked. Six
            // or more become a count such as "· 6 positions", none gives "· no positions", and one
            // to five are joined with commas.
            List<string> positions = DetailedStatsViewModel.PositionChoices
                .Where(c => Vm.Positions.Contains(c.Header))
                .Select(c => c.Header)
                .ToList();
            if (positions.Count > 5)
            {
                return $"{seasons} · {positions.Count} positions";
            }
            return positions.Count == 0 ? seasons + " · no positions" : seasons + " · " + string.Join(", ", positions);
        }
    }

    /// <summary>
    /// The modal's subtitle: one combined line per player when combining, otherwise one line per
    /// season, with the count of ticked seasons.
    /// </summary>
    private string SeasonCountLine => Vm.CombiningSeasons
        ? "One line per player, his seasons combined (" + Vm.SeasonAggregator.ToLowerInvariant() + ")."
        : $"One line per player per season, {Vm.SelectedSeasons.Count} selected.";

    /// <summary>
    /// Zero filters reads as the defaults, with no reminder about Apply; any other count adds that
    /// reminder, and only 1 uses the singular.
    /// </summary>
    private string FilterCountLine
    {
        get
        {
            int count = Vm.ActiveFilterCount;
            return count switch
            {
                0 => "Nothing set beyond the defaults.",
                1 => "1 filter set. Nothing takes effect until Apply.",
                _ => $"{count} filters set. Nothing takes effect until Apply.",
            };
        }
    }

    /// <summary>
    /// Subscribes to the view model first, so property changes raised during the load below already
    /// trigger renders. The shortlist is read on the thread pool before the load; if it fails, the
    /// set is left as it was.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Vm.PropertyChanged += OnViewModelChanged;
        try
        {
            // The shortlist yields uint ids, which widen to long so they can be compared with row
            // UniqueId values.
            foreach (uint id in await Task.Run(() => Shortlist.CurrentPlayerIds()))
            {
                _shortlisted.Add(id);
            }
        }
        catch
        {
            // An unreadable shortlist only leaves the + buttons unticked.
        }

        // Page, database and pending-edit events are subscribed here and removed in Dispose; their
        // handlers ignore calls until _loaded is set.
        Ready.Appearing += OnPageAppearing;
        SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
        Pending.Discarded += OnPendingDiscarded;
        // NotifyLoading pairs with NotifyReady in OnAfterRenderAsync and NotifyGone in Dispose.
        Ready.NotifyLoading();
        try
        {
            await Vm.EnsureLoadedAsync();
            // Recorded only if the load succeeded. If EnsureLoadedAsync throws, _generationShown
            // keeps its old value, and the exception still leaves the method after the finally
            // block runs.
            _generationShown = Database.Generation;
        }
        finally
        {
            _loaded = true;
        }
    }

    /// <summary>
    /// Blazor renders once while OnInitializedAsync is still waiting, so the first after-render
    /// call can see _loaded false and return. The first call that sees it true loads the grid once,
    /// and the ready notice is sent in finally even if that load throws.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_loaded || _announcedReady)
        {
            return;
        }
        _announcedReady = true;
        try
        {
            await ReloadGridAsync();
        }
        finally
        {
            Ready.NotifyReady();
        }
    }

    /// <summary>
    /// Enter in the name or club box runs the same path as the Apply filters button.
    /// </summary>
    private async Task OnSearchKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            await ApplyFiltersAsync();
        }
    }

    /// <summary>
    /// Hides the filters modal before the search so the user sees the grid refresh behind it.
    /// </summary>
    private async Task ApplyFiltersAsync()
    {
        _showFilters = false;
        await SearchAsync();
    }

    private void CloseFilters() => _showFilters = false;

    /// <summary>
    /// Every path that runs a query ends here: the view model answers the query first, then the
    /// grid reloads from that answer.
    /// </summary>
    private async Task SearchAsync()
    {
        await Vm.SearchAsync();
        await ReloadGridAsync();
    }

    /// <summary>
    /// These seasons-modal handlers only stage changes in the view model; none of them searches.
    /// </summary>
    private void OnSeasonToggled(string season, bool on) => Vm.ToggleSeason(season, on);

    private void OnEverySeason() => Vm.SelectEverySeason();

    private void OnPositionToggled(string header) => Vm.TogglePosition(header);

    private void OnMinSeasonsChanged(int value) => Vm.SetMinSeasons(value);

    /// <summary>
    /// Hides the seasons modal, then runs the staged query.
    /// </summary>
    private async Task ApplySeasonsAsync()
    {
        _showSeasons = false;
        await SearchAsync();
    }

    private void CloseSeasons() => _showSeasons = false;

    /// <summary>
    /// Returns early when the mode is already in force, so clicking the active segment costs no
    /// query; otherwise it searches at once.
    /// </summary>
    private async Task OnModeChanged(bool perNinety)
    {
        if (Vm.PerNinety == perNinety)
        {
            return;
        }
        Vm.PerNinety = perNinety;
        await SearchAsync();
    }

    private async Task OnPeersChanged(SeasonPercentilePeers peers)
    {
        if (Vm.PercentilePeers == peers)
        {
            return;
        }
        Vm.PercentilePeers = peers;
        await SearchAsync();
    }

    private async Task OnTierChanged(bool seniorOnly)
    {
        if (Vm.SeniorOnly == seniorOnly)
        {
            return;
        }
        Vm.SeniorOnly = seniorOnly;
        await SearchAsync();
    }

    /// <summary>
    /// The view model works out the new sort column and direction; the grid then reloads from the
    /// re-sorted answer.
    /// </summary>
    private async Task OnSortAsync(string column)
    {
        await Vm.ToggleSortAsync(column);
        await ReloadGridAsync();
    }

    /// <summary>
    /// Resets the view model's query state and reloads the grid. Reset in the filter panel and in
    /// both filter modals all land here.
    /// </summary>
    private async Task ResetAsync()
    {
        await Vm.ResetAsync();
        await ReloadGridAsync();
    }

    /// <summary>
    /// Navigates by the row's UniqueId, the same id the shortlist buttons use.
    /// </summary>
    private Task OnRowSelect(SeasonStatRow row) => Navigation.ShowPlayerAsync(row.UniqueId);

    private void CloseChart() => _showChart = false;

    /// <summary>
    /// Closes the chart before navigating, so the modal is not left open behind the player view.
    /// </summary>
    private Task OpenPlayerFromChart(long uniqueId)
    {
        _showChart = false;
        return Navigation.ShowPlayerAsync(uniqueId);
    }

    /// <summary>
    /// Closes the chart, narrows the view model to the chosen ids and searches at once, without
    /// waiting for Apply.
    /// </summary>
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

    /// <summary>
    /// Passes the row's own Season value with the player id, and the name for the dialog's heading.
    /// </summary>
    private Task ShowAttributesAsync(SeasonStatRow row) =>
        SeasonAttributes.ShowAsync(row.UniqueId, row.Season, row.Name);

    /// <summary>
    /// Forces a render so both the checkboxes and the grid's visible columns pick up the bulk
    /// change for the group.
    /// </summary>
    private void SetColumns(IEnumerable<SeasonStatField> fields, bool visible)
    {
        Vm.SetColumnsVisible(fields, visible);
        StateHasChanged();
    }

    /// <summary>
    /// Clears the flag before awaiting the save, so the modal disappears even while the columns are
    /// being stored.
    /// </summary>
    private async Task CloseColumns()
    {
        _showColumns = false;
        await Vm.SaveColumnsAsync();
    }

    /// <summary>
    /// The grid calls this for each window it needs; a missing Skip counts as 0 and a missing Top
    /// as 100. When _primed is set, the flag is cleared and a request for the first page that fits
    /// in the cached rows is answered from them: with 100 rows cached, Skip 0 and Top 40 keeps the
    /// first 40 and runs no query. Any other request asks the view model for that page and the
    /// total count.
    /// </summary>
    private async Task OnLoadDataAsync(LoadDataArgs args)
    {
        int skip = args.Skip ?? 0;
        int top = args.Top ?? 100;
        if (_primed)
        {
            _primed = false;
            if (skip == 0 && top <= _rows.Count)
            {
                _rows = _rows.Take(top).ToList();
                return;
            }
        }

        (IReadOnlyList<SeasonStatRow> page, int count) = await Vm.LoadPageAsync(skip, top, default);
        _rows = page.ToList();
        _count = count;
        // Yields so the method always finishes asynchronously, after the new rows and count are in
        // place.
        await Task.Yield();
    }

    /// <summary>
    /// Any earlier priming is dropped first. With a count already known the grid reloads itself
    /// through OnLoadDataAsync. With a count of zero the first page of 100 is fetched here, _primed
    /// is set if it returned rows, and a render follows so the grid sees the new Count; its next
    /// first-page request then reuses those rows.
    /// </summary>
    private async Task ReloadGridAsync()
    {
        _primed = false;
        if (_grid == null)
        {
            return;
        }
        if (_count > 0)
        {
            await _grid.Reload();
            return;
        }
        await OnLoadDataAsync(new LoadDataArgs { Skip = 0, Top = 100 });
        _primed = _count > 0;
        StateHasChanged();
    }

    /// <summary>
    /// The view model can raise PropertyChanged off the renderer's thread; InvokeAsync moves the
    /// re-render onto the renderer's dispatcher.
    /// </summary>
    private void OnViewModelChanged(object sender, PropertyChangedEventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The combined chip gets the long explanation; every other chip just names its season.
    /// </summary>
    private string SeasonTooltip(string season) => season == AllSeasonsName
        ? "One line per player, every figure combined across the seasons this database holds for him - how they combine is the aggregator below. Exclusive of the seasons themselves: a combined line beside the seasons it was taken from is two readings of the same numbers in one grid. The box beside it sets how many seasons a line must cover to be shown."
        : "Show the " + season + " season";

    /// <summary>
    /// The header is marked sorted when Vm.SortColumn equals this column by ordinal comparison, and
    /// then shows ▼ for descending or ▲ for ascending. Columns not marked left get the
    /// right-aligned header class. Without a title the tooltip reads "Sort the whole answer by" and
    /// the label.
    /// </summary>
    private RenderFragment SortHeader(string label, string column, bool left = false, string title = null) => builder =>
    {
        bool sorted = string.Equals(Vm.SortColumn, column, StringComparison.Ordinal);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "fm-col-header fm-sortable" + (sorted ? " fm-sorted" : "") + (left ? "" : " fm-right-header"));
        builder.AddAttribute(2, "title", title ?? "Sort the whole answer by " + label);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSortAsync(column)));
        builder.AddContent(4, label);
        if (sorted)
        {
            builder.AddContent(5, Vm.SortDescending ? " ▼" : " ▲");
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Joins one note per property that applies, in a fixed order, after the Title with " — ". A
    /// derived field that is coverage-safe gives two notes separated by "; ". A field with no notes
    /// shows its Title alone.
    /// </summary>
    private static string Tooltip(SeasonStatField field)
    {
        var notes = new List<string>();
        if (field.Derived is { } derived)
        {
            notes.Add("calculated from the stored counts; blank below its own volume floor");
            if (derived.CoverageSafe)
            {
                notes.Add("readable on partial-detail lines - its numerator and denominator deflate together, so the deflation cancels");
            }
        }
        if (field.IsPercentile)
        {
            notes.Add("rank among players of the same position family that season (900+ minutes of first-team football), 0-100, higher always better; blank where there were too few peers or too little football to rank, and on a youth or reserve season, which is neither ranked nor a peer");
        }
        if (field.IsDetailLayer)
        {
            notes.Add("only gathered where FM simulates in detail");
        }
        if (field.CoverageSensitive)
        {
            notes.Add("counted only in the matches FM simulates in full, so deflated on partial-detail lines, which sort after whole ones here");
        }
        // AtMcNotes can add a column-specific note; a null result adds nothing.
        string columnNote = AtMcNotes.ColumnNote(field);
        if (columnNote != null)
        {
            notes.Add(columnNote);
        }
        if (field.IsGoalkeeping)
        {
            notes.Add("goalkeepers only");
        }
        // Only stored fields without per-90 support get the "never shown as a rate" note.
        if (!field.SupportsPer90 && field.IsStored)
        {
            notes.Add("never shown as a rate");
        }
        return notes.Count == 0 ? field.Title : field.Title + " — " + string.Join("; ", notes);
    }

    /// <summary>
    /// A combined line shows the aggregator's short label and the number of seasons behind it, for
    /// example "Avg of 4" if the short label were "Avg"; a single-season line shows its Season
    /// text.
    /// </summary>
    private string SeasonLabel(SeasonStatRow row) =>
        row.IsAveraged ? $"{Vm.AggregatorShortLabel} of {row.SeasonCount}" : row.Season;

    /// <summary>
    /// The checks run in priority order: an AtMcNotes correction, then no detailed data, then
    /// partial detail, then a line whose detailed figures cover fewer seasons than it spans. Only
    /// the first match gives the badge. The partial-seasons sentence is appended to the correction
    /// and partial-detail hovers too; with DetailSeasonCount 2 and SeasonCount 5 and nothing else
    /// to report the badge reads "detail 2/5". A line with none of these gets no badge.
    /// </summary>
    private static (string Text, string Hover)? DetailBadge(SeasonStatRow row)
    {
        string partialSeasons = row.DetailSeasonCount < row.SeasonCount
            ? $" The detailed figures are averaged over {row.DetailSeasonCount} of {row.SeasonCount} seasons; FM did not measure the rest."
            : string.Empty;

        if (AtMcNotes.IsCorrected(row))
        {
            return AtMcNotes.Badge(row, partialSeasons);
        }
        if (!row.HasDetailedData)
        {
            return ("no detail", "FM did not gather the detailed layer for this row, so those columns are blank rather than zero — see HasDetailedData.");
        }
        if (row.IsPartialDetail)
        {
            return ("partial detail",
                $"FM simulated only some of this line's matches in full — {row.DetailKmPerNinety:0.0} km per 90 where a whole season reads 10–11 (keepers 4.5–5.75) — and gathered the detailed layer only for those, while Minutes counts them all. The dimmed figures are deflated by an unknown factor; goals, assists, shots, xG and tackles are complete. Such lines sort after whole ones on the figures this deflates."
                + partialSeasons);
        }
        if (partialSeasons.Length > 0)
        {
            return ($"detail {row.DetailSeasonCount}/{row.SeasonCount}", partialSeasons.Trim());
        }
        return null;
    }

    /// <summary>
    /// A blank value is dimmed with fm-score-none. A value is marked partial only when it is
    /// present, the row has partial detail and the field is coverage-sensitive. The Minutes column
    /// is emphasised. A note from AtMcNotes takes the tooltip before the partial-detail note, and
    /// the per-90 wording is added only when the rate is shown for that field.
    /// </summary>
    private RenderFragment StatCell(SeasonStatField field, SeasonStatRow row) => builder =>
    {
        double? value = Value(field, row);
        bool partial = value.HasValue && row.IsPartialDetail && field.CoverageSensitive;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", !value.HasValue ? "fm-score-none" : partial ? "fm-stat-partial" : field.Name == "Minutes" ? "fm-stat-strong" : "");
        string note = AtMcNotes.CellNote(field, row, value, Vm.PerNinety);
        if (note != null)
        {
            builder.AddAttribute(2, "title", note);
        }
        else if (partial)
        {
            builder.AddAttribute(2, "title", "Partial detail: FM counted this in only some of the line's matches, so it is deflated by an unknown factor"
                + (Vm.PerNinety && field.SupportsPer90 ? " — and divided by minutes from all of them." : "."));
        }
        builder.AddContent(3, Format(field, value, row, Vm.PerNinety));
        builder.CloseElement();
    };

    /// <summary>
    /// Builds one compiled property read per field, keyed by field name with ordinal comparison. It
    /// needs every name in SeasonStatFields.All to be a property on SeasonStatRow of type double?,
    /// and no name may appear twice; otherwise the static initializer throws when the type is first
    /// used.
    /// </summary>
    private static Dictionary<string, Func<SeasonStatRow, double?>> BuildReaders()
    {
        ParameterExpression row = Expression.Parameter(typeof(SeasonStatRow), "row");
        return SeasonStatFields.All.ToDictionary(
            f => f.Name,
            f => Expression.Lambda<Func<SeasonStatRow, double?>>(Expression.Property(row, f.Name), row).Compile(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// A field with no reader, or a null property, gives null, which StatCell draws as a blank.
    /// </summary>
    private static double? Value(SeasonStatField field, SeasonStatRow row) =>
        Readers.TryGetValue(field.Name, out Func<SeasonStatRow, double?> reader) ? reader(row) : null;

    /// <summary>
    /// A null value shows as an em dash. Decimal places come from field.Places when set; otherwise
    /// 2 for a per-90 rate or a field with Scale 100, 1 for Scale 10, and 0 for the rest. A
    /// combined line below 100 in magnitude that would show no decimals gets one, unless the field
    /// is a percentile: an averaged 7.4 shows as "7.4", not "7".
    /// </summary>
    private static string Format(SeasonStatField field, double? value, SeasonStatRow row, bool perNinety)
    {
        if (value is not double number)
        {
            return "—";
        }
        int places = field.Places
            ?? (perNinety && field.SupportsPer90 ? 2 : field.Scale == 100 ? 2 : field.Scale == 10 ? 1 : 0);
        if (row.IsAveraged && places == 0 && Math.Abs(number) < 100d && !field.IsPercentile)
        {
            places = 1;
        }
        return number.ToString("N" + places);
    }

    /// <summary>
    /// Nothing happens for an empty name, and a clipboard failure returns without showing any
    /// feedback.
    /// </summary>
    private async Task CopyNameAsync(SeasonStatRow row)
    {
        if (string.IsNullOrEmpty(row.Name))
        {
            return;
        }
        try
        {
            // The clipboard call is run on the application's main thread through the platform's
            // MainThread helper.
            await MainThread.InvokeOnMainThreadAsync(() => Clipboard.Default.SetTextAsync(row.Name));
        }
        catch
        {
            return;
        }

        _copiedRow = row;
        StateHasChanged();
        // After the delay the tick is cleared only if this row is still the one copied, so copying
        // a second name within the delay keeps that row's tick.
        await Task.Delay(CopiedFeedback);
        if (_copiedRow == row)
        {
            _copiedRow = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A failed change outranks membership, so the failure style shows even on a listed player.
    /// </summary>
    private string ShortlistCss(SeasonStatRow row)
    {
        if (_shortlistFailedId == row.UniqueId)
        {
            return "fm-copy fm-add-failed";
        }
        return _shortlisted.Contains(row.UniqueId) ? "fm-copy fm-on-list" : "fm-copy";
    }

    /// <summary>
    /// Used as the aria-label and as the tooltip for unlisted players, naming the current list so
    /// the user knows where the change goes.
    /// </summary>
    private string ShortlistAction(SeasonStatRow row) => _shortlisted.Contains(row.UniqueId)
        ? $"Remove {row.Name} from the {Shortlist.CurrentName} shortlist"
        : $"Add {row.Name} to the {Shortlist.CurrentName} shortlist";

    /// <summary>
    /// After a failure the tooltip shows the service's error, or a generic message when the error
    /// is null.
    /// </summary>
    private string ShortlistTitle(SeasonStatRow row)
    {
        if (_shortlistFailedId == row.UniqueId)
        {
            return _shortlistError ?? "Could not change the shortlist";
        }
        return _shortlisted.Contains(row.UniqueId)
            ? row.Name + " is on the " + Shortlist.CurrentName + " shortlist - click to remove"
            : ShortlistAction(row);
    }

    /// <summary>
    /// Chooses add or remove from the local set and runs the change on the thread pool.
    /// AlreadyPresent and NotPresent count as success and just bring the local set in line with the
    /// list. Any other outcome records the row and its error and leaves the set as it was, so the
    /// button keeps its old membership plus the failure marking.
    /// </summary>
    private async Task ToggleShortlistAsync(SeasonStatRow row)
    {
        long id = row.UniqueId;
        bool removing = _shortlisted.Contains(id);
        ShortlistResult result = await Task.Run(() => removing ? Shortlist.Remove(id) : Shortlist.Add(id));
        switch (result.Outcome)
        {
            case ShortlistChange.Added:
            case ShortlistChange.AlreadyPresent:
                _shortlisted.Add(id);
                _shortlistFailedId = null;
                _shortlistError = null;
                break;
            case ShortlistChange.Removed:
            case ShortlistChange.NotPresent:
                _shortlisted.Remove(id);
                _shortlistFailedId = null;
                _shortlistError = null;
                break;
            default:
                _shortlistFailedId = id;
                _shortlistError = result.Error;
                break;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Only a discard of pending shortlist changes matters here; the re-read runs through
    /// InvokeAsync so it executes on the renderer's dispatcher.
    /// </summary>
    private void OnPendingDiscarded(PendingSavePart part)
    {
        if (part == PendingSavePart.PlayerShortlists)
        {
            InvokeAsync(ReloadShortlistedAsync);
        }
    }

    /// <summary>
    /// Reads the current shortlist into a fresh set on the thread pool, then copies it into the
    /// existing set in place. When the new set equals the old one, no render is requested.
    /// </summary>
    private async Task ReloadShortlistedAsync()
    {
        var fresh = new HashSet<long>();
        try
        {
            foreach (uint id in await Task.Run(() => Shortlist.CurrentPlayerIds()))
            {
                fresh.Add(id);
            }
        }
        catch
        {
            // Whatever was read before the failure stands.
        }

        if (fresh.SetEquals(_shortlisted))
        {
            return;
        }
        _shortlisted.Clear();
        _shortlisted.UnionWith(fresh);
        StateHasChanged();
    }

    /// <summary>
    /// Both events can arrive off the renderer's thread, so the refresh is run through InvokeAsync.
    /// </summary>
    private void OnPageAppearing(object sender, EventArgs e) => InvokeAsync(RefreshForDatabaseAsync);

    private void OnDatabaseUpdated(BuildOutcome outcome) => InvokeAsync(RefreshForDatabaseAsync);

    /// <summary>
    /// Ignored until the first load has finished. A changed database generation reloads the view
    /// model and the grid, and the new generation is recorded before the reload. The shortlist
    /// ticks are re-read on every call, whether or not the database changed.
    /// </summary>
    private async Task RefreshForDatabaseAsync()
    {
        if (!_loaded)
        {
            return;
        }
        if (Database.Generation != _generationShown)
        {
            _generationShown = Database.Generation;
            await Vm.EnsureLoadedAsync();
            await ReloadGridAsync();
        }
        await ReloadShortlistedAsync();
    }

    /// <summary>
    /// Removes each of the four handlers added in OnInitializedAsync and tells the ready service
    /// the page has gone.
    /// </summary>
    public void Dispose()
    {
        Vm.PropertyChanged -= OnViewModelChanged;
        Ready.Appearing -= OnPageAppearing;
        SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
        Pending.Discarded -= OnPendingDiscarded;
        Ready.NotifyGone();
    }
}
