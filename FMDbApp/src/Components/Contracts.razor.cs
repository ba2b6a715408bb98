/*
 * Draws a hand-built Blazor page that shows each person's remaining contract as a bar on a
 * July-to-July time lane, for either the Squad Planner's players or the club's staff.
 * OnInitializedAsync picks the mode from the shared page state, subscribes to database updates and
 * calls LoadAsync. LoadAsync fetches the career, planner slots, staff and kept list, fixes today's
 * date, then calls Rebuild for the groups and counts and Scale for the axis, in that order.
 * BuildRenderTree reads these fields on every render, reorders them through Sorted, and places
 * every bar, tick and window with Pct. Keep toggles go through SetKeptAsync, and Dispose drops the
 * update subscription.
 */
using System.Globalization;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Contracts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Squad;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StaffPlanStore = IxreVia.ViewModels.Staff.StaffPlanStore;
using FMDbApp.Services;
using StaffRow = IxreVia.Contracts.Staff.StaffRow;

namespace FMDbApp.Components;

/// <summary>
/// Contract lengths, for the whole squad or the staff.
/// </summary>
public class Contracts : ComponentBase, IDisposable
{
    /// <summary>
    /// The injected services are filled in by the framework before OnInitializedAsync runs, so
    /// `default!` only silences the nullable warning.
    /// </summary>
    [Inject] private SaveWatchService SaveWatch { get; set; } = default!;
    [Inject] private ContractsPageState PageState { get; set; } = default!;
    [Inject] private PlayerNavigationService Navigation { get; set; } = default!;
    [Inject] private ICareerContext Careers { get; set; } = default!;
    [Inject] private ICareerGateway Gateway { get; set; } = default!;
    [Inject] private StaffPlanStore StaffPlans { get; set; } = default!;
    [Inject] private SquadPlannerViewModel Planner { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the reading note while LoadAsync is still awaiting.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// When set, this message replaces the chart. Only a successful LoadAsync clears it.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// Read once from the page state. It chooses which groups and counts are shown, the headings
    /// and notes, and what a click on a bar opens.
    /// </summary>
    private bool _staff;
    /// <summary>
    /// Toggled by the two sort buttons. Sorted reads it on every render, so switching order needs
    /// no reload.
    /// </summary>
    private bool _byEnd;
    /// <summary>
    /// Null until a ready career has loaded. SetKeptAsync does nothing while it is null.
    /// </summary>
    private string? _careerKey;
    /// <summary>
    /// The raw game date string from the staff query, passed unchanged to the staff popup.
    /// </summary>
    private string _gameDate = "";

    /// <summary>The save's date, everything is counted from.</summary>
    private DateOnly _today;

    /// <summary>The span drawn: July to July, and always at least four years, so both modes share
    /// a scale; up to six, to hold the longest deal.</summary>
    private DateOnly _start;
    /// <summary>
    /// Set by Scale to _start plus four to six years. Pct maps the range from _start to _end onto 0
    /// to 100.
    /// </summary>
    private DateOnly _end;
    /// <summary>
    /// July 1st of each season in the span. The first one is labelled on the axis but gets no
    /// divider line in the rows.
    /// </summary>
    private List<DateOnly> _seasons = [];
    /// <summary>
    /// Transfer windows as date pairs, already filtered by Scale to those that overlap the span.
    /// </summary>
    private List<(DateOnly From, DateOnly To)> _windows = [];

    /// <summary>
    /// Built once per load from the planner's slots. Rebuild recounts it but does not rebuild it.
    /// </summary>
    private IReadOnlyList<ContractGroup> _squadGroups = [];
    private IReadOnlyList<ContractGroup> _staffGroups = [];
    private ContractCounts _squadCounts = new(0, 0);
    private ContractCounts _staffCounts = new(0, 0);
    /// <summary>
    /// Left empty when the staff query returns no club.
    /// </summary>
    private IReadOnlyList<StaffRow> _staffRows = [];

    /// <summary>The staff member whose contract figures are open.</summary>
    private StaffRow? _info;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants, one per source position, so Blazor's diff can
        // match frames between renders. Inside a loop each iteration reuses the same numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fm-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fm-head-row");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, _staff ? "Staff Contracts" : "Player Contracts");
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.OpenComponent<PendingChangesPill>(9);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "fm-cx");
        // Loading wins over a problem, and a problem wins over the chart.
        if (_loading)
        {
            builder.AddMarkupContent(13, "<div class=\"fm-empty-note\">Reading contracts…</div>");
        }
        else if (_problem is { } problem)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "fm-empty-note");
            builder.AddContent(16, problem);
            builder.CloseElement();
        }
        else
        {
            RenderSummary(builder);
            // Sorted runs on every render, so the same loaded groups serve both sort orders.
            var groups = Sorted(_staff ? _staffGroups : _squadGroups);
            if (groups.Count == 0)
            {
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "fm-empty-note");
                builder.AddContent(65, _staff
                    ? "No staff contracts with a date in this save."
                    : "Nobody in the Squad Planner's Now or Youth rows yet.");
                builder.CloseElement();
            }
            else
            {
                RenderChart(builder, groups);
            }
        }
        builder.CloseElement();

        // The popup sits inside the page but outside the chart box, and is shown only while _info
        // holds a row.
        if (_info is { } info)
        {
            builder.OpenComponent<StaffInfoPopup>(118);
            builder.AddComponentParameter(119, "Row", info);
            builder.AddComponentParameter(120, "GameDate", _gameDate);
            // An EventCallback bound to this component re-renders it after the lambda runs, so
            // clearing _info is enough to close the popup.
            builder.AddComponentParameter(121, "OnClose", EventCallback.Factory.Create(this, () => { _info = null; }));
            builder.AddComponentParameter(122, "AllowProjection", true);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>The counts, the note, the legend and the sort switch above the chart.</summary>
    private void RenderSummary(RenderTreeBuilder builder)
    {
        // The counts follow the current mode. Both sets are computed together in Rebuild.
        var counts = _staff ? _staffCounts : _squadCounts;

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "fm-cx-summary");

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "fm-cx-figure fm-cx-figure--soon");
        builder.AddContent(21, counts.WithinYear);
        builder.CloseElement();
        builder.AddMarkupContent(22, "<span>end within a year</span> ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "fm-cx-figure fm-cx-figure--next");
        builder.AddContent(25, counts.WithinTwoYears);
        builder.CloseElement();
        builder.AddMarkupContent(26, "<span>within two</span> ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "fm-filter-note");
        builder.AddContent(29, _staff
            ? "Only staff marked Keep are counted on the hub; the rest are drawn in grey. Mark Keep here or in the Staff Planner."
            : "Everyone in the Squad Planner's Now and Youth rows. Click a bar to open the player.");
        builder.CloseElement();
        builder.AddMarkupContent(30, " ");

        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "fm-cx-legend-pill");
        builder.AddAttribute(33, "tabindex", "0");
        builder.AddMarkupContent(34, "<span class=\"fm-cx-legend-chip\">ⓘ Legend</span> ");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "fm-cx-legend");
        builder.AddMarkupContent(37, "<span><i class=\"fm-cx-swatch fm-cx-bar--soon\"></i>under a year</span> ");
        builder.AddMarkupContent(38, "<span><i class=\"fm-cx-swatch fm-cx-bar--next\"></i>under two years</span> ");
        builder.AddMarkupContent(39, "<span><i class=\"fm-cx-swatch fm-cx-bar--later\"></i>longer</span>");
        if (_staff)
        {
            builder.AddMarkupContent(40, "<span><i class=\"fm-cx-swatch fm-cx-bar--ignored\"></i>not kept · ignored</span>");
        }
        else
        {
            builder.AddMarkupContent(41, "<span><span class=\"fm-cx-y\">Y</span>youth row</span>");
        }
        builder.AddMarkupContent(42, "<span><i class=\"fm-cx-swatch fm-cx-swatch--window\"></i>transfer window</span> ");
        builder.AddMarkupContent(43, "<span><i class=\"fm-cx-swatch fm-cx-swatch--today\"></i>today</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "fm-cx-sort");
        builder.AddMarkupContent(47, "<span>Sort</span> ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "fm-sp-horizons");

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        // The "on" class marks whichever sort order is active.
        builder.AddAttribute(52, "class", "fm-sp-horizon " + (_byEnd ? "" : "on"));
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _byEnd = false; }));
        builder.AddAttribute(54, "title", "By position (department for staff), then name");
        builder.AddContent(55, "Position");
        builder.CloseElement();
        builder.AddMarkupContent(56, " ");

        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "type", "button");
        builder.AddAttribute(59, "class", "fm-sp-horizon " + (_byEnd ? "on" : ""));
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _byEnd = true; }));
        builder.AddAttribute(61, "title", "Soonest first: red, then amber, then the rest");
        builder.AddContent(62, "Contract end");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The season axis, then each group's heading and its rows.</summary>
    private void RenderChart(RenderTreeBuilder builder, IReadOnlyList<ContractGroup> groups)
    {
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "fm-cx-chart");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "fm-cx-row fm-cx-row--axis");
        // An empty cell fills the name column so the season labels line up with the lanes below.
        builder.AddMarkupContent(70, "<span></span> ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "fm-cx-lane fm-cx-lane--axis");
        foreach (var season in _seasons)
        {
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "fm-cx-season-label");
            // A label's left offset is its season start as a share of the span. With the span from
            // 1 Jul 2025 to 1 Jul 2029 (1461 days), the 2026 tick sits at 365*100/1461, which is
            // 24.983%.
            builder.AddAttribute(75, "style", "left: " + Css(Pct(season)) + "%");
            builder.AddContent(76, SeasonLabel(season));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        foreach (var group in groups)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "fm-cx-group");
            builder.AddContent(79, group.Title);
            builder.CloseElement();
            foreach (var line in group.Lines)
            {
                RenderLine(builder, line);
            }
        }

        builder.CloseElement();
    }

    /// <summary>One person's row: the name on the left, the lane with windows, seasons, today and the bar.</summary>
    private void RenderLine(RenderTreeBuilder builder, ContractLine line)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "fm-cx-row");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "fm-cx-name");
        if (_staff)
        {
            builder.OpenComponent<KeepButton>(84);
            // A toggle on the Keep button goes to SetKeptAsync with this line's Id, which for
            // staff mode is matched against StaffRow.StaffId in Open.
            builder.AddComponentParameter(85, "Kept", line.IsKept);
            builder.AddComponentParameter(86, "Name", line.Name);
            builder.AddComponentParameter(87, "OnToggle", EventCallback.Factory.Create<bool>(this, kept => SetKeptAsync(line.Id, kept)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "fm-cx-pos");
            builder.AddContent(90, line.Label);
            builder.CloseElement();
        }
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "fm-cx-who " + (line.IsKept ? "" : "fm-cx-who--ignored"));
        builder.AddAttribute(94, "title", Tip(line));
        // The name and the bar share the same click handler and the same tooltip.
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(line)));
        builder.AddContent(96, line.Name);
        builder.CloseElement();
        if (line.IsYouth)
        {
            builder.AddMarkupContent(97, "<span class=\"fm-cx-y\" title=\"In a Youth row\">Y</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "fm-cx-lane");
        foreach (var (from, to) in _windows)
        {
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "fm-cx-window");
            builder.AddAttribute(103, "style", "left: " + Css(Pct(from)) + "%; width: " + Css(Pct(to) - Pct(from)) + "%");
            builder.CloseElement();
        }
        // The first season falls on _start at 0%, so Skip(1) avoids drawing a divider on the
        // lane's left edge.
        foreach (var season in _seasons.Skip(1))
        {
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "fm-cx-season");
            builder.AddAttribute(106, "style", "left: " + Css(Pct(season)) + "%");
            builder.CloseElement();
        }
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "fm-cx-today");
        builder.AddAttribute(109, "style", "left: " + Css(Pct(_today)) + "%");
        builder.CloseElement();
        builder.AddMarkupContent(110, " ");

        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "type", "button");
        builder.AddAttribute(113, "class", "fm-cx-bar " + BarClass(line));
        builder.AddAttribute(114, "title", Tip(line));
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(line)));
        // The bar starts at today and runs to the contract end. Its width never drops below 1.2%
        // so a deal ending today, or already past, still shows a clickable bar. An end past _end
        // is clamped to 100 by Pct.
        builder.AddAttribute(116, "style", "left: " + Css(Pct(_today)) + "%; width: " + Css(Math.Max(1.2, Pct(line.Ends) - Pct(_today))) + "%");
        builder.AddContent(117, line.Ends.ToString("MMM yy"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>A number as CSS reads it, with a point whatever the culture.</summary>
    private static string Css(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The subscription is made before the first load, so an update arriving during it triggers a
    /// reload. Dispose removes it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _staff = PageState.ShowStaff;
        SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // A missing or unready career ends the load with a message. The return still passes
            // through finally, so _loading is cleared.
            var career = await Careers.EnsureLoadedAsync();
            if (career is null || !career.IsReady)
            {
                _problem = "Open a save to see its contracts.";
                return;
            }
            _careerKey = career.Key;

            // The planner has to be loaded before its Slots are read for the squad groups below.
            await Planner.EnsureLoadedAsync();

            var staff = await Gateway.StaffPlannerAsync(career.Key);
            var plan = await StaffPlans.LoadAsync(career.Key);
            _gameDate = staff.GameDate;

            // The career's own save date is preferred. Otherwise the staff query's date string is
            // parsed, and if neither yields a date the contracts cannot be placed.
            if ((career.SaveGameDate ?? ContractTimeline.Date(staff.GameDate)) is not { } today)
            {
                _problem = "This save has no game date, so its contracts cannot be placed.";
                return;
            }
            _today = today;
            _staffRows = staff.ClubId is not null ? staff.Staff : [];

            // The squad is the Squad Planner's choice, read from the same place it keeps it.
            _squadGroups = ContractTimeline.Squad(Planner.Slots, today);

            // Rebuild must run before Scale, because Scale looks at both group lists to find the
            // latest contract end.
            Rebuild(plan.Kept);
            Scale();
            // Clears any message left by an earlier failed load.
            _problem = null;
        }
        catch (Exception ex) when (ex is GatewayException or InvalidOperationException)
        {
            // Only gateway and invalid-operation failures become a message. Any other exception
            // escapes the method after finally resets _loading.
            _problem = $"The contracts could not be read: {ex.Message}";
        }
        finally
        {
            // Runs on every exit path, including the early returns above.
            _loading = false;
        }
    }

    /// <summary>The staff split by keep, and the counts for both modes.</summary>
    private void Rebuild(IReadOnlyCollection<long> kept)
    {
        // The staff groups depend on the kept list, so this is rerun after every keep toggle. The
        // squad counts are recomputed too, though the squad groups themselves do not change.
        _staffGroups = ContractTimeline.Staff(_staffRows, kept, _today);
        _squadCounts = ContractTimeline.Count(_squadGroups);
        _staffCounts = ContractTimeline.Count(_staffGroups);
    }

    /// <summary>How the row's span is cut, from July to July. It always runs four seasons, and a fifth
    /// or sixth when a contract actually lasts into one, so long deals are drawn whole rather than cut off.</summary>
    private void Scale()
    {
        // Seasons start on 1 July. For a date from July onwards that is this year's July,
        // otherwise last year's. A date of 15 Mar 2026 gives 1 Jul 2025.
        _start = new DateOnly(_today.Month >= 7 ? _today.Year : _today.Year - 1, 7, 1);
        // DefaultIfEmpty keeps Max from throwing when there are no lines at all. The span then
        // falls back to the four-year minimum.
        var latest = (_squadGroups.Concat(_staffGroups).SelectMany(g => g.Lines).Select(l => l.Ends)).DefaultIfEmpty(_start).Max();
        // A season counts as reached when the latest end falls in July or later of its start year.
        // With a start of 1 Jul 2025, an end of 30 Jun 2030 gives 5 years, an end of 1 Aug 2031
        // gives 7 clamped to 6, and an end in 2026 gives 4.
        var years = Math.Clamp(latest.Year - _start.Year + (latest.Month >= 7 ? 1 : 0), 4, 6);
        _end = _start.AddYears(years);
        // This yields one entry per year of the span. The windows below loop to years inclusive so
        // the January window of the span's last calendar year is kept, while that year's July
        // window starts at _end and is filtered out.
        _seasons = Enumerable.Range(0, years).Select(i => _start.AddYears(i)).ToList();
        // Each transfer window: July-August and January, where it falls inside the span.
        _windows = Enumerable.Range(0, years + 1)
            .SelectMany(i => new[]
            {
                (new DateOnly(_start.Year + i, 7, 1), new DateOnly(_start.Year + i, 9, 1)),
                (new DateOnly(_start.Year + i, 1, 1), new DateOnly(_start.Year + i, 2, 1)),
            })
            .Where(w => w.Item2 > _start && w.Item1 < _end)
            .ToList();
    }

    /// <summary>Where a date falls in the row, as a share of its width.</summary>
    private double Pct(DateOnly date)
    {
        // Before Scale has run, both bounds are the default date, so the span is zero and every
        // position is 0.
        var span = _end.DayNumber - _start.DayNumber;
        // Dates outside the span are clamped to the edges, and the result is rounded to three
        // decimals to keep the style strings short.
        return span <= 0 ? 0 : Math.Round(Math.Clamp((date.DayNumber - _start.DayNumber) * 100.0 / span, 0, 100), 3);
    }

    /// <summary>
    /// The groups as drawn. Position order takes the groups as they come; contract end orders the whole thing,
    /// soonest first, in three bands.
    /// </summary>
    private IReadOnlyList<ContractGroup> Sorted(IReadOnlyList<ContractGroup> groups)
    {
        if (!_byEnd)
        {
            // In position order, the groups come back exactly as ContractTimeline built them.
            return groups;
        }
        // All groups are flattened and ordered by end date. Equal ends are broken by name with an
        // ordinal comparison, so the order does not depend on culture.
        var lines = groups.SelectMany(g => g.Lines).OrderBy(l => l.Ends).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
        // The lines are regrouped into bands by Urgency, highest first. A band with no lines is
        // dropped rather than drawn as an empty heading.
        return new (int Urgency, string Title)[] { (2, "Within a year"), (1, "Within two years"), (0, "Later") }
            .Select(u => new ContractGroup(u.Title, lines.Where(l => l.Urgency == u.Urgency).ToList()))
            .Where(g => g.Lines.Count > 0)
            .ToList();
    }

    /// <summary>The label a season's tick carries: 26/27.</summary>
    private static string SeasonLabel(DateOnly start) => $"{start.Year % 100:00}/{(start.Year + 1) % 100:00}";

    /// <summary>Colour by how soon the deal runs out — three shades — and grey if not kept.</summary>
    private static string BarClass(ContractLine line)
    {
        // A staff member who is not kept is greyed out whatever the urgency of their contract.
        if (!line.IsKept)
        {
            return "fm-cx-bar--ignored";
        }
        return line.Urgency switch
        {
            2 => "fm-cx-bar--soon",
            1 => "fm-cx-bar--next",
            _ => "fm-cx-bar--later",
        };
    }

    /// <summary>The bar's popup: who, on what wage, until when.</summary>
    private string Tip(ContractLine line)
    {
        var parts = new List<string> { line.Name };
        // An empty label is left out, so no stray separator appears in the tooltip.
        if (line.Label.Length > 0)
        {
            parts.Add(line.Label);
        }
        if (line.Age is { } age)
        {
            parts.Add($"{age}");
        }
        parts.Add($"to {line.Ends:d MMM yyyy}");
        // A missing or zero wage is left out of the tooltip.
        if (line.WageGbpPerWeek is { } wage && wage > 0)
        {
            parts.Add($"£{wage:N0} a week");
        }
        var text = string.Join(" · ", parts);
        // The "not kept" note is added only in staff mode.
        return _staff && !line.IsKept ? text + "\nNot kept: ignored on the hub." : text;
    }

    /// <summary>A staff bar opens its figures; a player bar opens the player.</summary>
    private void Open(ContractLine line)
    {
        if (!_staff)
        {
            // In player mode, the line's Id is handed to the player navigation service.
            Navigation.ShowPlayerAsync(line.Id);
            return;
        }
        // If no staff row matches the Id, _info stays null and no popup opens.
        _info = _staffRows.FirstOrDefault(r => r.StaffId == line.Id);
    }

    /// <summary>Flips one staff member's place on the kept list, and redraws their bar.</summary>
    private async Task SetKeptAsync(long staffId, bool kept)
    {
        // No career has loaded yet, so there is no plan to write to.
        if (_careerKey is null)
        {
            return;
        }
        // Removing the id first means a repeated "keep" never adds it twice, and "not kept" simply
        // leaves it removed.
        await StaffPlans.UpdateAsync(_careerKey, plan =>
        {
            plan.Kept.Remove(staffId);
            if (kept)
            {
                plan.Kept.Add(staffId);
            }
        });
        // The groups and counts are rebuilt from the store's updated plan. Scale is not rerun, so
        // the axis stays as it was.
        Rebuild(StaffPlans.Plan.Kept);
        // The call comes from a child's callback into this component, so an explicit
        // StateHasChanged makes sure the new bar colours are drawn.
        StateHasChanged();
    }

    /// <summary>
    /// The update event may fire outside the renderer's context. InvokeAsync runs the reload and
    /// the re-render there.
    /// </summary>
    private void OnDatabaseUpdated(BuildOutcome outcome) => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Unsubscribes so a disposed page no longer reloads when the database changes.
    /// </summary>
    public void Dispose() => SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
}
