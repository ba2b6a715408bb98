/*
 * Hand-builds a modal dialog in BuildRenderTree. It has a backdrop whose click closes it, a header
 * with the role title, a body built from the planner's view of one role, and a footer with
 * buttons. All data comes from the Planner parameter, looked up by RoleKey on each render. The
 * component keeps no state of its own, so every render reads the planner's current kept,
 * shortlisted and active sets. The keep toggle, the active checkbox and the remove button each
 * await a planner write and then raise OnChanged so the host can refresh. Close, Find better and
 * the ⓘ buttons hand straight off to the host's callbacks.
 */
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

// The staff side of the role browser's popup: one role, the club's holders, the
// shortlisted targets and the best holder at each club in the league, with buttons to
// keep holders, mark targets active or strike them off. OnFindBetter opens the staff
// search for the role; Close is the dialog's button, and clicking the backdrop closes too.
public class StaffRolePopup : ComponentBase
{
    // The tooltip on the cap notes.
    private const string CapTitle =
        "Hired into a job whose Role CA is above his CA, a member of staff's CA climbs most of the way there within a season or two, " +
        "but never past his PA (ten-season saves, 5,000 hires).";
    /// <summary>
    /// Every read in the component goes through Planner. The null! default means the host must set
    /// it before the first render, or the first call through it throws a NullReferenceException.
    /// </summary>
    [Parameter, EditorRequired] public StaffPlannerViewModel Planner { get; set; } = null!;
    /// <summary>
    /// Passed to Planner.RoleView for the body and to StaffRoles.Find for the title. When RoleView
    /// returns null for it, the body shows a note instead of the tables.
    /// </summary>
    [Parameter, EditorRequired] public string RoleKey { get; set; } = string.Empty;

    // The candidate the popup was opened for, if any: the dialog leads with him.
    [Parameter] public StaffRow? Candidate { get; set; }

    /// <summary>
    /// Invoked by Close, which the backdrop, the × button and the footer's Close button all share.
    /// The component never hides itself, so the host has to stop rendering it.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    // Wires the "Find better" button with the role's key. When no opener is wired the
    // button is left out.
    [Parameter] public EventCallback<string> OnFindBetter { get; set; }

    // Fired after the popup changes shortlist state (keep, activate, remove): the host's
    // role table updates its counts and badges.
    [Parameter] public EventCallback OnChanged { get; set; }

    // Opens a member of staff's details from his ⓘ button.
    [Parameter] public EventCallback<StaffRow> OnShowStaff { get; set; }

    /// <summary>
    /// Computed, not cached: each access calls Planner.RoleView again. BuildRenderTree reads it
    /// once into a local for the body and once more for the footer.
    /// </summary>
    private StaffPlannerRoleView? View => Planner.RoleView(RoleKey);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor diffs the tree by these literal sequence numbers, so each call site keeps a fixed
        // number. When adding an element, give it a new unused number rather than renumbering.
        // Inside loops the numbers repeat per row by design.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-modal-backdrop");
        // A click anywhere on the backdrop closes the dialog through the same Close path as the
        // buttons.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-modal fm-modal-staffrole");
        // Stops clicks inside the dialog from bubbling up to the backdrop's handler, which would
        // otherwise close the dialog on every click within it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-modal-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h2");
        builder.AddAttribute(10, "class", "fm-modal-title");
        // Title is built from StaffRoles.Find rather than the view, so the header still renders
        // when the view is null.
        builder.AddContent(11, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "fm-modal-head-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "fm-modal-close");
        builder.AddAttribute(18, "aria-label", "Close");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(20, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "fm-modal-body");
        // Read once here so every row in the body works from the same view object.
        var view = View;
        if (view is null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "fm-filter-note");
            builder.AddAttribute(26, "style", "margin-top: 12px");
            // With a club loaded, a null view means the role key has no planner role. Without a
            // club, the planner's StatusLine is shown in its place.
            builder.AddContent(27, Planner.HasClub ? "The planner has no role for this job." : Planner.StatusLine);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "fm-sp-detail");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "fm-sp-detail-col");

            // Binds the Candidate parameter to a non-null local, so the candidate block is skipped
            // entirely when none is passed.
            if (Candidate is { } candidate)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "fm-sp-candidate");
                builder.AddMarkupContent(34, "<div class=\"fm-flabel\">This candidate</div>");
                builder.OpenElement(35, "div");
                builder.OpenElement(36, "strong");
                builder.AddContent(37, candidate.Name);
                builder.CloseElement();
                builder.AddMarkupContent(38, " ");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "fm-filter-note");
                builder.AddContent(41, candidate.Age);
                builder.AddMarkupContent(42, " · ");
                // An unset club name is shown as "No contract".
                builder.AddContent(43, candidate.ClubName ?? "No contract");
                var job = candidate.Job;
                // The separator is added only with the job, so an empty job leaves no dangling
                // dot. A job of "Coach" appends " · Coach".
                builder.AddContent(44, !string.IsNullOrEmpty(job) ? " · " + job : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(46, "div");
                builder.AddContent(47, CandidateLine(candidate, view));
                builder.CloseElement();
                // The note is wrapped as "His PA " + note + ".", so the planner's text must read
                // as the rest of that phrase. A null or empty note drops the whole line.
                var note = CapNote(candidate, view);
                if (!string.IsNullOrEmpty(note))
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "fm-filter-note");
                    builder.AddAttribute(50, "title", CapTitle);
                    builder.AddContent(51, "His PA ");
                    builder.AddContent(52, note);
                    builder.AddContent(53, ".");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The club's own holders of the role.
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "fm-flabel");
            builder.AddContent(56, "Your ");
            // Plural turns the role label into the heading's plural form, for example "Coach"
            // becomes "Coaches".
            builder.AddContent(57, Plural(view.Role.Label));
            builder.AddMarkupContent(58, " · ");
            builder.AddContent(59, Planner.SelectedSquadName);
            builder.CloseElement();
            // An empty holder list shows "None." instead of a header-only table.
            if (view.Holders.Count == 0)
            {
                builder.AddMarkupContent(60, "<div class=\"fm-filter-note\">None.</div>");
            }
            else
            {
                builder.OpenElement(61, "table");
                builder.AddAttribute(62, "class", "fm-sp-table");
                builder.AddMarkupContent(63,
                    "<tr class=\"fm-sp-table-head\"><td title=\"Kept staff are counted on the hub when their contract runs out; the rest are ignored\">Keep</td>" +
                    "<td>Name</td>" +
                    "<td class=\"fm-sp-num\" title=\"Role CA: the CA FM gives him for the job\">Role CA</td>" +
                    "<td class=\"fm-sp-num\" title=\"Where his Role CA ranks among everyone in the save doing this job\">In the save</td>" +
                    "<td class=\"fm-sp-num\">Age</td>" +
                    "<td title=\"Red: ends within a year. Amber: within two.\">Contract</td>" +
                    "<td class=\"fm-sp-num\">Wage</td></tr>");
                // Holders are listed in the order the view gives them.
                foreach (var holder in view.Holders)
                {
                    builder.OpenElement(64, "tr");
                    builder.OpenElement(65, "td");
                    builder.OpenComponent<KeepButton>(66);
                    // The kept state is read from the planner on every render, so the button
                    // reflects the stored set rather than any local copy.
                    builder.AddComponentParameter(67, "Kept", Planner.IsKept(holder.StaffId));
                    builder.AddComponentParameter(68, "Name", holder.Name);
                    builder.AddComponentParameter(69, "OnToggle",
                        EventCallback.Factory.Create<bool>(this, kept => SetKeptAsync(holder.StaffId, kept)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.OpenElement(71, "td");
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "class", "fm-sp-cut");
                    builder.AddAttribute(74, "title", holder.Name);
                    builder.AddContent(75, holder.Name);
                    builder.CloseElement();
                    builder.AddContent(76, " ");
                    builder.AddContent(77, InfoButton(holder));
                    builder.CloseElement();
                    builder.OpenElement(79, "td");
                    // Holders are coloured and valued by JobRoleCa, their Role CA in the job they
                    // already do.
                    builder.AddAttribute(80, "class", "fm-sp-num " + StaffStyles.RoleCaClass(holder.JobRoleCa));
                    builder.AddContent(81, Planner.RoleCaText(holder.JobRoleCa));
                    // Delta gets a selector rather than a value, so the planner can apply the same
                    // Role CA measure to whatever it compares against.
                    builder.AddContent(82, Planner.Delta(holder, r => r.JobRoleCa));
                    builder.CloseElement();
                    builder.OpenElement(84, "td");
                    builder.AddAttribute(85, "class", "fm-sp-num");
                    builder.AddContent(86, Planner.Figures.StaffRank(holder.JobRoleRank));
                    builder.CloseElement();
                    builder.OpenElement(88, "td");
                    builder.AddAttribute(89, "class", "fm-sp-num");
                    builder.AddContent(90, holder.Age);
                    builder.CloseElement();
                    builder.OpenElement(92, "td");
                    // A holder who is not kept gets the ignored contract style, whatever his
                    // expiry.
                    builder.AddAttribute(93, "class", HolderContractClass(holder));
                    // The tooltip is set only for holders who are not kept; kept holders get an
                    // empty title.
                    builder.AddAttribute(94, "title", Planner.IsKept(holder.StaffId) ? "" : "Not kept: ignored on the hub");
                    builder.AddContent(95, ContractText(holder));
                    builder.CloseElement();
                    builder.OpenElement(97, "td");
                    builder.AddAttribute(98, "class", "fm-sp-num");
                    builder.AddContent(99, Money(holder.WageGbpPerWeek));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The shortlist for the role.
            builder.AddMarkupContent(100,
                "<div class=\"fm-flabel\" style=\"margin-top: 14px\" title=\"The people you starred in the staff search for this role. The shortlist is the planner's target list.\">Shortlisted for the role</div>");
            // An empty shortlist shows "None." in place of the table.
            if (view.Targets.Count == 0)
            {
                builder.AddMarkupContent(101, "<div class=\"fm-filter-note\">None.</div>");
            }
            else
            {
                builder.OpenElement(102, "table");
                builder.AddAttribute(103, "class", "fm-sp-table");
                builder.AddMarkupContent(104,
                    "<tr class=\"fm-sp-table-head\"><td>Name</td>" +
                    "<td>Club</td>" +
                    "<td class=\"fm-sp-num\">Role CA</td>" +
                    "<td></td>" +
                    "<td class=\"fm-sp-num\">Age</td>" +
                    "<td>Contract</td>" +
                    "<td class=\"fm-sp-num\">Wage</td>" +
                    "<td title=\"You mean to sign him: only active targets can be the planner's top target\">Active</td>" +
                    "<td></td></tr>");
                foreach (var target in view.Targets)
                {
                    builder.OpenElement(105, "tr");
                    builder.OpenElement(106, "td");
                    // The badge goes on the row whose StaffId matches TopTarget's. When TopTarget
                    // is null, the lifted comparison is false and no row gets it.
                    if (target.StaffId == view.TopTarget?.StaffId)
                    {
                        builder.AddMarkupContent(107,
                            "<span class=\"fm-sp-top\" title=\"Your top target: the first active target in the shortlist's order\">Top</span>");
                    }
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "fm-sp-cut");
                    builder.AddAttribute(110, "title", target.Name);
                    builder.AddContent(111, target.Name);
                    builder.CloseElement();
                    builder.AddContent(112, " ");
                    builder.AddContent(113, InfoButton(target));
                    builder.CloseElement();
                    builder.OpenElement(115, "td");
                    builder.AddAttribute(116, "class", "fm-filter-note");
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "fm-sp-cut fm-sp-cut--club");
                    builder.AddAttribute(119, "title", target.ClubName ?? "No contract");
                    builder.AddContent(120, target.ClubName ?? "No contract");
                    builder.CloseElement();
                    builder.CloseElement();
                    // Targets may hold other jobs, so their Role CA is read from the role's own
                    // column rather than JobRoleCa, and converted to int? so a missing value stays
                    // null.
                    var roleCa = (int?)StaffColumns.Value(target, view.Role.Column);
                    builder.OpenElement(122, "td");
                    builder.AddAttribute(123, "class", "fm-sp-num " + StaffStyles.RoleCaClass(roleCa));
                    builder.AddAttribute(124, "title", "Role CA as " + view.Role.Label);
                    builder.AddContent(125, Planner.RoleCaText(roleCa));
                    // The delta selector reads the same column, so the delta is measured on the
                    // role's figure, not on the target's current job.
                    builder.AddContent(126, Planner.Delta(target, r => (int?)StaffColumns.Value(r, view.Role.Column)));
                    builder.CloseElement();
                    builder.OpenElement(128, "td");
                    builder.AddAttribute(129, "class", "fm-filter-note");
                    builder.AddAttribute(130, "title", CapTitle);
                    // Unlike the candidate block, the note appears bare in its own column without
                    // the "His PA" wrapper.
                    builder.AddContent(131, CapNote(target, view));
                    builder.CloseElement();
                    builder.OpenElement(133, "td");
                    builder.AddAttribute(134, "class", "fm-sp-num");
                    builder.AddContent(135, target.Age);
                    builder.CloseElement();
                    builder.OpenElement(137, "td");
                    builder.AddAttribute(138, "class", ContractClass(target));
                    builder.AddContent(139, ContractText(target));
                    builder.CloseElement();
                    builder.OpenElement(141, "td");
                    builder.AddAttribute(142, "class", "fm-sp-num");
                    builder.AddContent(143, Money(target.WageGbpPerWeek));
                    builder.CloseElement();
                    builder.OpenElement(145, "td");
                    builder.OpenElement(146, "input");
                    builder.AddAttribute(147, "type", "checkbox");
                    // The tick reflects the planner's stored active set on each render.
                    builder.AddAttribute(148, "checked", IsActive(target));
                    builder.AddAttribute(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => SetActiveAsync(target.StaffId, e.Value is bool on && on)));
                    builder.AddAttribute(150, "aria-label", target.Name + " is an active target");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(152, "td");
                    builder.OpenElement(153, "button");
                    builder.AddAttribute(154, "type", "button");
                    builder.AddAttribute(155, "class", "fm-chip-clear");
                    builder.AddAttribute(156, "aria-label", "Take " + target.Name + " off the shortlist");
                    builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RemoveTargetAsync(target.StaffId)));
                    builder.AddContent(158, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The league's best holder of the role at each club.
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "fm-sp-detail-col fm-sp-detail-col--league");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "fm-flabel");
            // When the planner has no league name, the heading falls back to "League".
            builder.AddContent(164, Planner.LeagueName ?? "League");
            builder.AddContent(165, ": best ");
            builder.AddContent(166, view.Role.Label.ToLowerInvariant());
            builder.AddMarkupContent(167, " at each club · ");
            builder.AddContent(168, Planner.SelectedSquadName);
            builder.CloseElement();
            // With no league lines, a note stands in for both the legend and the table.
            if (view.League.Count == 0)
            {
                builder.AddMarkupContent(169, "<div class=\"fm-filter-note\">No club in the league has one on this side.</div>");
            }
            else
            {
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "fm-sp-legend");
                builder.AddMarkupContent(172, "<span class=\"fm-sp-key fm-sp-key--ours\">Your club</span>");
                // Legend keys appear only for marks that can show. The Shortlisted key needs at
                // least one target.
                if (view.Targets.Count > 0)
                {
                    builder.AddMarkupContent(173, "<span class=\"fm-sp-key fm-sp-key--target\">Shortlisted</span>");
                }
                // A candidate who is already shortlisted gets no separate key; the Shortlisted key
                // covers him.
                if (Candidate is not null && !IsShortlisted(view, Candidate))
                {
                    builder.AddMarkupContent(174, "<span class=\"fm-sp-key fm-sp-key--candidate\">This candidate</span>");
                }
                builder.CloseElement();
                builder.OpenElement(176, "table");
                builder.AddAttribute(177, "class", "fm-sp-table");
                builder.AddMarkupContent(178,
                    "<tr class=\"fm-sp-table-head\"><td class=\"fm-sp-num\">#</td>" +
                    "<td>Club</td>" +
                    "<td>Best</td>" +
                    "<td class=\"fm-sp-num\">Role CA</td></tr>");
                // The planner builds and orders the lines and is also given the candidate, so he
                // can be placed among them.
                foreach (var line in LeagueLines(view))
                {
                    builder.OpenElement(179, "tr");
                    builder.AddAttribute(180, "class", LineClass(line));
                    builder.AddAttribute(181, "title", line.Title);
                    builder.OpenElement(182, "td");
                    builder.AddAttribute(183, "class", "fm-sp-num");
                    builder.AddContent(184, line.Place);
                    builder.CloseElement();
                    builder.OpenElement(186, "td");
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "fm-sp-cut fm-sp-cut--club");
                    builder.AddAttribute(189, "title", line.Club);
                    builder.AddContent(190, line.Club);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(192, "td");
                    builder.OpenElement(193, "span");
                    builder.AddAttribute(194, "class", "fm-sp-cut");
                    builder.AddAttribute(195, "title", line.Name);
                    builder.AddContent(196, line.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(198, "td");
                    // Only unmarked rows get the Role CA colour class. Rows marked as your club, a
                    // target or the candidate carry just their row class from LineClass.
                    builder.AddAttribute(199, "class", "fm-sp-num " + (line.Mark == StaffLeagueMark.None ? StaffStyles.RoleCaClass(line.RoleCa) : ""));
                    builder.AddContent(200, Planner.RoleCaText(line.RoleCa));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "fm-modal-foot");
        // The view is read again for the footer. The lambda below captures this local, so Find
        // better sends the key of the role shown at render time.
        var shown = View;
        // The button is left out when there is no view, or when the host wired no Find better
        // handler.
        if (shown is not null && OnFindBetter.HasDelegate)
        {
            builder.OpenComponent<RadzenButton>(204);
            builder.AddComponentParameter(205, "Text", "Find better");
            builder.AddComponentParameter(206, "Size", ButtonSize.Small);
            builder.AddComponentParameter(207, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(208, "title",
                "Opens the staff search for " + Plural(shown.Role.Label) + " with a higher Role CA than your best, within reach and under your wage cap");
            builder.AddComponentParameter(209, "Click",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnFindBetter.InvokeAsync(shown.Role.Key)));
            builder.CloseComponent();
        }
        builder.OpenComponent<RadzenButton>(210);
        builder.AddComponentParameter(211, "Text", "Close");
        builder.AddComponentParameter(212, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(213, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(214, "Size", ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        // Closes the dialog and then the backdrop, matching the two OpenElement calls at the top.
        builder.CloseElement();
        builder.CloseElement();
    }

    // One member of staff's ⓘ button, wired to open him in place of this popup. Both
    // role tables render it on every row.
    private RenderFragment InfoButton(StaffRow row) => builder =>
    {
        // Without an OnShowStaff handler the fragment renders nothing, so rows show no ⓘ button.
        if (OnShowStaff.HasDelegate)
        {
            builder.OpenElement(215, "button");
            builder.AddAttribute(216, "type", "button");
            builder.AddAttribute(217, "class", "fm-staff-info");
            builder.AddAttribute(218, "title", row.Name + ": attributes, personality and contract");
            // Hands the row's StaffRow to the host, which decides what to open.
            builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowStaff.InvokeAsync(row)));
            builder.AddContent(220, "ⓘ");
            builder.CloseElement();
        }
    };

    // Whether his target row should render in the Active column box as ticked: the set
    // as stored.
    private bool IsActive(StaffRow target) => Planner.IsActiveTarget(target.StaffId);

    // Whether the candidate is already in the role's shortlist: then the legend leaves
    // out the candidate's key.
    private static bool IsShortlisted(StaffPlannerRoleView view, StaffRow row) =>
        view.Targets.Any(t => t.StaffId == row.StaffId);

    // Files the tick, then tells the host to bring its counts back in step with the box.
    private async Task SetActiveAsync(long staffId, bool active)
    {
        // The planner write is awaited first, so when OnChanged fires the host reads the updated
        // active set.
        await Planner.SetTargetActiveAsync(staffId, active);
        await OnChanged.InvokeAsync();
    }

    // The league table's lines, as the planner orders them.
    private IReadOnlyList<StaffLeagueLine> LeagueLines(StaffPlannerRoleView view) => Planner.LeagueLines(view, Candidate);

    /// <summary>
    /// Maps each league mark to its row class. StaffLeagueMark.None, or any other value, gets no
    /// class.
    /// </summary>
    private static string LineClass(StaffLeagueLine line) => line.Mark switch
    {
        StaffLeagueMark.Own => "fm-sp-ours",
        StaffLeagueMark.Target => "fm-sp-target-row",
        StaffLeagueMark.Candidate => "fm-sp-candidate-row",
        _ => "",
    };

    /// <summary>
    /// Falls back to "Role" when StaffRoles.Find has no match. The club name is appended after " ·
    /// " only when the planner has a club.
    /// </summary>
    private string Title
    {
        get
        {
            var role = StaffRoles.Find(RoleKey);
            return (role?.Label ?? "Role") + (Planner.HasClub ? " · " + Planner.ClubName : "");
        }
    }

    // Where a candidate stands: his Role CA, where he would rank in the league, and the
    // club's best in the role.
    private string CandidateLine(StaffRow candidate, StaffPlannerRoleView view)
    {
        // A candidate with no value in the role's column gets a one-sentence answer, and the rest
        // of the line is skipped.
        if (StaffColumns.Value(candidate, view.Role.Column) is not int ca)
        {
            return "No Role CA as " + view.Role.Label + ".";
        }
        // Under IsNonCheat the figure goes through the planner's RoleCaText formatting. Otherwise
        // the raw number is shown, for example "Role CA 120 as Coach.".
        var text = Planner.IsNonCheat
            ? Planner.RoleCaText(ca) + " as " + view.Role.Label + "."
            : $"Role CA {ca} as {view.Role.Label}.";
        // Where he would rank in the league, when the league is readable.
        var league = Planner.RankAmongLeague(view.Role.Key, ca);
        // RankAmongLeague returns a pair: Item1 is the rank, formatted by Ordinal, and Item2 is
        // the count it ranks among. A null result adds no sentence.
        if (league is { } l)
        {
            text += $" Would rank {StaffPlannerRoleView.Ordinal(l.Item1)} of {l.Item2} in {Planner.LeagueName}.";
        }
        // The club's best is added only when Best has a Role CA and is not the candidate himself,
        // so a holder viewing his own line is not compared with himself.
        if (view.Best is { JobRoleCa: { } best } && view.Best.StaffId != candidate.StaffId)
        {
            text += $" Your best is {view.Best.Name} ({Planner.RoleCaText(best)}).";
        }
        return text;
    }

    // The cap note on a candidate or target row.
    private string? CapNote(StaffRow target, StaffPlannerRoleView role) => Planner.CapNote(target, role);

    // The contract warnings, coloured as the list reads: red ends within a year, amber
    // within two.
    private string ContractClass(StaffRow row) => Planner.ContractUrgency(row) switch
    {
        1 => "fm-contract fm-contract--next",
        2 => "fm-contract fm-contract--soon",
        _ => "fm-contract",
    };

    // A holder who is not kept is ignored on the hub, so his contract reads as ignored.
    private string HolderContractClass(StaffRow row) =>
        Planner.IsKept(row.StaffId) ? ContractClass(row) : "fm-contract fm-contract--ignored";

    /// <summary>
    /// Same order as SetActiveAsync: write to the planner, then tell the host.
    /// </summary>
    private async Task SetKeptAsync(long staffId, bool kept)
    {
        // Saves the keep state in the planner. The Keep column and the holder's contract style
        // read it back on the next render.
        await Planner.SetKeptAsync(staffId, kept);
        await OnChanged.InvokeAsync();
    }

    // The expiry date as stored; blank when missing, short or the 1900 placeholder.
    private static string ContractText(StaffRow row)
    {
        // The stored string is shown as is, with no date parsing.
        var d = row.ContractExpiryDate;
        // Null, anything shorter than ten characters, or a value beginning "1900" yields an empty
        // cell. Other values are shown unchanged.
        return d is null || d.Length < 10 || d.StartsWith("1900", StringComparison.Ordinal) ? "" : d;
    }

    // Whole pounds a week; blank when unknown or nothing.
    private static string Money(long? pounds) => pounds is > 0 ? $"£{pounds:N0}" : "";

    // Plural of a role name; in names with " of " the part before it takes the plural.
    private static string Plural(string label)
    {
        // Only a " of " after the first character splits the label. "Head of Youth Development"
        // becomes "Heads of Youth Development", with the plural applied to the part before it.
        var of = label.IndexOf(" of ", StringComparison.Ordinal);
        if (of > 0)
        {
            return Plural(label[..of]) + label[of..];
        }
        // Labels ending in "ch" or "s" take "es", so "Coach" becomes "Coaches". All others take
        // "s", so "Scout" becomes "Scouts".
        return label.EndsWith("ch", StringComparison.Ordinal) || label.EndsWith('s')
            ? label + "es"
            : label + "s";
    }

    /// <summary>
    /// Removes the target in the planner, then raises OnChanged so the host's counts and badges
    /// update.
    /// </summary>
    private async Task RemoveTargetAsync(long staffId)
    {
        await Planner.RemoveTargetAsync(staffId);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Shared by the backdrop, the × button and the footer button. It only raises OnClose and
    /// leaves closing to the host.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
