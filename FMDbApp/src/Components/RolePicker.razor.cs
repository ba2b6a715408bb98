/*
 * Renders a role choice as a trigger button and, while open, a modal dialog that groups the
 * position's roles into in-possession and out-of-possession tiles. The render tree is built by
 * hand, so each call site has a fixed sequence number that lets Blazor pair frames between
 * renders. Only the open flag lives here: Value comes from the caller and picks go back through
 * ValueChanged, so the trigger shows a new role only once the caller passes the updated Value back
 * in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

using IxreVia.ViewModels.Players;

namespace FMDbApp.Components;

/// <summary>
/// The role choice: a button showing the current role, opening a chooser of the position's
/// roles grouped by phase, closed on a pick. The picker owns the open state; the role itself
/// is two-way-bound by the caller. Choosing Any role clears it.
/// </summary>
public class RolePicker : ComponentBase
{
    /// <summary>
    /// The only state the component owns. Open, Close and PickAsync change it, and each runs from
    /// an EventCallback created with this as receiver, so the component re-renders after the
    /// handler finishes.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Null means no role is chosen; otherwise it is compared with RoleChoice.Id.
    /// </summary>
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    /// <summary>The roles to offer at the position.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<PlayerColumns.RoleChoice> Choices { get; set; } = [];
    /// <summary>Tooltip on the button.</summary>
    [Parameter] public string? Title { get; set; }
    /// <summary>Named in the modal's title - every choice is a role at this position.</summary>
    [Parameter] public string PositionName { get; set; } = string.Empty;

    /// <summary>
    /// First choice whose Id equals Value; null when Value is null or matches no choice, in which
    /// case the trigger shows "Any role".
    /// </summary>
    private PlayerColumns.RoleChoice? Selected =>
        Choices.FirstOrDefault(role => role.Id == Value);

    /// <summary>The roles under each phase heading; a phase with none is not rendered.</summary>
    private IEnumerable<(string phase, IReadOnlyList<PlayerColumns.RoleChoice> roles)> Phases =>
        [("In possession", Choices.Where(role => role.Role.IsInPossession).ToList()),
            ("Out of possession", Choices.Where(role => !role.Role.IsInPossession).ToList())];

    private void Open() => _open = true;
    private void Close() => _open = false;

    /// <summary>A tile picks straight through - the modal closes and the role is passed on.
    /// Any role clears it; picking the role already set changes nothing.</summary>
    private async Task PickAsync(string? roleId)
    {
        // Cleared before the equality check so the modal closes even when the current role is
        // picked again and no callback fires.
        _open = false;
        // Notifies the caller only on a real change; with Value "x", picking "x" just closes the
        // modal.
        if (roleId != Value)
            await ValueChanged.InvokeAsync(roleId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The trigger is always rendered; the modal follows it as a sibling only while open.
        BuildTrigger(builder);
        if (_open)
            BuildModal(builder);
    }

    private void BuildTrigger(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–13 belong to the trigger and 14–66 to the modal, each tied to one
        // call site, so renumbering changes how renders are diffed.
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // The set modifier depends on Value alone, so a Value with no matching choice still gets
        // it while the label reads "Any role".
        builder.AddAttribute(2, "class", Value is null ? "fm-role-trigger" : "fm-role-trigger fm-role-trigger--set");
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));

        var selected = Selected;
        if (selected is not null)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "fm-role-trigger-name");
            builder.AddContent(7, selected.Role.DisplayName);
            builder.CloseElement();
            // Literal whitespace between the two spans, so the name and phase don't render flush
            // together.
            builder.AddMarkupContent(8, "\n        ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "fm-role-trigger-phase");
            // Short phase label, derived the same way as the Phases grouping.
            builder.AddContent(11, selected.Role.IsInPossession ? "In poss." : "Out of poss.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(12, "<span class=\"fm-role-trigger-name fm-role-trigger-any\">Any role</span>");
        }

        // Decorative caret, hidden from assistive technology.
        builder.AddMarkupContent(13, "<span class=\"fm-role-trigger-caret\" aria-hidden=\"true\">&#x25BE;</span>");
        builder.CloseElement();
    }

    private void BuildModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "fm-modal-backdrop");
        // A click on the backdrop closes the modal without changing the role.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "fm-modal fm-modal-roles");
        // Stops clicks inside the dialog from bubbling to the backdrop's Close handler, which
        // would otherwise shut the modal on any inner click.
        builder.AddEventStopPropagationAttribute(19, "onclick", true);
        builder.AddAttribute(20, "role", "dialog");
        builder.AddAttribute(21, "aria-label", "Pick a role");

        BuildModalHead(builder);
        // Sequence 47 sits between the head's numbers (22–46) and the body's (48–66), keeping them
        // in source order.
        builder.AddMarkupContent(47, "\n\n            ");
        BuildModalBody(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildModalHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "fm-modal-head");

        builder.OpenElement(24, "div");
        builder.OpenElement(25, "h2");
        builder.AddAttribute(26, "class", "fm-modal-title");
        builder.AddContent(27, "Role at ");
        builder.AddContent(28, PositionName);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n                    ");
        builder.AddMarkupContent(30, "<span class=\"fm-filter-note\">Adds a Role fit column, out of 20, and a minimum role fit filter.</span>");
        builder.CloseElement();

        builder.AddMarkupContent(31, "\n                ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "fm-modal-head-actions");

        builder.OpenComponent<RadzenButton>(34);
        builder.AddComponentParameter(35, nameof(RadzenButton.Text), "Any role");
        // Passing null through PickAsync clears the caller's role and closes the modal.
        builder.AddComponentParameter(36, nameof(RadzenButton.Click),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(null)));
        // Disabled when nothing is set, so a null-to-null pick cannot happen from here.
        builder.AddComponentParameter(37, nameof(RadzenButton.Disabled), Value is null);
        builder.AddComponentParameter(38, nameof(RadzenButton.ButtonStyle), ButtonStyle.Light);
        builder.AddComponentParameter(39, nameof(RadzenButton.Size), ButtonSize.Small);
        builder.CloseComponent();

        builder.AddMarkupContent(40, "\n                    ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "class", "fm-modal-close");
        builder.AddAttribute(44, "aria-label", "Close");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(46, "×");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildModalBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "fm-modal-body");

        // Phases is rebuilt on every access, filtering Choices again; in-possession always comes
        // first.
        foreach (var (phase, roles) in Phases)
        {
            // A phase with no roles gets no heading; with empty Choices the body is an empty div.
            if (roles.Count == 0)
                continue;

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "fm-role-phase");
            // Keys the group by its phase name, so when a group appears or disappears the diff
            // still matches the remaining one.
            builder.SetKey(phase);

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "fm-cols-section-head");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "fm-cols-section-title");
            builder.AddContent(56, phase);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(57, "\n                        ");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "fm-role-tiles");
            foreach (var role in roles)
            {
                // Marks the tile for the current role with the on class and aria-pressed.
                var isOn = role.Id == Value;
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "class", isOn ? "fm-role-tile on" : "fm-role-tile");
                builder.AddAttribute(63, "aria-pressed", isOn ? "true" : "false");
                // The tooltip uses the choice's DisplayName while the tile text uses the role's.
                builder.AddAttribute(64, "title", role.DisplayName);
                // The foreach variable is fresh per iteration, so each tile's lambda passes its
                // own Id.
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(role.Id)));
                // Keys must be unique among siblings, so two choices with the same Id in one phase
                // would make rendering throw.
                builder.SetKey(role.Id);
                builder.AddContent(66, role.Role.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
