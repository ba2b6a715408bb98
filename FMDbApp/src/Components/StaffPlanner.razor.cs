/*
 * Renders the staff planner page and keeps it in step with a shared view model: one table per
 * department with a row per role showing the best holder, Role CA, league rank, contracts due and
 * the top shortlist target. Almost all data comes from the injected view model, while the
 * component only holds which popup is open and whether loading has finished. Initialisation
 * subscribes to view-model, non-cheat-mode, page-appearing and database-updated events, then loads
 * once. Later events reload through RefreshAsync, and Dispose removes each subscription and
 * reports the page gone.
 */
namespace FMDbApp.Components
{
    using global::IxreVia.Contracts;
    using global::IxreVia.Contracts.Staff;
    using global::IxreVia.Contracts.Import;
    using global::IxreVia.ViewModels.Staff;
    using FMDbApp.Services;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Radzen;
    using Radzen.Blazor;

    /// <summary>
    /// Staff Planner: one row per backroom role with the best holder's contract, the role's
    /// Role CA and where it stands among the league's clubs that have one.
    /// </summary>
    public class StaffPlanner : ComponentBase, IDisposable
    {
        [Inject] private NonCheatMode NonCheatMode { get; set; } = null!;
        [Inject] private Services.Pass.PassPromptService Pass { get; set; } = null!;
        [Inject] private SaveWatchService SaveWatch { get; set; } = null!;
        [Inject] private PlayerDatabaseService Database { get; set; } = null!;
        [Inject] private PluginSetupDialogService PluginSetup { get; set; } = null!;
        [Inject] private StaffNavigationService Navigation { get; set; } = null!;
        [Inject] private StaffPlannerReadyService Ready { get; set; } = null!;
        [Inject] private SaveInfoDialogService SaveInfo { get; set; } = null!;
        /// <summary>
        /// Holds every value the table shows (departments, roles, shortlist, league figures), so
        /// rows and popups all read and write the same instance, and the popups receive it as their
        /// Planner parameter.
        /// </summary>
        [Inject] private StaffPlannerViewModel Vm { get; set; } = null!;

        /// <summary>
        /// Set in a finally block after the first load attempt, whether it succeeded or threw. It
        /// gates the empty-club note, the one-time ready notice and refreshes triggered by events.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Makes NotifyReady fire at most once for this component instance, on the first render
        /// after loading completes.
        /// </summary>
        private bool _announcedReady;

        // Popups that stand outside the table: the role whose dialog is open, the shortlist,
        // the person the info dialog shows.
        private string? _openRole;
        private bool _showShortlist;
        /// <summary>
        /// Set by the row and target info buttons and by both popups' OnShowStaff callbacks. Null
        /// hides the info popup.
        /// </summary>
        private StaffRow? _info;

        /// <summary>
        /// A count of 0 gives plain "Shortlist". A count of 3 gives "Shortlist (3)".
        /// </summary>
        private string ShortlistButtonText => Vm.ShortlistCount != 0 ? $"Shortlist ({Vm.ShortlistCount})" : "Shortlist";

        /// <summary>
        /// The constant sequence numbers identify source positions for Blazor's diffing, so each
        /// must stay unique within this method. Loop bodies deliberately reuse the same numbers on
        /// every iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fm-page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "fm-head");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "fm-head-row");
            builder.AddMarkupContent(6, "<h1>Staff Planner</h1>\n            ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "fm-head-chrome");
            builder.OpenComponent<PendingChangesPill>(9);
            builder.CloseComponent();
            // The save pill appears only when the view model has a non-empty save name. It opens
            // the save-info dialog.
            if (Vm.SaveName.Length > 0)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "fm-save-pill");
                builder.AddAttribute(13, "title", "About this save");
                // An EventCallback created with this component as receiver re-renders it after the
                // handler's task completes, which is why the lambdas below that only set fields
                // need no StateHasChanged call.
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveInfo.ShowAsync()));
                builder.AddMarkupContent(15, "<span class=\"fm-save-dot\"></span>");
                builder.AddContent(16, Vm.SaveName);
                builder.CloseElement();
            }

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "fm-gear");
            builder.AddAttribute(20, "title", "Football Manager and in-game faces");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PluginSetup.ShowAsync()));
            builder.AddContent(22, "\uEB40");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n\n    ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "fm-app");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "fm-filter-panel");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "fm-apply-row");
            // The club name and side switcher appear only when a club is loaded. The switcher
            // needs more than one squad, since a single side leaves nothing to choose.
            if (Vm.HasClub)
            {
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "fm-sp-club");
                builder.AddContent(32, Vm.ClubName);
                builder.CloseElement();
                if (Vm.Squads.Count > 1)
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "fm-sp-horizons");
                    builder.AddAttribute(35, "title", "Which side's backroom to plan. The league comparison follows: each club's same side.");
                    foreach (var squad in Vm.Squads)
                    {
                        builder.OpenElement(36, "button");
                        builder.AddAttribute(37, "type", "button");
                        // Only the side matching SelectedSide gets the "on" class. Every other
                        // button gets a trailing space and no modifier.
                        builder.AddAttribute(38, "class", "fm-sp-horizon " + (Vm.SelectedSide == squad.Side ? "on" : ""));
                        // Each foreach iteration has its own squad variable, so every button's
                        // closure selects its own side.
                        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vm.SelectSide(squad.Side); }));
                        builder.AddContent(40, squad.Name);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "fm-apply-actions");
            // The spinner is indeterminate and shows only while the view model reports itself
            // busy. It sits beside the action buttons rather than replacing the table.
            if (Vm.IsBusy)
            {
                builder.OpenComponent<RadzenProgressBarCircular>(43);
                builder.AddComponentParameter(44, "ShowValue", false);
                builder.AddComponentParameter(45, "Mode", ProgressBarMode.Indeterminate);
                builder.AddComponentParameter(46, "Size", ProgressBarCircularSize.ExtraSmall);
                builder.CloseComponent();
            }

            // The shortlist button is hidden without a club, but staff search stays available
            // either way.
            if (Vm.HasClub)
            {
                builder.OpenComponent<RadzenButton>(47);
                builder.AddComponentParameter(48, "Text", ShortlistButtonText);
                builder.AddComponentParameter(49, "Icon", "star");
                builder.AddComponentParameter(50, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showShortlist = true; }));
                builder.AddComponentParameter(51, "ButtonStyle", ButtonStyle.Light);
                builder.AddComponentParameter(52, "title", "Order your targets for each role, mark the ones you mean to sign, take people off");
                builder.CloseComponent();
            }

            builder.OpenComponent<RadzenButton>(53);
            builder.AddComponentParameter(54, "Text", "Staff search");
            builder.AddComponentParameter(55, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.ShowSearchAsync()));
            builder.AddComponentParameter(56, "ButtonStyle", ButtonStyle.Light);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Before loading completes this test is false, so the first render falls through to
            // the table branch and draws whatever the view model holds. The status note replaces
            // the table only after a finished load found no club.
            if (_loaded && !Vm.HasClub)
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "fm-empty-note");
                builder.AddContent(59, Vm.StatusLine);
                builder.CloseElement();
            }
            else
            {
                // The projection banner wins over the error. The error banner shows only when
                // ProjectionSeasons is 0 or less and ProjectionError is non-null. For example, 1
                // renders "Projected 1 season ahead" and 3 renders "Projected 3 seasons ahead".
                if (Vm.ProjectionSeasons > 0)
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "fm-sp-banner");
                    builder.AddContent(62, "Projected ");
                    builder.AddContent(63, Vm.ProjectionSeasons);
                    builder.AddContent(64, " season");
                    builder.AddContent(65, Vm.ProjectionSeasons == 1 ? "" : "s");
                    builder.AddContent(66, " ahead");
                    builder.CloseElement();
                }
                else if (Vm.ProjectionError is { } error)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "fm-sp-banner fm-sp-banner--warn");
                    builder.AddContent(69, error);
                    builder.CloseElement();
                }

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "fm-sp-body");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "fm-sp-main");
                foreach (var department in Vm.Departments)
                {
                    builder.OpenElement(74, "section");
                    builder.AddAttribute(75, "class", "fm-sp-dept");
                    builder.OpenElement(76, "h2");
                    builder.AddAttribute(77, "class", "fm-sp-dept-title");
                    builder.AddContent(78, department.Department.Label);
                    builder.CloseElement();

                    // The coverage strip is drawn only under the department whose key is exactly
                    // "Coaching", and only when the view model produced at least one area.
                    if (department.Department.Key == "Coaching" && Vm.Coverage.Count > 0)
                    {
                        builder.OpenElement(79, "div");
                        builder.AddAttribute(80, "class", "fm-sp-coverage");
                        builder.AddAttribute(81, "title", "A suggestion: one area per coach, the weakest area as strong as it can be. FM26 star model. Assign in FM under Training > Coaches; the app never writes training.");
                        foreach (var area in Vm.Coverage)
                        {
                            builder.OpenElement(82, "div");
                            // An area with no coach is marked empty. A coach under 3 stars is
                            // marked weak. Anything from 3 stars up gets no modifier.
                            builder.AddAttribute(83, "class", "fm-sp-area " + (area.Coach == null ? "fm-sp-area--empty" : area.Stars < 3d ? "fm-sp-area--weak" : ""));
                            builder.OpenElement(84, "span");
                            builder.AddAttribute(85, "class", "fm-flabel");
                            builder.AddContent(86, area.Label);
                            builder.CloseElement();
                            builder.AddMarkupContent(87, "\n                                            ");
                            builder.OpenElement(88, "span");
                            builder.AddAttribute(89, "class", "fm-sp-area-stars");
                            // The "0.#" format keeps at most one decimal: 2.5 shows "2.5★", 3.0
                            // shows "3★" and 2.46 shows "2.5★". With no coach a dash is shown
                            // instead.
                            builder.AddContent(90, area.Coach == null ? "—" : $"{area.Stars:0.#}★");
                            builder.CloseElement();
                            builder.AddMarkupContent(91, "\n                                            ");
                            builder.OpenElement(92, "span");
                            builder.AddAttribute(93, "class", "fm-filter-note");
                            builder.AddContent(94, area.Coach?.Name ?? "nobody");
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }

                    // Static header row whose eight spans line up with the eight cells each role
                    // row emits below: role, best, Role CA, league rank, contracts, top target,
                    // would-rank, and the Find better action.
                    builder.AddMarkupContent(95, "<div class=\"fm-sp-row fm-sp-row--head\"><span>Role</span>\n                                <span>Best</span>\n                                <span title=\"Role CA: the CA FM gives him for the job\">Role CA</span>\n                                <span title=\"Where the side's best holder ranks among the league's clubs that have one on the same side\">League</span>\n                                <span title=\"Kept staff: red within a year, amber within two. The rest in grey, ignored on the hub.\">Contracts</span>\n                                <span class=\"fm-sp-sep\" title=\"Your top target for the role: the first in your shortlist's order for this side\">Top target</span>\n                                <span title=\"Where your top target's Role CA would rank among the league's best on the same side\">Would rank</span>\n                                <span></span></div>");

                    foreach (var role in department.Roles)
                    {
                        // Kept holders are split by urgency, with 2 shown as "< 1 yr" and 1 as "<
                        // 2 yrs". Holders not kept, at either urgency above zero, go to one grey
                        // ignored group instead.
                        var dueSoon = role.Holders.Where(h => Vm.ContractUrgency(h) == 2 && Vm.IsKept(h.StaffId)).ToList();
                        var dueNext = role.Holders.Where(h => Vm.ContractUrgency(h) == 1 && Vm.IsKept(h.StaffId)).ToList();
                        var ignored = role.Holders.Where(h => Vm.ContractUrgency(h) > 0 && !Vm.IsKept(h.StaffId)).ToList();

                        builder.OpenElement(96, "div");
                        builder.AddAttribute(97, "class", "fm-sp-row");
                        // Clicking anywhere on the row opens the role popup. Inner buttons that
                        // must not do this stop click propagation.
                        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _openRole = role.Role.Key; }));
                        builder.AddAttribute(99, "title", "Details: your staff, targets and the league");

                        builder.OpenElement(100, "span");
                        builder.AddAttribute(101, "class", "fm-sp-role");
                        builder.AddContent(102, role.Role.Label);
                        builder.CloseElement();
                        builder.AddMarkupContent(103, "\n                                    ");

                        builder.OpenElement(104, "span");
                        builder.AddAttribute(105, "class", "fm-sp-person");
                        builder.OpenElement(106, "span");
                        // BestContractClass colours the best holder's name by contract urgency,
                        // but only when he is kept.
                        builder.AddAttribute(107, "class", "fm-sp-best " + BestContractClass(role));
                        builder.AddContent(108, role.Best?.Name ?? "—");
                        builder.CloseElement();
                        // Copied into a local so the info and keep closures below bind to this
                        // row's best holder.
                        var best = role.Best;
                        if (best != null)
                        {
                            builder.OpenElement(109, "button");
                            builder.AddAttribute(110, "type", "button");
                            builder.AddAttribute(111, "class", "fm-staff-info");
                            builder.AddAttribute(112, "title", best.Name + ": attributes, personality and contract");
                            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _info = best; }));
                            // Stops the click bubbling to the row, so opening the info popup does
                            // not also open the role popup.
                            builder.AddEventStopPropagationAttribute(114, "onclick", true);
                            builder.AddContent(115, "ⓘ");
                            builder.CloseElement();
                            builder.AddMarkupContent(116, "\n                                            ");
                            builder.OpenComponent<KeepButton>(117);
                            builder.AddComponentParameter(118, "Kept", Vm.IsKept(best.StaffId));
                            builder.AddComponentParameter(119, "Name", best.Name);
                            // After the keep flag is stored, SetKeptAsync re-renders, and the
                            // contract buckets above are recomputed on that render because they
                            // read IsKept.
                            builder.AddComponentParameter(120, "OnToggle", EventCallback.Factory.Create<bool>(this, (bool kept) => SetKeptAsync(best.StaffId, kept)));
                            builder.CloseComponent();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(121, "\n                                    ");

                        builder.OpenElement(122, "span");
                        // The best holder's Role CA comes from JobRoleCa, and both the colour
                        // class and the text handle a missing best through the null-conditional.
                        builder.AddAttribute(123, "class", "fm-sp-ca " + StaffStyles.RoleCaClass(role.Best?.JobRoleCa));
                        builder.AddContent(124, Vm.RoleCaText(role.Best?.JobRoleCa));
                        builder.AddContent(125, Vm.Delta(role.Best, r => r.JobRoleCa));
                        builder.CloseElement();
                        builder.AddMarkupContent(126, "\n                                    ");

                        builder.OpenElement(127, "span");
                        // The league rank badge is rendered only when the view model produced rank
                        // text. Otherwise the cell stays an empty span so the columns still line
                        // up.
                        if (role.RankText.Length > 0)
                        {
                            builder.OpenElement(128, "span");
                            builder.AddAttribute(129, "class", "fm-sp-rank " + RankClass(role));
                            builder.AddAttribute(130, "title", RankTitle(role));
                            builder.AddContent(131, role.RankText);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(132, "\n                                    ");

                        builder.OpenElement(133, "span");
                        builder.AddAttribute(134, "class", "fm-sp-contracts");
                        if (dueSoon.Count > 0)
                        {
                            builder.OpenElement(135, "span");
                            builder.AddAttribute(136, "class", "fm-sp-due fm-sp-due--soon");
                            builder.AddAttribute(137, "title", ContractTitle(dueSoon));
                            builder.AddContent(138, dueSoon.Count);
                            builder.AddContent(139, " < 1 yr");
                            builder.CloseElement();
                        }

                        if (dueNext.Count > 0)
                        {
                            builder.OpenElement(140, "span");
                            builder.AddAttribute(141, "class", "fm-sp-due fm-sp-due--next");
                            builder.AddAttribute(142, "title", ContractTitle(dueNext));
                            builder.AddContent(143, dueNext.Count);
                            builder.AddContent(144, " < 2 yrs");
                            builder.CloseElement();
                        }

                        // When the ignored group mixes urgencies, the label uses the wider window:
                        // holders at urgency 2 and 1 together show "2 < 2 yrs". Only when none is
                        // at urgency 1 does it read "< 1 yr".
                        if (ignored.Count > 0)
                        {
                            builder.OpenElement(145, "span");
                            builder.AddAttribute(146, "class", "fm-sp-due fm-sp-due--ignored");
                            // The tooltip lists each ignored holder's expiry, then explains that
                            // marking Keep moves him into the counted groups.
                            builder.AddAttribute(147, "title", ContractTitle(ignored) + "\nNot kept: ignored on the hub. Mark Keep to count them.");
                            builder.AddContent(148, ignored.Count);
                            builder.AddContent(149, " < ");
                            builder.AddContent(150, ignored.Any(h => Vm.ContractUrgency(h) == 1) ? "2 yrs" : "1 yr");
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(151, "\n                                    ");

                        builder.OpenElement(152, "span");
                        builder.AddAttribute(153, "class", "fm-sp-person fm-sp-sep");
                        // TopTarget drives this cell, and there are three cases: a top target,
                        // shortlisted targets without a top one, or nothing shortlisted.
                        var top = role.TopTarget;
                        if (top != null)
                        {
                            builder.OpenElement(154, "span");
                            builder.AddAttribute(155, "class", "fm-sp-target");
                            builder.AddAttribute(156, "title", TargetTitle(top, role));
                            builder.AddContent(157, top.Name);
                            builder.CloseElement();
                            builder.AddMarkupContent(158, "\n                                            ");
                            builder.OpenElement(159, "span");
                            // Unlike the best holder, the target's Role CA is read through
                            // StaffColumns.Value using the role's column, and the same value feeds
                            // the class, the text and the delta.
                            builder.AddAttribute(160, "class", "fm-sp-target-ca " + StaffStyles.RoleCaClass(StaffColumns.Value(top, role.Role.Column)));
                            builder.AddContent(161, Vm.RoleCaText(StaffColumns.Value(top, role.Role.Column)));
                            builder.AddContent(162, Vm.Delta(top, r => (int?)StaffColumns.Value(r, role.Role.Column)));
                            builder.CloseElement();
                            builder.AddMarkupContent(163, "\n                                            ");
                            builder.OpenElement(164, "button");
                            builder.AddAttribute(165, "type", "button");
                            builder.AddAttribute(166, "class", "fm-staff-info");
                            builder.AddAttribute(167, "title", top.Name + ": attributes, personality and contract");
                            builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _info = top; }));
                            builder.AddEventStopPropagationAttribute(169, "onclick", true);
                            builder.AddContent(170, "ⓘ");
                            builder.CloseElement();
                            // With three targets the note shows "+2", and its tooltip lists the
                            // other targets one per line.
                            if (role.Targets.Count > 1)
                            {
                                builder.OpenElement(171, "span");
                                builder.AddAttribute(172, "class", "fm-filter-note");
                                builder.AddAttribute(173, "title", string.Join("\n", role.OtherTargets.Select(t => TargetTitle(t, role))));
                                builder.AddContent(174, "+");
                                builder.AddContent(175, role.Targets.Count - 1);
                                builder.CloseElement();
                            }
                        }
                        else if (role.Targets.Count > 0)
                        {
                            builder.OpenElement(176, "span");
                            builder.AddAttribute(177, "class", "fm-filter-note");
                            builder.AddAttribute(178, "title", "None marked active. Mark one in the Shortlist to make him your top target.\n" +
                                                           string.Join("\n", role.Targets.Select(t => TargetTitle(t, role))));
                            builder.AddMarkupContent(179, "— (");
                            builder.AddContent(180, role.Targets.Count);
                            builder.AddContent(181, " shortlisted)");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(182, "<span class=\"fm-filter-note\">—</span>");
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(183, "\n                                    ");

                        builder.OpenElement(184, "span");
                        // The would-rank badge shows only when TopTargetRank has a value. The
                        // pair's two items go to Third, which chooses the colour modifier.
                        if (role.TopTargetRank is { } wouldRank)
                        {
                            builder.OpenElement(185, "span");
                            builder.AddAttribute(186, "class", "fm-sp-rank fm-sp-rank--" + StaffPlannerRoleView.Third(wouldRank.Item1, wouldRank.Item2));
                            builder.AddAttribute(187, "title", $"{role.TopTarget.Name} would rank {role.TopTargetRankText} in {Vm.LeagueName} for this side");
                            builder.AddContent(188, role.TopTargetRankText);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(189, "\n                                    ");

                        builder.OpenElement(190, "span");
                        // This wrapper stops propagation so pressing Find better does not also
                        // open the role popup through the row click.
                        builder.AddEventStopPropagationAttribute(191, "onclick", true);
                        builder.OpenComponent<RadzenButton>(192);
                        builder.AddComponentParameter(193, "Text", "Find better");
                        builder.AddComponentParameter(194, "Size", ButtonSize.ExtraSmall);
                        builder.AddComponentParameter(195, "ButtonStyle", ButtonStyle.Light);
                        builder.AddComponentParameter(196, "title", "Opens the staff search for " + role.Role.Label + "s with a higher Role CA than your best, within reach");
                        // The role key is captured per iteration, so each button prepares the
                        // search for its own role.
                        builder.AddComponentParameter(197, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => FindBetterAsync(role.Role.Key)));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "fm-statusbar");
            // The status bar is drawn in every state, including the empty-club case where the same
            // status line also appears as the note above.
            builder.AddContent(200, Vm.StatusLine);
            builder.CloseElement();
            builder.CloseElement();

            // Popups are rendered after the page body and read the same view model. The info popup
            // comes last, so it can open from either of the other popups while they stay open.
            if (_openRole is { } openRole)
            {
                builder.OpenComponent<StaffRolePopup>(201);
                builder.AddComponentParameter(202, "Planner", Vm);
                builder.AddComponentParameter(203, "RoleKey", openRole);
                builder.AddComponentParameter(204, "OnClose", EventCallback.Factory.Create(this, () => { _openRole = null; }));
                // Find better from inside the popup goes through FindBetterAsync, which closes
                // this popup before the search is shown.
                builder.AddComponentParameter(205, "OnFindBetter", EventCallback.Factory.Create<string>(this, FindBetterAsync));
                // Popup edits change view-model state shown in the table, so the popups call back
                // to re-render the page.
                builder.AddComponentParameter(206, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                builder.AddComponentParameter(207, "OnShowStaff", EventCallback.Factory.Create<StaffRow>(this, (StaffRow row) => { _info = row; }));
                builder.CloseComponent();
            }

            if (_showShortlist)
            {
                builder.OpenComponent<StaffShortlistPopup>(208);
                builder.AddComponentParameter(209, "Planner", Vm);
                builder.AddComponentParameter(210, "OnClose", EventCallback.Factory.Create(this, () => { _showShortlist = false; }));
                builder.AddComponentParameter(211, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                builder.AddComponentParameter(212, "OnShowStaff", EventCallback.Factory.Create<StaffRow>(this, (StaffRow row) => { _info = row; }));
                builder.CloseComponent();
            }

            if (_info is { } info)
            {
                builder.OpenComponent<StaffInfoPopup>(213);
                builder.AddComponentParameter(214, "Row", info);
                builder.AddComponentParameter(215, "GameDate", Vm.GameDate);
                builder.AddComponentParameter(216, "OnClose", EventCallback.Factory.Create(this, () => { _info = null; }));
                // Projection is offered in the info popup only when the page is not already
                // projecting. Otherwise the popup gets the same "Projected N season(s) ahead" note
                // as the banner.
                builder.AddComponentParameter(217, "AllowProjection", Vm.ProjectionSeasons == 0);
                builder.AddComponentParameter(218, "Note", Vm.ProjectionSeasons > 0
                    ? $"Projected {Vm.ProjectionSeasons} season{(Vm.ProjectionSeasons == 1 ? "" : "s")} ahead"
                    : null);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Subscribing to PropertyChanged before the load means view-model changes made during
        /// loading already trigger renders. The non-cheat figures are assigned before the load, and
        /// the loading notice is sent before any data is requested.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Vm.PropertyChanged += OnViewModelChanged;
            Vm.Figures = await NonCheatMode.FiguresAsync();
            NonCheatMode.Changed += OnNonCheatChanged;
            Ready.Appearing += OnPageAppearing;
            SaveWatch.DatabaseUpdated += OnDatabaseUpdated;
            Ready.NotifyLoading();
            try
            {
                // If this throws, the finally block still marks the page loaded, so the ready
                // notice and later refreshes are not blocked forever.
                await LoadAsync();
            }
            finally
            {
                _loaded = true;
            }
        }

        /// <summary>
        /// Initial loading and every refresh share this single path into the view model.
        /// </summary>
        private async Task LoadAsync() => await Vm.LoadAsync();

        /// <summary>
        /// Blazor renders once while OnInitializedAsync is still awaiting, so the ready notice
        /// waits for the first render after _loaded turns true, whatever firstRender says.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (!_loaded || _announcedReady)
            {
                return;
            }

            _announcedReady = true;
            Ready.NotifyReady();
        }

        /// <summary>
        /// The role popup is cleared first so it is gone when the search opens. The view model is
        /// prepared for the role before the search is shown.
        /// </summary>
        private async Task FindBetterAsync(string roleKey)
        {
            _openRole = null;
            await Vm.PrepareFindBetterAsync(roleKey);
            await Navigation.ShowSearchAsync();
        }

        /// <summary>
        /// A null best, or a kept urgency other than 1 or 2, yields no class. Urgency 1 maps to
        /// "next" and 2 to "soon", matching the contract badges.
        /// </summary>
        private string BestContractClass(StaffPlannerRoleView role)
            => role.Best is { } best ? Vm.KeptUrgency(best) switch { 1 => "fm-contract--next", 2 => "fm-contract--soon", _ => "" } : "";

        /// <summary>
        /// The explicit re-render covers the case where the change comes from a child callback and
        /// the table's kept-based groups must be redrawn at once.
        /// </summary>
        private async Task SetKeptAsync(long staffId, bool kept)
        {
            await Vm.SetKeptAsync(staffId, kept);
            StateHasChanged();
        }

        /// <summary>
        /// Builds one tooltip line per holder in the form "Name: to " followed by the contract
        /// expiry value.
        /// </summary>
        private static string ContractTitle(IEnumerable<StaffRow> rows)
            => string.Join("\n", rows.Select(r => r.Name + ": to " + r.ContractExpiryDate));

        /// <summary>Where the team sits in the league on this role, for the tooltip.</summary>
        private string RankTitle(StaffPlannerRoleView role)
        {
            // Without a median there is nothing to compare, so the badge gets no tooltip.
            if (role.LeagueMedianRoleCa is not { } median)
            {
                return "";
            }

            // The first League entry is treated as the leader. With an empty list it is null, so
            // RoleCaText receives null and the club name interpolates as empty.
            var leader = role.League.FirstOrDefault();
            // Math.Round defaults to rounding halves to even, so a median of 102.5 becomes 102 and
            // 103.5 becomes 104 before formatting.
            return $"The {Vm.LeagueName} median best is {Vm.RoleCaText((int?)Math.Round(median))}; the best is " +
                   $"{Vm.RoleCaText(leader?.BestRoleCa)} ({leader?.ClubName}).";
        }

        /// <summary>The third of the ranked clubs the team falls in: top, middle or bottom.</summary>
        private static string RankClass(StaffPlannerRoleView role)
        {
            // A missing rank or zero ranked clubs gives no class, which also guards the division
            // below against zero.
            if (role.Rank is not { } rank || role.RankedClubs == 0)
            {
                return "";
            }

            var fraction = (double)rank / role.RankedClubs;
            // With 12 ranked clubs, rank 3 gives 0.25 (top), rank 6 gives 0.5 (mid) and rank 9
            // gives 0.75 (low). Boundaries are inclusive toward the better third.
            return fraction <= 1.0 / 3.0 ? "fm-sp-rank--top" : fraction <= 2.0 / 3.0 ? "fm-sp-rank--mid" : "fm-sp-rank--low";
        }

        private string TargetTitle(StaffRow target, StaffPlannerRoleView role)
        {
            // The "your best" comparison is appended only when the role's best holder has a
            // JobRoleCa value.
            var comparison = role.Best?.JobRoleCa is { } value ? $" (your best {Vm.RoleCaText(value)})" : "";
            // A target with no club reads "no contract". In non-cheat mode the "Role CA " prefix
            // is dropped and only the formatted figure remains.
            return $"{target.Name}, {target.Age}, {target.ClubName ?? "no contract"}: " +
                   $"{(Vm.IsNonCheat ? "" : "Role CA ")}{Vm.RoleCaText(StaffColumns.Value(target, role.Role.Column))} as {role.Role.Label}{comparison}";
        }

        /// <summary>
        /// InvokeAsync moves the re-render onto the component's dispatcher, since the event may be
        /// raised from another context. The returned task is not awaited.
        /// </summary>
        private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Figures are fetched again before re-rendering, so every Role CA text reflects the new
        /// mode.
        /// </summary>
        private void OnNonCheatChanged()
            => InvokeAsync(async () =>
            {
                Vm.Figures = await NonCheatMode.FiguresAsync();
                StateHasChanged();
            });

        /// <summary>
        /// A page reappearance reloads the data, and the task is discarded so the event handler
        /// does not block.
        /// </summary>
        private void OnPageAppearing(object? sender, EventArgs e) => _ = InvokeAsync(RefreshAsync);

        /// <summary>
        /// The build outcome is ignored. Any database update triggers the same full reload as a
        /// page reappearance.
        /// </summary>
        private void OnDatabaseUpdated(BuildOutcome outcome) => _ = InvokeAsync(RefreshAsync);

        private async Task RefreshAsync()
        {
            // Events that arrive before the first load has finished are dropped, so they cannot
            // start a second load alongside it.
            if (!_loaded)
            {
                return;
            }

            await LoadAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Each handler added in OnInitializedAsync is removed here, so the services stop calling
        /// into this instance. NotifyGone closes the loading and ready notices sent earlier.
        /// </summary>
        public void Dispose()
        {
            Vm.PropertyChanged -= OnViewModelChanged;
            NonCheatMode.Changed -= OnNonCheatChanged;
            Ready.Appearing -= OnPageAppearing;
            SaveWatch.DatabaseUpdated -= OnDatabaseUpdated;
            Ready.NotifyGone();
        }
    }
}
