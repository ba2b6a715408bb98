/*
 * Renders a modal that lists the planner's shortlisted staff one post at a time. It builds the
 * markup by hand in BuildRenderTree: a tab for each post, then a table of that post's targets with
 * controls to reorder, mark active, change side and remove. All the data is read from the Planner
 * parameter; the component's only state is the chosen post key in _role. Each row action awaits
 * the matching planner method and then raises OnChanged. Closing from the backdrop, the cross or
 * the foot button only raises OnClose, so the parent has to hide the popup.
 */
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>
/// The staff shortlist as it earns its keep: every post with people on it, the planner's order and its top
/// target per side, and how far each target climbs. Order is the job - "your top target" is the first one in
/// your order - so the move arrows live here, where the shortlist is, and not only on the planner.
/// </summary>
public class StaffShortlistPopup : ComponentBase
{
    /// <summary>
    /// Every render reads Roles, ShortlistFor and Squads from this, so the parent must supply it
    /// before the first render.
    /// </summary>
    [Parameter, EditorRequired] public StaffPlannerViewModel Planner { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Something changed - reload the staff list too.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>"Show only these" - hidden when the parent leaves it unwired.</summary>
    [Parameter] public EventCallback OnShowOnly { get; set; }
    /// <summary>
    /// Receives the row whose info button was clicked; if the parent leaves it unwired, InvokeAsync
    /// completes without doing anything.
    /// </summary>
    [Parameter] public EventCallback<StaffRow> OnShowStaff { get; set; }

    /// <summary>
    /// The post key from the last tab click. It stays null until the first click and can go stale
    /// once its post leaves the shortlist; SelectedRole covers both cases.
    /// </summary>
    private string? _role;

    private IReadOnlyList<StaffRole> Roles => Planner.ShortlistRoles;
    /// <summary>
    /// Uses _role only while some role still has that key. Otherwise it falls back to the first
    /// role's key, or to "" when nobody is shortlisted. For example, if _role is "x" and "x" has
    /// gone, the first tab becomes the selected one.
    /// </summary>
    private string SelectedRole => Roles.Any(r => r.Key == _role) ? _role! : Roles.FirstOrDefault()?.Key ?? "";
    /// <summary>
    /// Read only inside the row loop, so it is never looked up with the empty key that SelectedRole
    /// gives when Roles is empty.
    /// </summary>
    private StaffRole Role => StaffRoles.Find(SelectedRole);
    /// <summary>
    /// The header cell and each row's side cell test this same flag, so the For column appears in
    /// both or in neither and the columns stay aligned.
    /// </summary>
    private bool MultipleSides => Planner.Squads.Count > 1;

    /// <summary>
    /// Each builder call takes a literal sequence number, and Blazor's diff matches nodes by these
    /// numbers. Inside loops the same numbers repeat on each pass, as intended. Any new call needs
    /// its own constant number and must never use one computed from a loop index.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-modal-backdrop");
        // A click anywhere on the dimmed backdrop closes the popup.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-modal fm-modal-staffrole");
        // Clicks inside the dialog stop here, so they don't bubble to the backdrop and close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Head: title, the optional filter button and the close cross.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-modal-head");
        builder.AddMarkupContent(8, "<div><h2 class=\"fm-modal-title\">Staff shortlist</h2></div>\n");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fm-modal-head-actions");
        // The button appears only when the parent has wired OnShowOnly, and it is disabled while
        // there is nothing shortlisted.
        if (OnShowOnly.HasDelegate)
        {
            builder.OpenComponent<RadzenButton>(11);
            builder.AddComponentParameter(12, "Text", "Show only these");
            builder.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowOnly.InvokeAsync()));
            builder.AddComponentParameter(14, "Disabled", Roles.Count == 0);
            builder.AddComponentParameter(15, "ButtonStyle", Radzen.ButtonStyle.Primary);
            builder.AddComponentParameter(16, "Size", Radzen.ButtonSize.Small);
            builder.CloseComponent();
        }
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "fm-modal-close");
        builder.AddAttribute(20, "aria-label", "Close");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(22, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        // Body: one tab per post, then the shortlist for the chosen post.
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "fm-modal-body");
        // With no roles, only the note is shown; the tabs and table are skipped.
        if (Roles.Count == 0)
        {
            builder.AddMarkupContent(26, "<div class=\"fm-filter-note\" style=\"margin-top: 12px\">Nobody shortlisted yet.</div>");
        }
        else
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "fm-sp-tabs");
            foreach (var role in Roles)
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                // The selected tab gets the extra "on" class; other tabs keep a harmless trailing
                // space.
                builder.AddAttribute(31, "class", "fm-sp-horizon " + (role.Key == SelectedRole ? "on" : ""));
                // The lambda captures this pass's role, so each tab sets its own key. The
                // EventCallback targets this component, so it re-renders after the handler with
                // the new selection.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _role = role.Key; }));
                builder.AddContent(33, role.Label);
                builder.AddContent(34, " ");
                builder.OpenElement(35, "small");
                // The badge count calls ShortlistFor for every role on every render.
                builder.AddContent(36, Planner.ShortlistFor(role.Key).Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(37, "table");
            builder.AddAttribute(38, "class", "fm-sp-table fm-sp-shortlist");
            builder.OpenElement(39, "tr");
            builder.AddAttribute(40, "class", "fm-sp-table-head");
            builder.AddMarkupContent(41, "<td title=\"Your order: the first on a side is its top target\">Order</td>\n");
            builder.AddMarkupContent(42, "<td>Name</td>\n");
            builder.AddMarkupContent(43, "<td>Club</td>");
            if (MultipleSides)
                builder.AddMarkupContent(44, "<td title=\"Which of your sides he is wanted for\">For</td>");
            builder.AddMarkupContent(45, "<td class=\"fm-sp-num\">Role CA</td>\n");
            builder.AddMarkupContent(46, "<td title=\"Where his Role CA would rank among the league's best on that side\">Would rank</td>\n");
            builder.AddMarkupContent(47, "<td class=\"fm-sp-num\">Age</td>\n");
            builder.AddMarkupContent(48, "<td>Contract</td>\n");
            builder.AddMarkupContent(49, "<td class=\"fm-sp-num\">Wage</td>\n");
            // The trailing empty cell sits over the remove-button column.
            builder.AddMarkupContent(50, "<td title=\"You mean to sign him: only active targets can be the planner's top target\">Active</td>\n<td></td>");
            builder.CloseElement();

            // Rows appear in the order the planner returns, and that order is what the arrows
            // change.
            var targets = Planner.ShortlistFor(SelectedRole);
            for (var index = 0; index < targets.Count; index++)
            {
                var item = targets[index];
                // A lone target is both first and last, so both of its arrows are disabled.
                var first = index == 0;
                var last = index == targets.Count - 1;

                builder.OpenElement(51, "tr");
                builder.AddAttribute(52, "class", item.Target.Active ? "fm-sp-active" : "");

                // Order: the move arrows and the top-target badge.
                builder.OpenElement(53, "td");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "fm-sp-order");
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "class", "fm-sp-move");
                builder.AddAttribute(59, "disabled", first);
                builder.AddAttribute(60, "aria-label", "Move up");
                // A delta of -1 moves the target one place up and +1 one place down; the planner
                // applies the move.
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(item, -1)));
                builder.AddContent(62, "▲");
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n");
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "type", "button");
                builder.AddAttribute(66, "class", "fm-sp-move");
                builder.AddAttribute(67, "disabled", last);
                builder.AddAttribute(68, "aria-label", "Move down");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(item, 1)));
                builder.AddContent(70, "▼");
                builder.CloseElement();
                // The badge follows item.IsTop and not the row's position, so the first row
                // doesn't always carry it.
                if (item.IsTop)
                    builder.AddMarkupContent(71, "<span class=\"fm-sp-top\" title=\"The planner shows him as the top target for this side\">Top</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n");

                // Name with the info button.
                builder.OpenElement(73, "td");
                builder.AddContent(74, item.Row.Name);
                builder.AddMarkupContent(75, "\n");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "class", "fm-staff-info");
                builder.AddAttribute(79, "title", item.Row.Name + ": attributes, personality and contract");
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowStaff.InvokeAsync(item.Row)));
                builder.AddContent(81, "ⓘ");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n");

                builder.OpenElement(83, "td");
                builder.AddAttribute(84, "class", "fm-filter-note");
                // A null club name shows as "No contract".
                builder.AddContent(85, item.Row.ClubName ?? "No contract");
                builder.CloseElement();

                if (MultipleSides)
                {
                    builder.OpenElement(86, "td");
                    builder.OpenElement(87, "select");
                    builder.AddAttribute(88, "class", "fm-sp-select");
                    builder.AddAttribute(89, "value", item.Target.Side);
                    // Options carry squad.Side as their value, and the chosen value comes back as
                    // a string that SetSideAsync parses.
                    builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSideAsync(item, e.Value)));
                    foreach (var squad in Planner.Squads)
                    {
                        builder.OpenElement(91, "option");
                        builder.AddAttribute(92, "value", squad.Side);
                        builder.AddContent(93, squad.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(94, "td");
                builder.AddAttribute(95, "class", "fm-sp-num " + StaffStyles.RoleCaClass(item.RoleCa));
                builder.AddContent(96, Planner.RoleCaText(item.RoleCa));
                // After the Role CA text, Planner.Delta is given a selector that reads the staff
                // row's value in the column of the selected post.
                builder.AddContent(97, Planner.Delta(item.Row, r => (int?)StaffColumns.Value(r, Role.Column)));
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n");

                builder.OpenElement(99, "td");
                // The cell stays empty when Rank is null. Otherwise the tuple's two items go to
                // StaffPlannerRoleView.Third to pick the badge's class suffix.
                if (item.Rank is { } rank)
                {
                    builder.OpenElement(100, "span");
                    builder.AddAttribute(101, "class", "fm-sp-rank fm-sp-rank--" + StaffPlannerRoleView.Third(rank.Item1, rank.Item2));
                    builder.AddContent(102, item.RankText);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n");

                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "fm-sp-num");
                builder.AddContent(106, item.Row.Age);
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n");

                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "class", ContractClass(item.Row));
                builder.AddContent(110, ContractText(item.Row));
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n");

                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "class", "fm-sp-num");
                builder.AddContent(114, Money(item.Row.WageGbpPerWeek));
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                builder.OpenElement(116, "td");
                builder.OpenElement(117, "input");
                builder.AddAttribute(118, "type", "checkbox");
                builder.AddAttribute(119, "checked", item.Target.Active);
                // Only a boxed true counts as checked; any other value, null included, marks the
                // target inactive.
                builder.AddAttribute(120, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetActiveAsync(item, e.Value is true)));
                builder.AddAttribute(121, "aria-label", item.Row.Name + " is an active target");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(122, "\n");

                builder.OpenElement(123, "td");
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "type", "button");
                builder.AddAttribute(126, "class", "fm-chip-clear");
                builder.AddAttribute(127, "aria-label", "Take " + item.Row.Name + " off the shortlist");
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
                builder.AddContent(129, "×");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n");

        // Foot: the close button.
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "fm-modal-foot");
        builder.OpenComponent<RadzenButton>(133);
        builder.AddComponentParameter(134, "Text", "Close");
        builder.AddComponentParameter(135, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(136, "ButtonStyle", Radzen.ButtonStyle.Primary);
        builder.AddComponentParameter(137, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// If the planner call throws, OnChanged is not raised and the parent does not reload.
    /// </summary>
    private async Task MoveAsync(StaffPlannerTargetView item, int delta)
    {
        await Planner.MoveTargetAsync(item.Row.StaffId, delta);
        await OnChanged.InvokeAsync();
    }

    private async Task SetActiveAsync(StaffPlannerTargetView item, bool active)
    {
        await Planner.SetTargetActiveAsync(item.Row.StaffId, active);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The select's string value is parsed as an int, so "2" moves the target to side 2. If the
    /// value doesn't parse, the planner isn't called, but OnChanged is still raised.
    /// </summary>
    private async Task SetSideAsync(StaffPlannerTargetView item, object? value)
    {
        if (int.TryParse(value?.ToString(), out var side))
            await Planner.SetTargetSideAsync(item.Row.StaffId, side);
        await OnChanged.InvokeAsync();
    }

    private async Task RemoveAsync(StaffPlannerTargetView item)
    {
        // The list shrinks under us; stay on the post whose coach it was.
        _role = SelectedRole;
        await Planner.RemoveTargetAsync(item.Row.StaffId);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Urgency 2 adds the "soon" modifier and 1 adds "next"; any other value keeps the plain class.
    /// </summary>
    private string ContractClass(StaffRow row) => Planner.ContractUrgency(row) switch
    {
        2 => "fm-contract fm-contract--soon",
        1 => "fm-contract fm-contract--next",
        _ => "fm-contract",
    };

    /// <summary>
    /// Returns the stored expiry text unchanged, or "" when it is null, shorter than ten characters
    /// or starts with "1900".
    /// </summary>
    private static string ContractText(StaffRow row)
    {
        var expiry = row.ContractExpiryDate;
        return expiry != null && expiry.Length >= 10 && !expiry.StartsWith("1900", StringComparison.Ordinal)
            ? expiry : "";
    }

    /// <summary>
    /// Null, zero and negative amounts show as blank. 12500 becomes "£12,500", with grouping from
    /// the current culture's N0 format.
    /// </summary>
    private static string Money(long? pounds) => pounds is > 0 ? $"£{pounds:N0}" : "";

    /// <summary>
    /// Only raises OnClose; the popup stays on screen until the parent removes it.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
