/*
 * A hand-built Blazor modal that switches fixed filters and key range filters on a shared
 * StaffSearchViewModel on or off. Each render rebuilds the fixed choices and the section and group
 * layout from the view model and the current search text, so typing narrows both lists without
 * caching anything. Checkboxes, a group's "none" link and "Remove all" change the view model
 * directly and then raise OnChanged. The backdrop, the × button and Done only raise OnClose. The
 * search box gets focus after the first render.
 */
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Staff;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>
/// The "add a filter" dialog: every fixed filter and key range filter, searchable,
/// fixed filters beside the key range filters grouped to match the columns menu.
/// </summary>
public class StaffFilterAddDialog : ComponentBase
{
    /// <summary>
    /// Set by the element reference capture in BuildSearch, so it only points at a real element
    /// after a render; that is why focusing waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _searchBox;
    /// <summary>
    /// Trimmed search text from the input. Empty means every filter matches; see Matches.
    /// </summary>
    private string _search = string.Empty;

    /// <summary>
    /// The dialog keeps no copy of filter state: every render asks IsFilterShown and
    /// IsRangeFiltered again, so the checkboxes show whatever the view model holds after each
    /// toggle.
    /// </summary>
    [Parameter, EditorRequired] public StaffSearchViewModel Vm { get; set; } = null!;

    /// <summary>
    /// Raised after every change the dialog makes to Vm, so the owner can refresh its results; an
    /// unset callback does nothing.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// The dialog never hides itself. The owner decides what closing means when this fires.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Fixed filters matching the search, in declaration order.</summary>
    private IReadOnlyList<StaffSearchViewModel.FilterChoice> Choices => [.. Vm.FilterChoices.Where(c => Matches(c.Label))];

    /// <summary>
    /// Key groups in columns-menu terms: Who holds the fixed filters, then the
    /// ability and contract columns and the role CA columns; attributes and hidden
    /// attributes follow in their own sections.
    /// </summary>
    private IReadOnlyList<Section> Sections => new[]
    {
        new Section("Key filters", new[]
        {
            new Group("Who", Array.Empty<StaffColumn>(), Fixed: true),
            new Group("Ability and contract", Columns(StaffColumnGroup.Ability, StaffColumnGroup.Identity, StaffColumnGroup.Contract)),
            new Group("Role CA", Columns(StaffColumnGroup.TrainingStars, StaffColumnGroup.Roles))
        }, Narrow: false),

        // Attributes keep their own grouping and stay narrow, matching the menu.
        new Section("Attributes", new[]
        {
            AttributeGroup(StaffColumnGroup.Coaching),
            AttributeGroup(StaffColumnGroup.Mental),
            AttributeGroup(StaffColumnGroup.Knowledge),
            AttributeGroup(StaffColumnGroup.Medical)
        }, Narrow: true),
        new Section("Hidden", new[]
        {
            AttributeGroup(StaffColumnGroup.Personality),
            AttributeGroup(StaffColumnGroup.Management),
            AttributeGroup(StaffColumnGroup.TacticalStyle),
            AttributeGroup(StaffColumnGroup.Board)
        }, Narrow: true)
    };

    /// <summary>
    /// The literal sequence numbers across BuildRenderTree and its helpers, 0 to 98, each mark one
    /// call site for Blazor's diff, so a new call needs a number of its own. Repeated rows inside
    /// loops are told apart by SetKey instead.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // clicking the backdrop closes the dialog; clicks inside the dialog stop there
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-modal-backdrop fm-modal-backdrop--sub");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-modal fm-modal-addfilters");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // The head, search, body and foot are emitted in this order, which is their order in the
        // DOM.
        BuildHead(builder);
        BuildSearch(builder);
        BuildBody(builder);
        BuildFoot(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-modal-head");

        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2 class=\"fm-modal-title\">Add filters</h2>");
        // The count badge appears only when filters are in use; for example, a count of 3 reads "3
        // in use".
        if (Vm.ShownFilterCount > 0)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "fm-filter-note");
            builder.AddContent(12, Vm.ShownFilterCount);
            builder.AddContent(13, " in use");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The single-space markup keeps inline whitespace between sibling elements, as
        // hand-written markup would have.
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "fm-modal-head-actions");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "fm-modal-close");
        builder.AddAttribute(20, "aria-label", "Close");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(22, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildSearch(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "fm-addfilters-search");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "search");
        builder.AddAttribute(28, "class", "fm-setup-input");
        builder.AddAttribute(29, "placeholder", "Search filters - a job, attribute, role or figure...");
        builder.AddAttribute(30, "aria-label", "Search the filters");
        // The value is bound one way: each keystroke goes through oninput into _search, and the
        // next render writes it back.
        builder.AddAttribute(31, "value", _search);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        builder.AddElementReferenceCapture(33, element => _searchBox = element);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        // Choices and Sections are computed properties that rerun their queries on each read, so
        // they are read once here and the lists are passed down.
        var choices = Choices;
        var sections = Sections;

        builder.AddMarkupContent(34, " ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "fm-modal-body");

        // The empty note shows only when no fixed filter and no column in any group matches; a
        // search such as "zzz" gives this, and every section below is then skipped.
        if (choices.Count == 0 && sections.All(s => s.Groups.All(g => g.Columns.Count == 0)))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "fm-filter-note");
            builder.AddAttribute(39, "style", "margin-top:12px");
            builder.AddContent(40, "Nothing here matches “");
            builder.AddContent(41, _search);
            builder.AddContent(42, "”.");
            builder.CloseElement();
        }

        foreach (var section in sections)
        {
            // empty groups drop out; the fixed group stays while any fixed filter matches
            var groups = section.Groups.Where(g => g.Columns.Count > 0 || (g.Fixed && choices.Count > 0)).ToList();
            if (groups.Count == 0)
                continue;

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "fm-cols-section");
            // Section titles serve as keys, so the titles in Sections must stay distinct. Group
            // titles in BuildGroup are keys in the same way and must be unique within a section.
            builder.SetKey(section.Title);

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "fm-cols-section-head");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "fm-cols-section-title");
            builder.AddContent(49, section.Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(50, " ");
            builder.OpenElement(51, "div");
            // Narrow sections reuse the attribute grid classes from the columns menu, and the key
            // section uses the wider key filter layout.
            builder.AddAttribute(52, "class", section.Narrow ? "fm-columns-groups fm-columns-groups--attributes" : "fm-keyfilters");
            foreach (var group in groups)
                BuildGroup(builder, group, choices);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildGroup(RenderTreeBuilder builder, Group group, IReadOnlyList<StaffSearchViewModel.FilterChoice> choices)
    {
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "fm-columns-group");
        builder.SetKey(group.Title);

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "fm-columns-group-header");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "fm-section-title");
        builder.AddContent(59, group.Title);
        builder.CloseElement();
        // The "none" link appears only on non-fixed groups with at least one active range filter,
        // so it never shows on the Who group.
        if (!group.Fixed && group.Columns.Any(c => Vm.IsRangeFiltered(c.Property)))
        {
            builder.OpenElement(60, "a");
            builder.AddAttribute(61, "href", "javascript:void(0)");
            // The lambda captures this render's column list, so "none" clears exactly the columns
            // shown in this group right now.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeselectAsync(group.Columns)));
            builder.AddContent(63, "none");
            builder.CloseElement();
        }
        builder.CloseElement();

        // A fixed group lists the matching fixed choices. Its Columns list is empty, so the column
        // loop below adds nothing to it.
        if (group.Fixed)
        {
            foreach (var choice in choices)
            {
                builder.OpenElement(64, "label");
                builder.AddAttribute(65, "class", "fm-columns-option");
                builder.AddAttribute(66, "title", choice.Tooltip);
                builder.SetKey(choice.Key);
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "type", "checkbox");
                builder.AddAttribute(69, "checked", Vm.IsFilterShown(choice.Key));
                // The handler ignores the new checked value and just toggles the key, so the box
                // stays correct only while Vm's state matches what was last rendered.
                builder.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleFixedAsync(choice.Key)));
                builder.CloseElement();
                builder.AddMarkupContent(71, " ");
                builder.OpenElement(72, "span");
                builder.AddContent(73, choice.Label);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Range filter checkboxes are keyed by column property, so each stays tied to its column
        // when a search removes others from the group.
        foreach (var column in group.Columns)
        {
            builder.OpenElement(74, "label");
            builder.AddAttribute(75, "class", "fm-columns-option");
            builder.AddAttribute(76, "title", column.Description);
            builder.SetKey(column.Property);
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "checkbox");
            builder.AddAttribute(79, "checked", Vm.IsRangeFiltered(column.Property));
            builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleRangeAsync(column.Property)));
            builder.CloseElement();
            builder.AddMarkupContent(81, " ");
            builder.OpenElement(82, "span");
            // Label adds "(hidden)" to hidden columns unless the group's own label already says
            // "hidden".
            builder.AddContent(83, Label(column));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildFoot(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(84, " ");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "fm-modal-foot");

        // Remove all is disabled while ShownFilterCount is 0, since there is nothing to clear.
        builder.OpenComponent<RadzenButton>(87);
        builder.AddComponentParameter(88, "Text", "Remove all");
        builder.AddComponentParameter(89, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllAsync));
        builder.AddComponentParameter(90, "Disabled", Vm.ShownFilterCount == 0);
        builder.AddComponentParameter(91, "ButtonStyle", Radzen.ButtonStyle.Light);
        builder.AddComponentParameter(92, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();

        builder.AddMarkupContent(93, " ");
        builder.OpenComponent<RadzenButton>(94);
        builder.AddComponentParameter(95, "Text", "Done");
        builder.AddComponentParameter(96, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(97, "ButtonStyle", Radzen.ButtonStyle.Primary);
        builder.AddComponentParameter(98, "Size", Radzen.ButtonSize.Small);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Only the first render focuses, so later re-renders caused by typing or toggling don't move
    /// focus back to the search box.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // focus the search box the moment the dialog opens - typing should land here
        if (firstRender)
        {
            // If focusing throws InvalidOperationException, the exception is swallowed, and the
            // dialog stays usable without the focus.
            try { await _searchBox.FocusAsync(); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The label everywhere for a filterable column - columns the menu hides by
    /// default say so here too.
    /// </summary>
    private static string Label(StaffColumn column) =>
        column.Hidden && !StaffColumns.GroupLabel(column.Group).Contains("hidden", StringComparison.OrdinalIgnoreCase)
            ? $"{column.Label} (hidden)"
            : column.Label;

    /// <summary>
    /// This is a case-insensitive substring test; for example, the search "coach" matches "Head
    /// Coach", and an empty search matches every text.
    /// </summary>
    private bool Matches(string text) =>
        _search.Length == 0 || text.Contains(_search, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null value becomes an empty string, and spaces are trimmed, so "  fit " searches for
    /// "fit". Blazor re-renders after the handler, which reruns Choices and Sections.
    /// </summary>
    private void OnSearchInput(ChangeEventArgs args) =>
        _search = args.Value?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// The view model is toggled first and the owner told after, so the owner always sees the
    /// updated state.
    /// </summary>
    private async Task ToggleFixedAsync(string key)
    {
        Vm.ToggleFilter(key);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// This works like ToggleFixedAsync, but for a column's key range filter, keyed by property
    /// name.
    /// </summary>
    private async Task ToggleRangeAsync(string property)
    {
        Vm.ToggleRangeFilter(property);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// A column is kept if the search matches its label, header or description (a null description
    /// counts as empty) and its group is one of those given. RangeFilterOptions order is kept.
    /// </summary>
    private IReadOnlyList<StaffColumn> Columns(params StaffColumnGroup[] groups) =>
        Vm.RangeFilterOptions
            .Where(c => Matches(Label(c)) || Matches(c.Header) || Matches(c.Description ?? ""))
            .Where(c => groups.Contains(c.Group))
            .ToList();

    /// <summary>
    /// Each attribute group is titled with its columns-menu label, so the dialog and the menu read
    /// alike.
    /// </summary>
    private Group AttributeGroup(StaffColumnGroup group)
    {
        var columns = Columns(group).ToList();
        return new Group(StaffColumns.GroupLabel(group), columns);
    }

    /// <summary>Removes a group's range filters.</summary>
    private async Task DeselectAsync(IEnumerable<StaffColumn> columns)
    {
        // The list is copied before toggling because ToggleRangeFilter changes IsRangeFiltered
        // while the loop runs. Only active filters are toggled, so here a toggle always means
        // removal.
        foreach (var column in columns.Where(c => Vm.IsRangeFiltered(c.Property)).ToList())
            Vm.ToggleRangeFilter(column.Property);

        // OnChanged is raised once after the whole group is cleared, not once per column.
        await OnChanged.InvokeAsync();
    }

    private async Task ClearAllAsync()
    {
        // This clears fixed and range filters alike through the view model, then notifies the
        // owner once.
        Vm.ClearAllFilters();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The backdrop, the × button and Done all close through this method; none of them changes any
    /// filters.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// A block of the dialog, in columns-menu terms: a section sets the width (narrow
    /// for attributes, full otherwise), a group is one labelled grid of checkboxes inside it.
    /// </summary>
    private sealed record Section(string Title, IReadOnlyList<Group> Groups, bool Narrow);

    /// <summary>
    /// One labelled grid in a section. Fixed groups hold the fixed filters rather than
    /// key range filters, and carry no clear link.
    /// </summary>
    private sealed record Group(string Title, IReadOnlyList<StaffColumn> Columns, bool Fixed = false);
}
