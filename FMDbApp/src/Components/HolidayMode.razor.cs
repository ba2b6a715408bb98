/*
 * Builds a four-panel page from a view that HolidayModeService reads out of the latest save. The
 * panels are a sortable squad table, a league table or cup rounds with a chart of the club's
 * position week by week, a fixtures panel, and a paged list of young players drawn from the squad
 * planner. The fixtures panel switches between the club's own running list and one competition's
 * rounds. OnInitializedAsync reads the banner preference, subscribes to both SaveWatchService
 * events and loads the view, then the youth data. Either event reloads the view through
 * InvokeAsync, and Dispose unsubscribes. Every pick the user makes (squad, sort, competitions,
 * weeks, open match sheet) lives in a private field that BuildRenderTree reads on each render,
 * falling back or clamping when the pick no longer fits the view.
 */
using IxreVia.Contracts.Import;
using IxreVia.ViewModels.Squad;
using FMDatabase;
using FMDatabase.Save;
using FMDbApp.Services;
using FMPlayerDb.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FMDbApp.Components;

/// <summary>
/// The holiday landing page, read from the latest local save.
///
/// Four panels - squad, competition, fixtures, and the Youth Summary.
/// </summary>
public class HolidayMode : ComponentBase, IDisposable
{
    /// <summary>
    /// Preference key that remembers a dismissed banner. OnInitializedAsync reads it and
    /// DismissBanner writes it, so a dismissal lasts beyond this page instance.
    /// </summary>
    private const string BannerKey = "HolidayMode.AutoSaveBannerDismissed";

    /// <summary>
    /// True until the first LoadAsync finishes. The loading message shows only while this is set
    /// and no view exists yet, so a reload after an earlier success keeps the old panels on screen.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The last view that loaded. LoadAsync keeps the previous one when a new load returns none, so
    /// a failed re-read never blanks panels that were already showing.
    /// </summary>
    private FMPlayerDb.Pages.HolidayView? _view;
    /// <summary>
    /// Message from the most recent load. The render shows it only when there is no view at all.
    /// </summary>
    private string? _problem;
    /// <summary>
    /// Starts true and is overwritten from the stored preference in OnInitializedAsync.
    /// </summary>
    private bool _showBanner = true;

    /// <summary>
    /// Sort key for the squad table. "position" has no branch of its own in SortedSquad; it falls
    /// to the default branch, which leaves position rank and name to decide the order.
    /// </summary>
    private string _sort = "position";
    /// <summary>
    /// Index into view.Squads for the team toggle. CurrentSquad caps it at the last squad, so an
    /// index left over from a larger view still shows a squad.
    /// </summary>
    private int _squad;
    /// <summary>
    /// Id of the competition picked for the table panel. When it is null or matches no competition,
    /// Selected falls back to the first competition.
    /// </summary>
    private uint? _competition;
    /// <summary>
    /// Round index chosen in the fixtures panel. Null lets CurrentRound pick the latest played
    /// round. PickFixtureCompetition clears it so an index from one competition is not carried into
    /// another.
    /// </summary>
    private int? _week;
    /// <summary>
    /// Index into the shown competition's PastWeeks for the table panel. Null means the latest
    /// tables, and TableWeek also treats an out-of-range index as latest.
    /// </summary>
    private int? _tableWeek;
    /// <summary>
    /// Id of the competition picked for the fixtures panel. It is separate from _competition, so
    /// the two panels can show different leagues.
    /// </summary>
    private uint? _fixtureCompetition;
    /// <summary>
    /// Which fixtures tab is active. It starts on the club's own list.
    /// </summary>
    private bool _myFixtures = true;
    /// <summary>
    /// Set when the own-fixtures tab is shown and consumed once in OnAfterRenderAsync to scroll the
    /// anchor row into view. It starts true so the first render with a view scrolls too.
    /// </summary>
    private bool _scrollToNext = true;

    /// <summary>
    /// The fixture and ratings sheet behind the open match modal. Null means no modal. Clicks on
    /// rows set it; the close button, the backdrop and OpenPlayer clear it.
    /// </summary>
    private (HolidayFixture Fixture, HolidayMatchSheet Sheet)? _sheet;

    /// <summary>
    /// Rows for the youth panel. The list stays empty until LoadYouthAsync succeeds, and stays
    /// empty if it fails.
    /// </summary>
    private IReadOnlyList<YouthSummaryRow> _youth = [];
    /// <summary>
    /// Face images keyed by player UniqueId, rendered as PNG data URIs. A row without an entry
    /// simply has no image.
    /// </summary>
    private IReadOnlyDictionary<long, byte[]> _faces = new Dictionary<long, byte[]>();
    /// <summary>
    /// Rows per page of the youth panel. YouthPages and the Skip/Take slice in the render both
    /// depend on it.
    /// </summary>
    private const int YouthPerPage = 7;
    /// <summary>
    /// Requested youth page. It is only read through YouthPage, which clamps it.
    /// </summary>
    private int _youthPage;

    /// <summary>
    /// Page count by ceiling division, never below 1. For example, 15 rows give (15 + 6) / 7 = 3
    /// pages, and 0 rows give 0, which Math.Max raises to 1.
    /// </summary>
    private int YouthPages => Math.Max(1, (_youth.Count + YouthPerPage - 1) / YouthPerPage);
    /// <summary>
    /// The page actually shown. The stored value is clamped to the current page count, so if the
    /// list shrinks from 15 rows to 7 while page 2 is stored, page 0 is shown and the field itself
    /// is left as it was.
    /// </summary>
    private int YouthPage => Math.Clamp(_youthPage, 0, YouthPages - 1);

    /// <summary>
    /// Services come from dependency injection and are set before OnInitializedAsync runs, which is
    /// why the null-forgiving defaults never get read.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private YouthFaces Faces { get; set; } = null!;
    [Inject] private SquadPlannerViewModel Planner { get; set; } = null!;
    [Inject] private SaveWatchService SaveWatch { get; set; } = null!;
    [Inject] private PlayerNavigationService Navigation { get; set; } = null!;
    [Inject] private HolidayModeService Service { get; set; } = null!;

    /// <summary>
    /// Each sequence number is a fixed literal tied to its position in this method, and the
    /// renderer's diff relies on that to match elements between renders. Loops repeat the same
    /// numbers on every pass. Moving or renumbering them changes how updates are applied.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The page's outer div. It is closed at the very end of the method, after the panels and
        // any open match modal.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-page");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "fm-head");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "fm-head-row");
        __builder.AddMarkupContent(6, "<h1>While you're away</h1>\n");
        __builder.OpenComponent<PendingChangesPill>(7);
        __builder.CloseComponent();
        // The club, game date and read time appear only once a view exists.
        if (_view is { } head)
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "fm-hm-facts");
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "fm-sp-club");
            __builder.AddContent(12, head.Club);
            __builder.CloseElement();
            // A view without a game date leaves the date span out entirely instead of showing a
            // placeholder.
            if (head.GameDate is { } gameDate)
            {
                __builder.OpenElement(13, "span");
                __builder.AddContent(14, "Game date ");
                __builder.OpenElement(15, "strong");
                __builder.AddContent(16, gameDate.ToString("ddd d MMM yyyy"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(17, "span");
            __builder.AddContent(18, "Save read ");
            __builder.OpenElement(19, "strong");
            __builder.AddContent(20, head.ReadAt.ToString("HH:mm"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The dismiss button calls DismissBanner, which both hides the banner and stores the
        // choice.
        if (_showBanner)
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "fm-hm-banner");
            __builder.AddAttribute(23, "role", "note");
            __builder.AddMarkupContent(24, "<span><strong>This page updates each time Football Manager saves.</strong>\nHow often that happens during a holiday depends on the auto-save setting in FM's preferences.</span>\n");
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "aria-label", "Dismiss this message");
            // EventCallback.Factory with this component as receiver re-renders the component after
            // the handler runs, so setting a field is enough to update the page.
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissBanner));
            __builder.AddContent(29, "×");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Three states are checked in order: still loading with no view, a problem with no view,
        // then a view. If loading has finished with neither a view nor a problem, nothing is
        // rendered here.
        if (_loading && _view is null)
        {
            __builder.AddMarkupContent(30, "<p class=\"fm-hm-message\">Reading your latest save…</p>");
        }
        else if (_problem is { } problem && _view is null)
        {
            __builder.OpenElement(31, "p");
            __builder.AddAttribute(32, "class", "fm-hm-message");
            __builder.AddContent(33, problem);
            __builder.CloseElement();
        }
        else if (_view is { } view)
        {
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "fm-hm-panels");

            // ----- squad ------------------------------------------------------------------
            __builder.OpenElement(36, "section");
            __builder.AddAttribute(37, "class", "fm-hm-panel fm-hm-squad");
            __builder.AddAttribute(38, "aria-label", "Squad");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "fm-hm-panel-head");
            __builder.AddMarkupContent(41, "<h2>Squad</h2>\n");
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "fm-hm-toggle");
            __builder.AddAttribute(44, "role", "group");
            __builder.AddAttribute(45, "aria-label", "Team");
            // One toggle button per squad. The loop variable is copied into index because the
            // lambda would otherwise capture the shared for variable and see its final value.
            for (var i = 0; i < view.Squads.Count; i++)
            {
                var index = i;
                __builder.OpenElement(46, "button");
                __builder.AddAttribute(47, "type", "button");
                // An empty class string marks the unselected buttons.
                __builder.AddAttribute(48, "class", index == _squad ? "on" : "");
                __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _squad = index));
                __builder.AddContent(50, view.Squads[index].Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(51, "div");
            __builder.AddAttribute(52, "class", "fm-hm-scroll");
            __builder.OpenElement(53, "table");
            __builder.AddAttribute(54, "class", "fm-hm-table");
            __builder.OpenElement(55, "thead");
            __builder.OpenElement(56, "tr");
            // Each header button sets the sort key and Arrow adds a down arrow to the active
            // column. Apps, goals, assists and rating all sort highest first.
            __builder.OpenElement(57, "th");
            __builder.AddAttribute(58, "class", "left");
            __builder.OpenElement(59, "button");
            __builder.AddAttribute(60, "type", "button");
            __builder.AddAttribute(61, "title", "By position, then name");
            __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = "position"));
            __builder.AddContent(63, "Player");
            __builder.AddContent(64, Arrow("position"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(65, "th");
            __builder.OpenElement(66, "button");
            __builder.AddAttribute(67, "type", "button");
            __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = "apps"));
            __builder.AddContent(69, "Apps");
            __builder.AddContent(70, Arrow("apps"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(71, "th");
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "type", "button");
            __builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = "goals"));
            __builder.AddContent(75, "G");
            __builder.AddContent(76, Arrow("goals"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(77, "th");
            __builder.OpenElement(78, "button");
            __builder.AddAttribute(79, "type", "button");
            __builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = "assists"));
            __builder.AddContent(81, "A");
            __builder.AddContent(82, Arrow("assists"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(83, "th");
            __builder.OpenElement(84, "button");
            __builder.AddAttribute(85, "type", "button");
            __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = "rating"));
            __builder.AddContent(87, "Rat");
            __builder.AddContent(88, Arrow("rating"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(89, "tbody");
            // SortedSquad reads CurrentSquad, so the toggle above and the sort buttons both feed
            // this list.
            foreach (var player in SortedSquad(view))
            {
                __builder.OpenElement(90, "tr");
                __builder.OpenElement(91, "td");
                __builder.AddAttribute(92, "class", "left");
                __builder.OpenElement(93, "button");
                __builder.AddAttribute(94, "type", "button");
                __builder.AddAttribute(95, "class", "fm-hm-link");
                // A foreach variable is fresh on each pass, so each row's lambda opens its own
                // player.
                __builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.ShowPlayerAsync(player.UniqueId)));
                __builder.AddContent(97, player.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(98, "\n");
                __builder.OpenElement(99, "span");
                __builder.AddAttribute(100, "class", "fm-hm-sub");
                __builder.AddAttribute(101, "title", player.PositionInFull);
                __builder.AddContent(102, player.Position);
                // The loan club is added only when it is a non-empty string, giving text such as
                // "· at" followed by the club.
                __builder.AddContent(103, player.LoanClub is { Length: > 0 } loanClub ? " · at " + loanClub : "");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(104, "td");
                __builder.AddAttribute(105, "class", "num");
                // Apps shows starts with substitute appearances in brackets, for example "10 (3)".
                __builder.AddContent(106, Apps(player));
                __builder.CloseElement();
                __builder.OpenElement(107, "td");
                __builder.AddAttribute(108, "class", "num");
                __builder.AddContent(109, player.Goals);
                __builder.CloseElement();
                __builder.OpenElement(110, "td");
                __builder.AddAttribute(111, "class", "num");
                __builder.AddContent(112, player.Assists);
                __builder.CloseElement();
                __builder.OpenElement(113, "td");
                __builder.AddAttribute(114, "class", "num strong");
                // Rating shows two decimals from the value stored times 100, or a dash when there
                // is none.
                __builder.AddContent(115, Rating(player));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Only a loans squad with no players gets the empty message. Other empty squads show
            // just the header row.
            if (CurrentSquad(view) is { IsLoans: true, Players.Count: 0 })
            {
                __builder.AddMarkupContent(116, "<p class=\"fm-hm-message\">No players out on loan.</p>");
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // ----- competition ------------------------------------------------------------
            __builder.OpenElement(117, "section");
            __builder.AddAttribute(118, "class", "fm-hm-panel fm-hm-competition");
            __builder.AddAttribute(119, "aria-label", "Competition");
            // Selected falls back to the first competition when nothing is picked, so the panel
            // shows something whenever the save has any competition.
            var competition = Selected(view);
            if (competition is not null)
            {
                __builder.OpenElement(120, "div");
                __builder.AddAttribute(121, "class", "fm-hm-panel-head");
                __builder.OpenElement(122, "h2");
                __builder.AddContent(123, competition.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(124, "\n");
                // PickCompetition also clears _tableWeek, so a week index from the previous league
                // is not reused.
                __builder.AddContent(125, CompetitionChips(view, competition, PickCompetition, "Another league for the table"));
                // Week navigation appears only for leagues that have tables. Cups show their
                // rounds below instead.
                if (competition.IsLeague && competition.Tables.Count > 0)
                {
                    // Null means the latest tables are on show.
                    var shownWeek = TableWeek(competition);
                    __builder.OpenElement(126, "div");
                    __builder.AddAttribute(127, "class", "fm-hm-weeknav");
                    __builder.AddAttribute(128, "aria-label", "Table game week");
                    __builder.OpenElement(129, "button");
                    __builder.AddAttribute(130, "type", "button");
                    __builder.AddAttribute(131, "aria-label", "Previous game week");
                    // Previous is disabled on the oldest past week, or when there are no past
                    // weeks to step back to.
                    __builder.AddAttribute(132, "disabled", shownWeek == 0 || competition.PastWeeks.Count == 0);
                    // Stepping back from the latest (null) goes to the newest past week. With 10
                    // past weeks that is null, then 9, 8 and so on down to 0. shownWeek is
                    // captured at render time.
                    __builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => _tableWeek = (shownWeek ?? competition.PastWeeks.Count) - 1));
                    __builder.AddContent(134, "‹");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(135, "\n");
                    __builder.OpenElement(136, "span");
                    // The label names the past week being shown, or "Latest" when none is picked.
                    __builder.AddContent(137, shownWeek is { } week ? GameWeekLabel(competition.PastWeeks[week]) : "Latest");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(138, "\n");
                    __builder.OpenElement(139, "button");
                    __builder.AddAttribute(140, "type", "button");
                    __builder.AddAttribute(141, "aria-label", "Next game week");
                    // Next is disabled while the latest tables are showing, since there is nothing
                    // newer.
                    __builder.AddAttribute(142, "disabled", shownWeek is null);
                    // Stepping forward past the newest past week returns to null. With 10 past
                    // weeks, 9 + 1 = 10 is not below 10, so the latest tables come back.
                    __builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => _tableWeek = shownWeek + 1 < competition.PastWeeks.Count ? shownWeek + 1 : null));
                    __builder.AddContent(144, "›");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.OpenElement(145, "div");
                __builder.AddAttribute(146, "class", "fm-hm-scroll");
                // The note explaining how a rebuilt table breaks ties shows only for a past week,
                // never for the latest tables.
                if (TableWeek(competition) is not null)
                {
                    __builder.AddMarkupContent(147, "<p class=\"fm-hm-note\">Rebuilt from the results up to that game week. Clubs level on points are split by goal difference, then goals scored, so a place can differ from FM's.</p>");
                }
                // One table is drawn per division, from either the latest tables or the picked
                // week's tables.
                foreach (var table in ShownTables(competition))
                {
                    __builder.OpenElement(148, "table");
                    __builder.AddAttribute(149, "class", "fm-hm-table");
                    __builder.AddMarkupContent(150, "<thead><tr><th>Pos</th><th class=\"left\">Club</th><th>P</th><th>W</th><th>D</th><th>L</th>\n<th>GF</th><th>GA</th><th>GD</th><th>Pts</th></tr></thead>\n");
                    __builder.OpenElement(151, "tbody");
                    foreach (var row in table)
                    {
                        __builder.OpenElement(152, "tr");
                        // The club's own row gets the highlight class.
                        __builder.AddAttribute(153, "class", row.IsMine ? "fm-hm-mine" : "");
                        __builder.OpenElement(154, "td");
                        __builder.AddAttribute(155, "class", "num");
                        __builder.AddContent(156, row.Position);
                        __builder.CloseElement();
                        __builder.OpenElement(157, "td");
                        __builder.AddAttribute(158, "class", "left");
                        __builder.AddContent(159, row.Club);
                        __builder.CloseElement();
                        __builder.OpenElement(160, "td");
                        __builder.AddAttribute(161, "class", "num");
                        __builder.AddContent(162, row.Played);
                        __builder.CloseElement();
                        __builder.OpenElement(163, "td");
                        __builder.AddAttribute(164, "class", "num");
                        __builder.AddContent(165, row.Won);
                        __builder.CloseElement();
                        __builder.OpenElement(166, "td");
                        __builder.AddAttribute(167, "class", "num");
                        __builder.AddContent(168, row.Drawn);
                        __builder.CloseElement();
                        __builder.OpenElement(169, "td");
                        __builder.AddAttribute(170, "class", "num");
                        __builder.AddContent(171, row.Lost);
                        __builder.CloseElement();
                        __builder.OpenElement(172, "td");
                        __builder.AddAttribute(173, "class", "num");
                        __builder.AddContent(174, row.GoalsFor);
                        __builder.CloseElement();
                        __builder.OpenElement(175, "td");
                        __builder.AddAttribute(176, "class", "num");
                        __builder.AddContent(177, row.GoalsAgainst);
                        __builder.CloseElement();
                        __builder.OpenElement(178, "td");
                        __builder.AddAttribute(179, "class", "num");
                        // Positive goal differences get an explicit plus sign, while zero and
                        // negatives print as they are: +3, 0, -2.
                        __builder.AddContent(180, row.GoalDifference > 0 ? $"+{row.GoalDifference}" : row.GoalDifference.ToString());
                        __builder.CloseElement();
                        __builder.OpenElement(181, "td");
                        __builder.AddAttribute(182, "class", "num strong");
                        __builder.AddContent(183, row.Points);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Rounds and ties render for any competition that has them, after any tables.
                foreach (var round in competition.Rounds)
                {
                    __builder.OpenElement(184, "h3");
                    __builder.AddAttribute(185, "class", "fm-hm-label");
                    __builder.AddContent(186, round.Name);
                    __builder.CloseElement();
                    foreach (var tie in round.Ties)
                    {
                        // A tie with a ratings sheet becomes a button that opens the modal, and
                        // any other tie becomes a div with a tooltip. Both branches open one
                        // element, which the shared children below fill and the CloseElement at
                        // the end closes.
                        var tieSheet = view.SheetFor(tie);
                        if (tieSheet is not null)
                        {
                            __builder.OpenElement(187, "button");
                            __builder.AddAttribute(188, "type", "button");
                            __builder.AddAttribute(189, "class", "fm-hm-tie fm-hm-mine fm-hm-open");
                            __builder.AddAttribute(190, "title", "Your players' ratings");
                            // tie and tieSheet are fresh on each pass, so each button opens its
                            // own sheet.
                            __builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheet = (tie, tieSheet)));
                        }
                        else
                        {
                            __builder.OpenElement(192, "div");
                            __builder.AddAttribute(193, "class", "fm-hm-tie " + (tie.IsMine ? "fm-hm-mine" : ""));
                            // NoSheetTip returns null unless this is the club's played match. A
                            // null attribute value leaves the title off.
                            __builder.AddAttribute(194, "title", NoSheetTip(tie));
                        }
                        __builder.OpenElement(195, "span");
                        __builder.AddAttribute(196, "class", "fm-hm-sub");
                        __builder.AddContent(197, tie.Date.ToString("d MMM"));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(198, "\n");
                        __builder.OpenElement(199, "span");
                        __builder.AddAttribute(200, "class", "home");
                        __builder.AddContent(201, tie.Home);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(202, "\n");
                        __builder.OpenElement(203, "span");
                        __builder.AddAttribute(204, "class", "score");
                        __builder.AddContent(205, tie.Score);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(206, "\n");
                        __builder.OpenElement(207, "span");
                        __builder.AddContent(208, tie.Away);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(209, "\n");
                        __builder.OpenElement(210, "span");
                        __builder.AddAttribute(211, "class", "fm-hm-sub");
                        __builder.AddContent(212, tie.Note);
                        __builder.CloseElement();
                        // Closes whichever element the if/else above opened.
                        __builder.CloseElement();
                    }
                }
                // The chart needs at least two history points to draw a line.
                if (competition.PositionHistory.Count > 1)
                {
                    // The club count, taken from the first division's table, sets the chart's
                    // vertical scale.
                    var teams = competition.Tables[0].Count;
                    __builder.OpenElement(213, "div");
                    __builder.AddAttribute(214, "class", "fm-hm-chart");
                    __builder.AddMarkupContent(215, "<h3>Your position this season</h3>\n");
                    __builder.OpenElement(216, "svg");
                    __builder.AddAttribute(217, "role", "img");
                    __builder.AddAttribute(218, "aria-label", ChartSummary(competition));
                    // Plot area: Y and LabelY put place 1 at 14 and the last place at 114, X runs
                    // from 30 to 620, and the month labels sit at y = 131 inside the 134-unit
                    // height.
                    __builder.AddAttribute(219, "viewBox", "0 0 640 134");
                    // Each gridline gets a horizontal rule and a right-aligned place number just
                    // left of the plot.
                    foreach (var line in Gridlines(teams))
                    {
                        __builder.OpenElement(220, "g");
                        __builder.OpenElement(221, "line");
                        __builder.AddAttribute(222, "x1", "30");
                        __builder.AddAttribute(223, "x2", "620");
                        __builder.AddAttribute(224, "y1", Y(line, teams));
                        __builder.AddAttribute(225, "y2", Y(line, teams));
                        __builder.AddAttribute(226, "class", "grid");
                        __builder.CloseElement();
                        __builder.OpenElement(227, "text");
                        __builder.AddAttribute(228, "x", "24");
                        __builder.AddAttribute(229, "y", LabelY(line, teams));
                        __builder.AddAttribute(230, "class", "axis");
                        __builder.AddAttribute(231, "text-anchor", "end");
                        __builder.AddContent(232, line);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(233, "text");
                    __builder.AddAttribute(234, "x", "30");
                    __builder.AddAttribute(235, "y", "131");
                    __builder.AddAttribute(236, "class", "axis");
                    // Only the first and last months are labelled, at the two ends of the x axis.
                    __builder.AddContent(237, competition.PositionHistory[0].Date.ToString("MMM"));
                    __builder.CloseElement();
                    __builder.OpenElement(238, "text");
                    __builder.AddAttribute(239, "x", "620");
                    __builder.AddAttribute(240, "y", "131");
                    __builder.AddAttribute(241, "class", "axis");
                    __builder.AddAttribute(242, "text-anchor", "end");
                    __builder.AddContent(243, competition.PositionHistory[^1].Date.ToString("MMM"));
                    __builder.CloseElement();
                    __builder.OpenElement(244, "polyline");
                    __builder.AddAttribute(245, "class", "line");
                    // The line through every history point, built from the same X and Y helpers as
                    // the circles, so markers sit on the line.
                    __builder.AddAttribute(246, "points", ChartPoints(competition, teams));
                    __builder.CloseElement();
                    // Each history point gets a clickable target, plus a marker when it is the
                    // week on show.
                    for (var i = 0; i < competition.PositionHistory.Count; i++)
                    {
                        var point = competition.PositionHistory[i];
                        // History index i maps to past week i while one exists. Points beyond
                        // PastWeeks map to null, the latest table. With 10 past weeks and 11
                        // points, the eleventh point picks null.
                        int? pick = i < competition.PastWeeks.Count ? i : null;
                        // The marker goes on the point whose pick matches TableWeek. While the
                        // latest table is showing, every point whose pick is null gets it.
                        if (pick == TableWeek(competition))
                        {
                            __builder.OpenElement(247, "circle");
                            __builder.AddAttribute(248, "cx", X(i, competition.PositionHistory.Count));
                            __builder.AddAttribute(249, "cy", Y(point.Position, teams));
                            __builder.AddAttribute(250, "r", "5");
                            __builder.AddAttribute(251, "class", "end");
                            __builder.CloseElement();
                        }
                        // The larger circle with class "hit" is drawn after the marker, so it sits
                        // on top and takes the click. Clicking shows that week's table.
                        __builder.OpenElement(252, "circle");
                        __builder.AddAttribute(253, "cx", X(i, competition.PositionHistory.Count));
                        __builder.AddAttribute(254, "cy", Y(point.Position, teams));
                        __builder.AddAttribute(255, "r", "9");
                        __builder.AddAttribute(256, "class", "hit");
                        // pick is declared inside the loop, so each circle keeps its own week.
                        __builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tableWeek = pick));
                        __builder.OpenElement(258, "title");
                        __builder.AddContent(259, point.Date.ToString("d MMM"));
                        __builder.AddContent(260, ": ");
                        __builder.AddContent(261, Ordinal(point.Position));
                        __builder.AddContent(262, ". Show the table then.");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(263, "<p class=\"fm-hm-message\">No competitions could be read from this save.</p>");
            }
            __builder.CloseElement();

            // ----- fixtures ---------------------------------------------------------------
            __builder.OpenElement(264, "div");
            __builder.AddAttribute(265, "class", "fm-hm-side");
            __builder.OpenElement(266, "section");
            __builder.AddAttribute(267, "class", "fm-hm-panel fm-hm-weeks");
            __builder.AddAttribute(268, "aria-label", "Fixtures");
            __builder.OpenElement(269, "div");
            __builder.AddAttribute(270, "class", "fm-hm-tabs");
            __builder.AddAttribute(271, "role", "tablist");
            __builder.AddAttribute(272, "aria-label", "Fixtures");
            __builder.OpenElement(273, "button");
            __builder.AddAttribute(274, "type", "button");
            __builder.AddAttribute(275, "role", "tab");
            // aria-selected is set on both tabs, and the two always hold opposite values.
            __builder.AddAttribute(276, "aria-selected", _myFixtures);
            __builder.AddAttribute(277, "class", _myFixtures ? "on" : "");
            // ShowMyFixtures also re-arms the scroll, so returning to this tab jumps to the latest
            // played fixture again.
            __builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowMyFixtures));
            __builder.AddContent(279, "My fixtures");
            __builder.CloseElement();
            __builder.AddMarkupContent(280, "\n");
            __builder.OpenElement(281, "button");
            __builder.AddAttribute(282, "type", "button");
            __builder.AddAttribute(283, "role", "tab");
            __builder.AddAttribute(284, "aria-selected", !_myFixtures);
            __builder.AddAttribute(285, "class", _myFixtures ? "" : "on");
            // The competition tab only flips the flag and does not arm scrolling.
            __builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _myFixtures = false));
            __builder.AddContent(287, "Fixtures");
            __builder.CloseElement();
            __builder.CloseElement();
            if (_myFixtures)
            {
                __builder.AddContent(288, MyFixtures(view));
            }
            else
            {
                // Rounds, the current round index and the competition are worked out once per
                // render, and the nav buttons capture current from this pass.
                var rounds = Rounds(view);
                var current = CurrentRound(view, rounds);
                var fixtureCompetition = FixtureCompetition(view);
                __builder.OpenElement(289, "div");
                __builder.AddAttribute(290, "class", "fm-hm-panel-head");
                if (fixtureCompetition is not null)
                {
                    __builder.AddContent(291, CompetitionChips(view, fixtureCompetition, PickFixtureCompetition, "Another league's fixtures"));
                }
                __builder.OpenElement(292, "div");
                __builder.AddAttribute(293, "class", "fm-hm-weeknav");
                __builder.OpenElement(294, "button");
                __builder.AddAttribute(295, "type", "button");
                __builder.AddAttribute(296, "aria-label", "Previous round");
                // Previous is disabled on the first round.
                __builder.AddAttribute(297, "disabled", current <= 0);
                // An explicit _week overrides CurrentRound's automatic choice until
                // PickFixtureCompetition clears it.
                __builder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _week = current - 1));
                __builder.AddContent(299, "‹");
                __builder.CloseElement();
                __builder.AddMarkupContent(300, "\n");
                __builder.OpenElement(301, "span");
                __builder.AddContent(302, RoundLabel(rounds, current));
                __builder.CloseElement();
                __builder.AddMarkupContent(303, "\n");
                __builder.OpenElement(304, "button");
                __builder.AddAttribute(305, "type", "button");
                __builder.AddAttribute(306, "aria-label", "Next round");
                // With no rounds, current is 0 and Count - 1 is -1, so Next is disabled as well.
                __builder.AddAttribute(307, "disabled", current >= rounds.Count - 1);
                __builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _week = current + 1));
                __builder.AddContent(309, "›");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(310, "div");
                __builder.AddAttribute(311, "class", "fm-hm-scroll fm-hm-pad");
                // With no rounds, rounds[current] would be out of range, so only the message is
                // rendered.
                if (rounds.Count == 0)
                {
                    __builder.AddMarkupContent(312, "<p class=\"fm-hm-message\">No fixtures in this save yet.</p>");
                }
                if (rounds.Count > 0)
                {
                    // Fixtures in the round are grouped by day, in date order.
                    foreach (var day in rounds[current].Fixtures.GroupBy(f => f.Date).OrderBy(g => g.Key))
                    {
                        __builder.OpenElement(313, "h3");
                        __builder.AddAttribute(314, "class", "fm-hm-day");
                        __builder.AddContent(315, day.Key.ToString("dddd d MMMM"));
                        __builder.CloseElement();
                        // Within a day, competitions with a fixture of ours come first (true sorts
                        // ahead of false in descending order), then the rest by name.
                        foreach (var group in day.GroupBy(f => f.Competition)
                                     .OrderByDescending(g => g.Any(f => f.IsMine)).ThenBy(g => g.Key))
                        {
                            __builder.OpenElement(316, "h4");
                            __builder.AddAttribute(317, "class", "fm-hm-label");
                            __builder.AddContent(318, group.Key);
                            __builder.CloseElement();
                            // Fixtures within a competition are listed by home club name.
                            foreach (var fixture in group.OrderBy(f => f.Home))
                            {
                                var sheet = view.SheetFor(fixture);
                                if (sheet is not null)
                                {
                                    __builder.OpenElement(319, "button");
                                    __builder.AddAttribute(320, "type", "button");
                                    __builder.AddAttribute(321, "class", "fm-hm-result fm-hm-mine fm-hm-open");
                                    // The tooltip leads with the fixture's note when it has one.
                                    __builder.AddAttribute(322, "title", (fixture.Note is { Length: > 0 } note ? note + ". " : "") + "Your players' ratings");
                                    __builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheet = (fixture, sheet)));
                                }
                                else
                                {
                                    __builder.OpenElement(324, "div");
                                    __builder.AddAttribute(325, "class", "fm-hm-result " + (fixture.IsMine ? "fm-hm-mine" : ""));
                                    // The no-sheet tip takes precedence, otherwise the note is
                                    // shown, and null leaves the title off.
                                    __builder.AddAttribute(326, "title", NoSheetTip(fixture) ?? fixture.Note);
                                }
                                __builder.OpenElement(327, "span");
                                __builder.AddAttribute(328, "class", "home");
                                __builder.AddContent(329, fixture.Home);
                                __builder.CloseElement();
                                __builder.AddMarkupContent(330, "\n");
                                __builder.OpenElement(331, "span");
                                __builder.AddAttribute(332, "class", "score");
                                __builder.AddContent(333, fixture.Score);
                                __builder.CloseElement();
                                __builder.AddMarkupContent(334, "\n");
                                __builder.OpenElement(335, "span");
                                __builder.AddContent(336, fixture.Away);
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                    }
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // ----- youth summary ----------------------------------------------------------
            __builder.OpenElement(337, "section");
            __builder.AddAttribute(338, "class", "fm-hm-panel fm-hm-youth");
            __builder.AddAttribute(339, "aria-label", "Youth Summary");
            __builder.AddMarkupContent(340, "<div class=\"fm-hm-panel-head\"><h2>Youth Summary</h2></div>\n");
            __builder.OpenElement(341, "div");
            __builder.AddAttribute(342, "class", "fm-hm-pad fm-hm-youth-list");
            // The hint shows when the planner yielded no rows, including when the planner failed
            // to load.
            if (_youth.Count == 0)
            {
                __builder.AddMarkupContent(343, "<p class=\"fm-hm-note\">Put young players in a Squad Planner panel's Youth rows, and this lists where each is playing.</p>");
            }
            // Shows one page of seven. Page 1, for example, skips 7 rows and takes rows 8 to 14.
            foreach (var row in _youth.Skip(YouthPage * YouthPerPage).Take(YouthPerPage))
            {
                // Apps and rating come from the save's squads and not from the planner. Null means
                // the player is in none of the squads.
                var games = YouthGames(view, row.UniqueId);
                __builder.OpenElement(344, "button");
                __builder.AddAttribute(345, "type", "button");
                __builder.AddAttribute(346, "class", "fm-hm-youth-row");
                __builder.AddAttribute(347, "title", row.Tip);
                __builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.ShowPlayerAsync(row.UniqueId)));
                // Rows without a loaded face render no img at all.
                if (_faces.TryGetValue(row.UniqueId, out var face))
                {
                    __builder.OpenElement(349, "img");
                    __builder.AddAttribute(350, "src", "data:image/png;base64," + Convert.ToBase64String(face));
                    // AddAttribute with a name and no value adds an empty alt, so the face is
                    // treated as decorative.
                    __builder.AddAttribute(351, "alt");
                    __builder.CloseElement();
                }
                __builder.OpenElement(352, "span");
                __builder.AddAttribute(353, "class", "who");
                __builder.OpenElement(354, "strong");
                __builder.AddContent(355, row.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(356, "\n");
                __builder.OpenElement(357, "span");
                __builder.AddContent(358, YouthDetail(row));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(359, "\n");
                __builder.OpenElement(360, "span");
                __builder.AddAttribute(361, "class", "where");
                __builder.OpenElement(362, "strong");
                // The status text is coloured by placement. Placements not covered by
                // PlacementClass get no class.
                __builder.AddAttribute(363, "class", PlacementClass(row.Placement));
                __builder.AddContent(364, row.Status);
                __builder.CloseElement();
                if (games is { } played)
                {
                    __builder.OpenElement(365, "span");
                    // Singular and plural are chosen by count: "1 app", "3 apps".
                    __builder.AddContent(366, played.Apps == 1 ? "1 app" : $"{played.Apps} apps");
                    if (played.Rating is { } rating)
                    {
                        __builder.OpenElement(367, "b");
                        // Ratings are stored times 100. 700 or more gets the "good" class, and 712
                        // displays as "7.12".
                        __builder.AddAttribute(368, "class", rating >= 700 ? "good" : "");
                        __builder.AddAttribute(369, "title", "Average rating this season");
                        __builder.AddContent(370, (rating / 100d).ToString("0.00"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Page dots appear only when there is more than one page.
            if (YouthPages > 1)
            {
                __builder.OpenElement(371, "div");
                __builder.AddAttribute(372, "class", "fm-hm-dots");
                __builder.AddAttribute(373, "role", "tablist");
                __builder.AddAttribute(374, "aria-label", "Youth Summary pages");
                for (var i = 0; i < YouthPages; i++)
                {
                    // Copied so that each dot's lambda sets its own page.
                    var page = i;
                    __builder.OpenElement(375, "button");
                    __builder.AddAttribute(376, "type", "button");
                    // Compared with the clamped page, so the dot that is lit always matches the
                    // rows on show.
                    __builder.AddAttribute(377, "class", page == YouthPage ? "on" : "");
                    __builder.AddAttribute(378, "aria-label", $"Page {page + 1}");
                    __builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _youthPage = page));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // The modal is added last, inside the page div, after all the panels.
            if (_sheet is { } open)
            {
                __builder.AddContent(380, MatchSheet(open.Fixture, open.Sheet));
            }
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to both SaveWatchService events, then loads the view and after it the youth data.
    /// The youth data is a separate step so that a planner failure cannot stop the panels from
    /// showing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A default of false means "never dismissed", so the banner shows on first use.
        _showBanner = !Preferences.Default.Get(BannerKey, false);
        // Every subscription here is removed in Dispose.
        SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
        SaveWatch.HolidayFiled += OnHolidayFiled;
        await LoadAsync();
        await LoadYouthAsync();
    }

    /// <summary>
    /// Everything the Youth Summary needs comes from the saved squad plan. Read on its own after
    /// the save itself, so a plan that cannot be read never blanks the rest of the page.
    /// </summary>
    private async Task LoadYouthAsync()
    {
        try
        {
            // The planner is loaded before its Slots are read.
            await Planner.EnsureLoadedAsync();
            // The rows render straight away and the faces follow after a second load, so names
            // appear before the images.
            _youth = YouthSummary.From(Planner.Slots);
            StateHasChanged();
            // Gathers every planner player named in the slots' NextEntries, drops entries that are
            // not SquadPlannerPlayer (including nulls), and keeps one per UniqueId so each face is
            // requested once.
            var players = Planner.Slots
                .SelectMany(slot => slot.NextEntries.Select(e => e.Player))
                .OfType<SquadPlannerPlayer>()
                .DistinctBy(p => p.UniqueId)
                .ToList();
            // The faces dictionary is replaced as a whole and then re-rendered.
            _faces = await Faces.LoadAsync(players);
            StateHasChanged();
        }
        catch
        {
            // The rest of the page is worth more than one panel being empty.
        }
    }

    /// <summary>A player's apps and rating for the Youth Summary, from the loans list first.</summary>
    private static (int Apps, int? Rating)? YouthGames(HolidayView view, long uniqueId)
    {
        // Ordering the squads with loans first (true sorts ahead of false in descending order)
        // means a player in a loans squad is matched there first.
        var player = view.Squads.OrderByDescending(squad => squad.IsLoans).SelectMany(squad => squad.Players)
            .FirstOrDefault(p => p.UniqueId == uniqueId);
        // Apps are starts plus substitute appearances. The rating is dropped when apps are 0, so a
        // player with 3 starts and 2 subs gets (5, rating), and one with none gets (0, null).
        return player == null ? null
            : (player.Starts + player.Substitutes, player.Starts + player.Substitutes > 0 ? player.RatingX100 : null);
    }

    /// <summary>
    /// Joins the slot names, age and abbreviated position with " · ", skipping empty parts. With no
    /// slot names, only the age and position show.
    /// </summary>
    private static string YouthDetail(YouthSummaryRow row) =>
        string.Join(" · ", new[] { row.Slots, row.Age.ToString(), PositionFormatter.Abbreviate(row.Position) }
            .Where(s => s.Length > 0));

    /// <summary>
    /// Maps a placement to the CSS class on the status text. The remaining placements fall to the
    /// empty class.
    /// </summary>
    private static string PlacementClass(YouthPlacement placement) => placement switch
    {
        YouthPlacement.Loan => "loan",
        YouthPlacement.NotAtClub => "away",
        YouthPlacement.FirstTeamOnly => "first",
        _ => "",
    };

    /// <summary>
    /// Sets _loading around the service call and does not re-render by itself. The event handlers
    /// call StateHasChanged afterwards, and on first load the lifecycle renders.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        var load = await Service.LoadAsync();
        // A load that produced no view keeps the previous one.
        _view = load.View ?? _view;
        // Always overwritten, so a later successful load clears an old problem.
        _problem = load.Problem;
        _loading = false;
    }

    /// <summary>
    /// Save events may arrive off the renderer's thread. InvokeAsync runs the reload on the
    /// component's dispatcher, and StateHasChanged is needed because this is not a UI event. The
    /// build outcome is not used.
    /// </summary>
    private void OnDatabaseUpdated(BuildOutcome outcome) =>
        InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    private void OnHolidayFiled() =>
        InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// Unsubscribes so the service stops calling back into a page that has been removed.
    /// </summary>
    public void Dispose()
    {
        SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
        SaveWatch.HolidayFiled -= OnHolidayFiled;
    }

    // ----- match report -----------------------------------------------------------

    /// <summary>The report for one match, straight from FM's own match highlights.</summary>
    private RenderFragment MatchSheet(HolidayFixture fixture, HolidayMatchSheet sheet)
    {
        // Only players with a rating count toward best.
        var rated = sheet.Players.Where(p => p.RatingX100.HasValue).ToList();
        // The top rating across the whole sheet, or null when no one is rated. Equal top ratings
        // all match it and all get the star.
        int? best = rated.Count > 0 ? rated.Max(p => p.RatingX100) : null;
        // Starters keep the order the sheet lists them in.
        var starters = sheet.Players.Where(p => p.Started).ToList();
        // Substitutes who came on are ordered by minute, and those with no minute go last (false
        // sorts before true).
        var subs = sheet.Players.Where(p => !p.Started)
            .OrderBy(p => !p.OnMinute.HasValue).ThenBy(p => p.OnMinute).ToList();

        // The fragment captures starters, subs and best computed above, so they are worked out
        // once per render of the modal.
        return __builder2 =>
        {
            __builder2.OpenElement(0, "div");
            __builder2.AddAttribute(1, "class", "fm-modal-backdrop");
            // A click on the backdrop closes the modal.
            __builder2.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheet = null));
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "fm-modal fm-modal-sheet");
            __builder2.AddAttribute(5, "role", "dialog");
            __builder2.AddAttribute(6, "aria-modal", "true");
            __builder2.AddAttribute(7, "aria-label", "Your players' ratings");
            // Stops clicks inside the dialog from bubbling to the backdrop and closing it.
            __builder2.AddEventStopPropagationAttribute(8, "onclick", true);
            __builder2.OpenElement(9, "div");
            __builder2.AddAttribute(10, "class", "fm-modal-head");
            __builder2.OpenElement(11, "div");
            __builder2.OpenElement(12, "h2");
            __builder2.AddAttribute(13, "class", "fm-modal-title");
            __builder2.AddContent(14, fixture.Home);
            __builder2.AddContent(15, " ");
            __builder2.OpenElement(16, "span");
            __builder2.AddAttribute(17, "class", "fm-hm-sheet-score");
            __builder2.AddContent(18, fixture.Score);
            __builder2.CloseElement();
            __builder2.AddContent(19, " ");
            __builder2.AddContent(20, fixture.Away);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(21, "\n");
            __builder2.OpenElement(22, "span");
            __builder2.AddAttribute(23, "class", "fm-hm-sheet-meta");
            __builder2.AddContent(24, fixture.Competition);
            __builder2.AddMarkupContent(25, " · ");
            __builder2.AddContent(26, fixture.Date.ToString("ddd d MMM yyyy"));
            __builder2.AddContent(27, fixture.Note is { Length: > 0 } note ? " · " + note : "");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(28, "\n");
            __builder2.OpenElement(29, "div");
            __builder2.AddAttribute(30, "class", "fm-modal-head-actions");
            __builder2.OpenElement(31, "button");
            __builder2.AddAttribute(32, "type", "button");
            __builder2.AddAttribute(33, "class", "fm-modal-close");
            __builder2.AddAttribute(34, "aria-label", "Close");
            __builder2.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheet = null));
            __builder2.AddContent(36, "×");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenElement(37, "div");
            __builder2.AddAttribute(38, "class", "fm-modal-body");
            // best is passed to both tables, so the star marks the top rating across starters and
            // substitutes together.
            __builder2.AddContent(39, SheetTable("Starters", starters, best));
            // The substitutes table is left out when there are none.
            if (subs.Count > 0)
            {
                __builder2.AddContent(40, SheetTable("Substitutes", subs, best));
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        };
    }

    /// <summary>One side of the sheet. Starters carry the position FM filed them in; subs don't.</summary>
    private RenderFragment SheetTable(string title, IReadOnlyList<HolidaySheetPlayer> players, int? best) => __builder2 =>
    {
        // Builds one table of the match sheet. The position header cell is filled only when the
        // title is exactly "Starters", so a different title leaves it blank.
        __builder2.OpenElement(0, "table");
        __builder2.AddAttribute(1, "class", "fm-hm-table fm-hm-sheet");
        __builder2.OpenElement(2, "thead");
        __builder2.OpenElement(3, "tr");
        __builder2.OpenElement(4, "th");
        __builder2.AddAttribute(5, "class", "pos");
        // Compares the title string, so renaming the starters table would drop the header.
        __builder2.AddContent(6, title == "Starters" ? "Pos" : "");
        __builder2.CloseElement();
        __builder2.OpenElement(7, "th");
        __builder2.AddAttribute(8, "class", "left");
        __builder2.AddContent(9, title);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(10, "<th></th>");
        __builder2.AddMarkupContent(11, "<th>Rat</th>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.OpenElement(12, "tbody");
        foreach (var p in players)
        {
            __builder2.OpenElement(13, "tr");
            // Rows of players with no rating get the "unused" class.
            __builder2.AddAttribute(14, "class", p.RatingX100 is null ? "unused" : "");
            __builder2.OpenElement(15, "td");
            __builder2.AddAttribute(16, "class", "pos");
            __builder2.AddContent(17, p.Position);
            __builder2.CloseElement();
            __builder2.OpenElement(18, "td");
            __builder2.AddAttribute(19, "class", "left");
            // A name links to the player only when the sheet carries a UniqueId. OpenPlayer closes
            // the modal before navigating.
            if (p.UniqueId is { } uid)
            {
                __builder2.OpenElement(20, "button");
                __builder2.AddAttribute(21, "type", "button");
                __builder2.AddAttribute(22, "class", "fm-hm-link");
                __builder2.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPlayer(uid)));
                __builder2.AddContent(24, p.Name);
                __builder2.CloseElement();
            }
            else
            {
                __builder2.AddContent(25, p.Name);
            }
            __builder2.CloseElement();
            __builder2.OpenElement(26, "td");
            __builder2.AddAttribute(27, "class", "fm-hm-sheet-when");
            __builder2.AddContent(28, SubNote(p));
            __builder2.CloseElement();
            __builder2.OpenElement(29, "td");
            __builder2.AddAttribute(30, "class", "num strong");
            if (p.RatingX100 is { } r)
            {
                __builder2.OpenElement(31, "span");
                __builder2.AddAttribute(32, "class", RatingClass(r));
                // The match sheet shows one decimal, unlike the two in the squad table: 746 shows
                // as "7.5".
                __builder2.AddContent(33, (r / 100.0).ToString("0.0"));
                __builder2.CloseElement();
                // The star goes on any rating equal to the sheet's best.
                if (best == r)
                {
                    __builder2.AddMarkupContent(34, "<span class=\"fm-hm-star\" title=\"Your best rated\">&#9733;</span>");
                }
            }
            else
            {
                __builder2.AddMarkupContent(35, "<span class=\"fm-hm-sub\">–</span>");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    /// <summary>
    /// Unrated players read "Unused". For the others, the on and off minutes are joined: "On 60'",
    /// "On 60', off 85'", or "Off 70'" for a starter taken off. A starter who played throughout
    /// gets an empty string.
    /// </summary>
    private static string SubNote(HolidaySheetPlayer p) => p.RatingX100 is null ? "Unused" :
        string.Join(", ", new[]
        {
            p.OnMinute is { } on ? $"On {on}'" : null,
            p.OffMinute is { } off ? (p.OnMinute is null ? $"Off {off}'" : $"off {off}'") : null,
        }.Where(s => s != null));

    /// <summary>FM's own colour scale, so mine reads the way a player's report does.</summary>
    private static string RatingClass(int ratingX100) =>
        ratingX100 >= 750 ? "good" : ratingX100 < 630 ? "poor" : "";

    /// <summary>
    /// Closes the modal first, so it is not left open over the player page.
    /// </summary>
    private async Task OpenPlayer(long uniqueId)
    {
        // Cleared before the await, so the modal is already gone if navigation takes time.
        _sheet = null;
        await Navigation.ShowPlayerAsync(uniqueId);
    }

    // ----- my fixtures ------------------------------------------------------------

    /// <summary>
    /// The selected squad's fixtures, scrolled to the newest played one on the next render.
    /// </summary>
    private void ShowMyFixtures()
    {
        // Arms the one-off scroll in OnAfterRenderAsync along with switching tabs.
        _myFixtures = true;
        _scrollToNext = true;
    }

    /// <summary>
    /// Runs after every render, but scrolls only once per arming and only when the list exists,
    /// that is on the own-fixtures tab with a view loaded.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scrollToNext && _myFixtures && _view is not null)
        {
            // Cleared before the await so a render during the call does not scroll again.
            _scrollToNext = false;
            // Calls the page's JS function with a selector for the row marked as the anchor in
            // MyFixtures.
            await JS.InvokeVoidAsync("fmScrollIntoView", ".fm-hm-myfixtures .fm-hm-now");
        }
    }

    /// <summary>
    /// The selected squad's fixtures in one running list, grouped by month.
    /// </summary>
    private RenderFragment MyFixtures(HolidayView view)
    {
        // The club's fixtures, in date order, with KickOffOrder breaking ties on the same day.
        var mine = view.World.Fixtures.Where(f => f.IsMine)
            .OrderBy(f => f.Date).ThenBy(f => f.KickOffOrder).ToList();
        // The club's name is worked out from the fixtures themselves, and OutcomeOf and the "us"
        // class both depend on it.
        var us = OurName(mine);
        // The anchor is the last played fixture, or the first fixture when none has been played,
        // or null when the list is empty.
        var lastPlayed = mine.FindLastIndex(f => f.IsPlayed);
        var anchor = lastPlayed >= 0 ? mine[lastPlayed] : mine.FirstOrDefault();

        return __builder2 =>
        {
            __builder2.OpenElement(0, "div");
            __builder2.AddAttribute(1, "class", "fm-hm-scroll fm-hm-pad fm-hm-myfixtures");
            if (mine.Count == 0)
            {
                __builder2.AddMarkupContent(2, "<p class=\"fm-hm-message\">No fixtures in this save yet.</p>");
            }
            // GroupBy keeps keys in order of first appearance, and since the list is already in
            // date order the months come out in date order.
            foreach (var month in mine.GroupBy(f => new DateOnly(f.Date.Year, f.Date.Month, 1)))
            {
                __builder2.OpenElement(3, "h3");
                __builder2.AddAttribute(4, "class", "fm-hm-day");
                __builder2.AddContent(5, month.Key.ToString("MMMM yyyy"));
                __builder2.CloseElement();
                foreach (var fixture in month)
                {
                    var outcome = OutcomeOf(fixture, us);
                    // Reference equality marks exactly the anchor row with the class that the
                    // scroll selector targets.
                    var nowCls = ReferenceEquals(fixture, anchor) ? " fm-hm-now" : "";
                    var detail = fixture.Competition + (fixture.Note is { Length: > 0 } n ? " · " + n : "");
                    // With a sheet the row is a button that opens the modal; otherwise it is a div
                    // with the same cells.
                    var sheet = view.SheetFor(fixture);
                    if (sheet is not null)
                    {
                        __builder2.OpenElement(6, "button");
                        __builder2.AddAttribute(7, "type", "button");
                        __builder2.AddAttribute(8, "class", "fm-hm-myresult fm-hm-open" + nowCls);
                        __builder2.AddAttribute(9, "title", detail + ". Your players' ratings");
                        __builder2.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheet = (fixture, sheet)));
                        __builder2.AddContent(11, MyFixtureCells(fixture, outcome, us));
                        __builder2.CloseElement();
                    }
                    else
                    {
                        __builder2.OpenElement(12, "div");
                        __builder2.AddAttribute(13, "class", "fm-hm-myresult" + nowCls);
                        // The no-sheet tip is added after the detail when there is one.
                        __builder2.AddAttribute(14, "title", NoSheetTip(fixture) is { } tip ? detail + ". " + tip : detail);
                        __builder2.AddContent(15, MyFixtureCells(fixture, outcome, us));
                        __builder2.CloseElement();
                    }
                }
            }
            __builder2.CloseElement();
        };
    }

    /// <summary>One round's cells, shared by the report button and the plain row.</summary>
    private static RenderFragment MyFixtureCells(HolidayFixture fixture, string outcome, string? us) => __builder2 =>
    {
        __builder2.AddMarkupContent(0, "\n");
        __builder2.OpenElement(1, "span");
        __builder2.AddAttribute(2, "class", "fm-hm-dot " + outcome);
        // An empty outcome reads as not played, which also covers a score that would not parse or
        // an unknown club name.
        __builder2.AddAttribute(3, "aria-label", outcome switch { "win" => "Won", "draw" => "Drew", "loss" => "Lost", _ => "Not played yet" });
        __builder2.CloseElement();
        __builder2.AddMarkupContent(4, "\n");
        __builder2.OpenElement(5, "span");
        __builder2.AddAttribute(6, "class", "when");
        __builder2.AddContent(7, fixture.Date.ToString("ddd d MMM"));
        __builder2.OpenElement(8, "small");
        __builder2.AddContent(9, fixture.Competition);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(10, "\n");
        __builder2.OpenElement(11, "span");
        // "us" marks whichever side is the club.
        __builder2.AddAttribute(12, "class", "home " + (fixture.Home == us ? "us" : ""));
        __builder2.AddContent(13, fixture.Home);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(14, "\n");
        __builder2.OpenElement(15, "span");
        __builder2.AddAttribute(16, "class", "score");
        __builder2.AddContent(17, fixture.Score);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(18, "\n");
        __builder2.OpenElement(19, "span");
        __builder2.AddAttribute(20, "class", fixture.Away == us ? "us" : "");
        __builder2.AddContent(21, fixture.Away);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(22, "\n");
    };

    /// <summary>
    /// Which of a fixture's two names is the selected squad's: the one that runs through its
    /// fixtures most often.
    /// </summary>
    private static string? OurName(IReadOnlyList<HolidayFixture> mine) =>
        mine.SelectMany(f => new[] { f.Home, f.Away }).GroupBy(n => n)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;

    /// <summary>Win, draw or loss for one fixture judged from its kept score, or "" with none there.</summary>
    private static string OutcomeOf(HolidayFixture fixture, string? us)
    {
        // No outcome for an unplayed fixture, an unknown club name, or a score not in "home -
        // away" form.
        if (!fixture.IsPlayed || us is null || Goals(fixture.Score) is not { } goals)
            return "";
        var (homeGoals, awayGoals) = goals;
        // A level score with a shoot-out note is decided by the shoot-out.
        var penalties = Regex.Match(fixture.Note, @"^(\d+)-(\d+) on penalties$");
        // A level score with a shoot-out note is decided by the shoot-out. For example, "1 - 1"
        // with the note "4-3 on penalties" compares 4 with 3, so the away side loses. The regex is
        // anchored, so the whole note must match.
        if (homeGoals == awayGoals && penalties.Success)
            (homeGoals, awayGoals) = (int.Parse(penalties.Groups[1].Value),
                int.Parse(penalties.Groups[2].Value));
        // Orders the goals as ours and theirs by which side carries the club's name.
        var (mine, theirs) = fixture.Home == us ? (homeGoals, awayGoals) : (awayGoals, homeGoals);
        return mine > theirs ? "win" : mine < theirs ? "loss" : "draw";
    }

    /// <summary>
    /// Parses a score written with spaced hyphens. "2 - 1" gives (2, 1), while "2-1" or any text
    /// that is not a number gives null.
    /// </summary>
    private static (int Home, int Away)? Goals(string score)
    {
        var parts = score.Split(" - ");
        // Both halves must parse as int, otherwise there is no result.
        return parts.Length == 2 && int.TryParse(parts[0], out var home) && int.TryParse(parts[1], out var away)
            ? (home, away) : null;
    }

    /// <summary>
    /// The tooltip for one of our played matches that has no ratings sheet.
    /// </summary>
    private static string? NoSheetTip(HolidayFixture fixture) =>
        fixture.IsMine && fixture.IsPlayed
            ? "Football Manager kept no player ratings for this match."
            : null;

    /// <summary>
    /// Hides the banner now and stores the choice under BannerKey for later visits.
    /// </summary>
    private void DismissBanner()
    {
        _showBanner = false;
        Preferences.Default.Set(BannerKey, true);
    }

    // ----- selectors --------------------------------------------------------------

    /// <summary>
    /// The team's own competitions as a row of chips, plus every other league in a select
    /// grouped by nation.
    /// </summary>
    private RenderFragment CompetitionChips(HolidayView view, HolidayCompetition shown,
        Action<uint> pick, string otherLabel)
    {
        // Builds the selector shared by the table and fixtures panels. The club's own competitions
        // become chips, the select holds the other leagues, and pick tells the two panels apart.
        // This line collects the club's own competitions for the chips.
        var mineList = view.World.Competitions
            .Where(c => c.IsMine).ToList();

        return __builder2 =>
        {
            __builder2.OpenElement(0, "div");
            __builder2.AddAttribute(1, "class", "fm-hm-chips");
            // The chips are left out when the club has a single competition and it is the one on
            // show. Otherwise they are drawn, which gives a way back from another league.
            if (mineList.Count > 1 || !shown.IsMine)
            {
                foreach (var mine in mineList)
                {
                    __builder2.OpenElement(2, "button");
                    __builder2.AddAttribute(3, "type", "button");
                    __builder2.AddAttribute(4, "class", mine.Id == shown.Id ? "on" : "");
                    // Each chip captures its own competition and hands its Id to the panel's pick
                    // action.
                    __builder2.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pick(mine.Id)));
                    __builder2.AddContent(6, mine.Name);
                    __builder2.CloseElement();
                }
            }
            __builder2.OpenElement(7, "select");
            __builder2.AddAttribute(8, "aria-label", otherLabel);
            // The placeholder option has an empty value, so TryParse fails and choosing it picks
            // nothing.
            __builder2.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => { if (uint.TryParse(e.Value?.ToString(), out var id)) pick(id); }));
            __builder2.OpenElement(10, "option");
            // An empty value, which the onchange handler ignores.
            __builder2.AddAttribute(11, "value");
            // The placeholder reads as selected while one of the club's own competitions is shown.
            __builder2.AddAttribute(12, "selected", shown.IsMine);
            __builder2.AddContent(13, "Other leagues");
            __builder2.CloseElement();
            foreach (var nation in OtherLeaguesByNation(view))
            {
                __builder2.OpenElement(14, "optgroup");
                __builder2.AddAttribute(15, "label", nation.Key);
                foreach (var competition in nation)
                {
                    __builder2.OpenElement(16, "option");
                    __builder2.AddAttribute(17, "value", competition.Id);
                    __builder2.AddAttribute(18, "selected", competition.Id == shown.Id);
                    __builder2.AddContent(19, competition.Name);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        };
    }

    /// <summary>
    /// Picking a competition resets that panel's week, so the fixtures go back to the automatic
    /// round.
    /// </summary>
    private void PickFixtureCompetition(uint id) { _fixtureCompetition = id; _week = null; }
    /// <summary>
    /// Picking a competition resets the table to the latest week.
    /// </summary>
    private void PickCompetition(uint id) { _competition = id; _tableWeek = null; }

    /// <summary>
    /// The game week whose table is on show: the latest when nothing is picked, and the latest
    /// again if the pick lies outside this competition's weeks.
    /// </summary>
    private int? TableWeek(HolidayCompetition c)
    {
        // Falls back to latest for no pick, a negative index, or an index past this competition's
        // weeks. Six weeks picked in a league with four past weeks shows the latest.
        if (_tableWeek is not { } week || week < 0 || week >= c.PastWeeks.Count)
            return null;
        return week;
    }

    /// <summary>
    /// The tables on show, one per division: the latest, or those of the picked game week.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<HolidayTableRow>> ShownTables(HolidayCompetition c) =>
        TableWeek(c) is not { } week ? c.Tables : c.PastWeeks[week].Tables;

    /// <summary>
    /// The active sort column gets a trailing down arrow.
    /// </summary>
    private string Arrow(string column) => _sort == column ? " ↓" : "";

    /// <summary>
    /// Caps the index at the last squad so a stale _squad still selects one.
    /// </summary>
    private HolidaySquad CurrentSquad(HolidayView view) =>
        view.Squads[Math.Min(_squad, view.Squads.Count - 1)];

    /// <summary>
    /// Sorts by the chosen key, then by position group, then by name using the current culture.
    /// </summary>
    private IEnumerable<HolidaySquadPlayer> SortedSquad(HolidayView view)
    {
        var players = CurrentSquad(view).Players;
        var ordered = _sort switch
        {
            "apps" => players.OrderByDescending(p => p.Starts + p.Substitutes),
            "goals" => players.OrderByDescending(p => p.Goals),
            "assists" => players.OrderByDescending(p => p.Assists),
            "rating" => players.OrderByDescending(p => p.RatingX100 ?? -1),
            _ => players.OrderBy(_ => 0),
        };
        // The "position" key sorts on a constant, so these ThenBy steps decide its whole order.
        // For the other keys they only break ties.
        return ordered.ThenBy(p => PositionRank(p.Position)).ThenBy(p => p.Name, StringComparer.CurrentCulture);
    }

    private static int PositionRank(string position)
    {
        // The position group is the text before the first space, slash, bracket or comma.
        var init = position.IndexOfAny([' ', '/', '(', ',']);
        // "D/WB (R)" becomes "D", which is rank 1, and "AM (C)" becomes "AM", rank 5. Anything
        // unlisted ranks 7, after strikers.
        var word = init < 0 ? position : position[..init];
        return word switch
        {
            "GK" => 0, "D" => 1, "WB" => 2, "DM" => 3, "M" => 4, "AM" => 5, "ST" => 6,
            _ => 7,
        };
    }

    /// <summary>
    /// Substitute appearances appear in brackets only when there are any: "10 (3)", or just "10".
    /// </summary>
    private static string Apps(HolidaySquadPlayer p) =>
        p.Substitutes > 0 ? $"{p.Starts} ({p.Substitutes})" : p.Starts.ToString();

    /// <summary>
    /// Stored times 100 and shown with two decimals: 694 becomes "6.94". No rating shows a dash.
    /// </summary>
    private static string Rating(HolidaySquadPlayer p) =>
        p.RatingX100 is { } r ? (r / 100m).ToString("0.00") : "–";

    /// <summary>Every other league, by name within a nation, nations alphabetical, "Other" last.</summary>
    private static IEnumerable<IGrouping<string, HolidayCompetition>> OtherLeaguesByNation(HolidayView view) =>
        view.World.Competitions.Where(c => !c.IsMine && c.IsLeague && c.Tier > 0)
            .OrderBy(c => c.Name, StringComparer.CurrentCulture)
            .GroupBy(c => view.Nations.TryGetValue(c.Id, out var n) ? n : "Other")
            .OrderBy(g => g.Key == "Other")
            .ThenBy(g => g.Key, StringComparer.CurrentCulture);

    /// <summary>
    /// An Id that matches nothing, such as one from an earlier save, falls back to the first
    /// competition.
    /// </summary>
    private HolidayCompetition? Selected(HolidayView view) =>
        view.World.Competitions.FirstOrDefault(c => c.Id == _competition) ?? view.World.Competitions.FirstOrDefault();

    /// <summary>
    /// The chosen competition's fixtures grouped into rounds - by FM's round name, or by week
    /// where there is none - in date order.
    /// </summary>
    private List<FixtureRound> Rounds(HolidayView view) =>
        Visible(view)
            .GroupBy(f => f.Round.Length > 0 ? f.Round : HolidayWorldBuilder.WeekEnding(f.Date).ToString("yyyy-MM-dd"))
            .Select(g =>
            {
                // A round's main date is the date with the most fixtures, with the earliest date
                // winning a tie. Eight fixtures on one day and two the next give the first day.
                var dated = g.GroupBy(f => f.Date).OrderByDescending(d => d.Count()).ThenBy(d => d.Key)
                    .First().Key;
                // The round number comes from the group's first fixture, and rounds sort by main
                // date, then number.
                return new FixtureRound(g.Key, g.First().RoundNumber, dated, [.. g]);
            })
            .OrderBy(r => r.Date).ThenBy(r => r.Number)
            .ToList();

    /// <summary>The competition the fixtures panel is showing - its own selector.</summary>
    private HolidayCompetition? FixtureCompetition(HolidayView view) =>
        view.World.Competitions.FirstOrDefault(c => c.Id == _fixtureCompetition) ??
        view.World.Competitions.FirstOrDefault();

    /// <summary>
    /// One round of fixtures; its span leaves out strays more than three days from the round's
    /// main date.
    /// </summary>
    private sealed record FixtureRound(string Key, int Number, DateOnly Date, IReadOnlyList<HolidayFixture> Fixtures)
    {
        /// <summary>
        /// The span counts only fixtures within three days of the main date, so a fixture moved
        /// weeks away does not stretch the label. The main date's own fixtures always qualify, so
        /// Min and Max have at least one value.
        /// </summary>
        public DateOnly First => Fixtures.Where(f => Math.Abs(f.Date.DayNumber - Date.DayNumber) <= 3)
            .Min(f => f.Date);
        public DateOnly Last => Fixtures.Where(f => Math.Abs(f.Date.DayNumber - Date.DayNumber) <= 3)
            .Max(f => f.Date);
    }

    /// <summary>
    /// Fixtures of the fixtures panel's competition, or none when the save has no competitions.
    /// </summary>
    private IEnumerable<HolidayFixture> Visible(HolidayView view) =>
        FixtureCompetition(view) is { } selected
            ? view.World.Fixtures.Where(f => f.CompetitionId == selected.Id)
            : [];

    /// <summary>
    /// Picks the round on show in the fixtures panel.
    /// </summary>
    private int CurrentRound(HolidayView view, List<FixtureRound> rounds)
    {
        if (rounds.Count == 0) return 0;
        if (_week is { } chosen)
            return Math.Clamp(chosen, 0, rounds.Count - 1);
        // Without a choice, the last round with any played fixture is used.
        var played = rounds.FindLastIndex(r => r.Fixtures.Any(f => f.IsPlayed));
        if (played >= 0)
            return played;
        // If nothing has been played, the last round dated on or before the game date is used.
        // FindLastIndex returns -1 when none qualify, which Math.Max turns into 0, and with no
        // game date the first round is used.
        return view.GameDate is { } today ? Math.Max(rounds.FindLastIndex(r => r.Date <= today), 0) : 0;
    }

    /// <summary>
    /// Builds the label between the round arrows. A one-day round shows its weekday and date, a
    /// longer one shows "first to last", and a positive number adds a "Round N ·" prefix.
    /// </summary>
    private static string RoundLabel(List<FixtureRound> rounds, int index)
    {
        if (rounds.Count == 0) return "";
        var r = rounds[index];
        // First and Last come from FixtureRound's three-day window around the main date.
        var span = r.First == r.Last ? $"{r.Last:ddd d MMM}" : $"{r.First:d MMM} to {r.Last:d MMM}";
        return r.Number > 0 ? $"Round {r.Number} · {span}" : span;
    }

    /// <summary>
    /// The same span format as RoundLabel, prefixed with the game week number.
    /// </summary>
    private static string GameWeekLabel(HolidayWeekTable week) =>
        $"Game week {week.Number} · " + (week.First == week.Last ? $"{week.Last:ddd d MMM}" : $"{week.First:d MMM} to {week.Last:d MMM}");

    /// <summary>
    /// 11, 12 and 13, and also 111 to 113, take "th". Otherwise the last digit decides: 21 gives
    /// "21st" and 102 gives "102nd".
    /// </summary>
    private static string Ordinal(int n) =>
        n % 100 is 11 or 12 or 13 ? $"{n}th" : n + (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };

    /// <summary>
    /// Used as the chart's accessible label. It names the first and latest positions.
    /// </summary>
    private static string ChartSummary(HolidayCompetition c) =>
        $"Your league position by game week, from {Ordinal(c.PositionHistory[0].Position)} to {Ordinal(c.PositionHistory[^1].Position)}.";

    /// <summary>
    /// Horizontal reference lines for the chart: 1st and last always, and the quarters between.
    /// </summary>
    private static IEnumerable<int> Gridlines(int teams)
    {
        // Always starts with place 1. The quarter marks that follow use integer division.
        yield return 1;
        // Quarters of 1 or less are dropped and repeats removed. For 20 clubs the lines are 1, 5,
        // 10, 15, 20; for 6 clubs they are 1, 3, 4, 6.
        foreach (var step in new[] { teams / 4, teams / 2, 3 * teams / 4 }.Where(s => s > 1).Distinct())
            yield return step;
        // Always ends with the last place.
        yield return teams;
    }

    /// <summary>
    /// The chart's coordinates: x from 30 to 620 across the weeks, y from 14 downwards by place.
    /// </summary>
    private static string X(int index, int count) =>
        (30 + index * 590.0 / Math.Max(1, count - 1)).ToString("0.0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Place 1 maps to y = 14 and the last place to 114. With 20 clubs, place 11 maps to 14 + 10 ×
    /// 100 / 19 ≈ 66.6. The invariant culture keeps a "." decimal point in the SVG under any
    /// locale.
    /// </summary>
    private static string Y(int position, int teams) =>
        (14 + (position - 1) * 100.0 / Math.Max(1, teams - 1)).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The Y axis labels' own coordinates, 4 units below their line.
    /// </summary>
    private static string LabelY(int position, int teams) =>
        (18 + (position - 1) * 100.0 / Math.Max(1, teams - 1)).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Joins "x,y" pairs with spaces for the polyline. X spreads the points evenly from 30 to 620,
    /// so three points fall at 30.0, 325.0 and 620.0.
    /// </summary>
    private static string ChartPoints(HolidayCompetition c, int teams) =>
        string.Join(' ', c.PositionHistory.Select((p, i) => X(i, c.PositionHistory.Count) + "," + Y(p.Position, teams)));
}
