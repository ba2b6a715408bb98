/*
 * Shows every filter the Players view model offers as a tick box, and flips the matching filter on
 * the view model whenever a box is ticked or unticked, raising OnChanged after each change so the
 * parent can react. OnParametersSet first gathers the Identity and attribute VisibilityKeys.
 * Rebuild then sorts the options that match the search into key sections, ordinary sections and
 * two lists of dedicated filters, and the Build helpers draw those lists. IsSelected and
 * ToggleColumn share the two key sets to route each column to its Identity, attribute or score
 * filter, so the sets must be filled before anything is rendered or toggled. Typing in the search
 * box trims the text, rebuilds the lists and opens every position group while the text is
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using IxreVia.ViewModels.Players;

namespace FMDbApp.Components;

/// <summary>
/// Settings → Filters: works the Players page's filters the way the column
/// picker works its columns. Its rows are the picker's own rows — the same
/// options with the same one-line descriptions on hover — so adding and
/// removing a filter reads like showing and hiding a column.
/// </summary>
public class FilterAddDialog : ComponentBase
{
    /// <summary>
    /// Inline SVG written into each position header's count badge through MarkupString, so it is
    /// emitted as markup rather than as escaped text.
    /// </summary>
    private const string TickIcon = """
<svg viewBox="0 0 24 24" width="14" height="14" fill="none" stroke="currentColor"
     stroke-width="2.5" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
  <path d="M5 12.5 10 17.5 19 7" />
</svg>
""";

    /// <summary>
    /// Chevron drawn inside each position's toggle button; its markup is the same whether the row
    /// is open or folded, and only the surrounding element's class changes.
    /// </summary>
    private const string ChevronIcon = """
<svg viewBox="0 0 24 24" width="12" height="12" fill="none" stroke="currentColor"
     stroke-width="2" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
  <path d="M9 6l6 6-6 6" />
</svg>
""";

    /// <summary>
    /// The sections, laid out as the column picker lays them out.
    /// </summary>
    private IReadOnlyList<PlayerColumnBlock> _sections = Array.Empty<PlayerColumnBlock>();

    /// <summary>
    /// The sections shown under "Key filters", figures at the shown position first.
    /// </summary>
    private IReadOnlyList<PlayerColumnBlock> _keySections = Array.Empty<PlayerColumnBlock>();

    /// <summary>
    /// The dedicated filters that ask about the position being shown.
    /// </summary>
    private IReadOnlyList<DedicatedFilterChoice> _atPosition = Array.Empty<DedicatedFilterChoice>();

    /// <summary>
    /// The dedicated filters that narrow the search whatever the position.
    /// </summary>
    private IReadOnlyList<DedicatedFilterChoice> _only = Array.Empty<DedicatedFilterChoice>();

    /// <summary>The Players page's Identity rows.</summary>
    private HashSet<string> _identityKeys = new(StringComparer.Ordinal);

    /// <summary>The attribute rows' VisibilityKeys.</summary>
    private HashSet<string> _attributeKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Captured by BuildSearch on every render and used only on the first render, to move focus
    /// into the input.
    /// </summary>
    private ElementReference _searchBox;

    /// <summary>
    /// Search text after trimming; an empty value means every option matches and lets IsOpen fall
    /// back to the remembered open positions.
    /// </summary>
    private string _search = string.Empty;

    /// <summary>
    /// Owns all filter state. Every tick, count, label and position name is read from it or written
    /// to it, so it must be set before OnParametersSet runs.
    /// </summary>
    [Parameter, EditorRequired]
    public PlayerSearchViewModel Vm { get; set; } = null!;

    /// <summary>
    /// Invoked after every filter change made here: a single tick, a "none" link or Remove all.
    /// Folding a position or typing a search does not invoke it, since those only change this
    /// dialog's own state.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Invoked by the backdrop click, the × button and Done. Nothing here hides the dialog itself,
    /// so the parent has to remove it.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Score-detail and figure-coverage sections are taken out of the ordinary section list and
    /// drawn under "Key filters" instead.
    /// </summary>
    private static bool IsKeySection(PlayerColumnBlock section) =>
        section.Section is PlayerColumnSection.ScoreDetails
                        or PlayerColumnSection.FigureCoverage;

    /// <summary>
    /// Worked example: ShownFilterCount 3 gives "3 in use - tick to add, untick to remove.", while
    /// 0 and 1 each get their own wording. The value is re-read on every render, so it follows
    /// ticks made here.
    /// </summary>
    private string InUseLine
    {
        get
        {
            var shown = Vm.ShownFilterCount;
            return shown switch
            {
                0 => "None in use yet - tick a filter to add it to the popup.",
                1 => "1 in use - tick to add, untick to remove.",
                _ => $"{shown} in use - tick to add, untick to remove.",
            };
        }
    }

    /// <summary>
    /// The outer div is the backdrop, and clicking it closes the dialog; the inner modal stops
    /// click propagation so clicks inside it never reach the backdrop. The integers passed to the
    /// builder are Blazor sequence numbers, which match frames between renders, so each call site
    /// keeps its own fixed number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-modal-backdrop fm-modal-backdrop--sub");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-modal fm-modal-addfilters");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        BuildHead(builder);
        builder.AddMarkupContent(22, "\n\n        ");
        BuildSearch(builder);
        builder.AddMarkupContent(33, "\n\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "fm-modal-body");

        // Shown only when the search leaves all four lists empty; with an empty search every
        // option is listed, so this note always has typed text to echo.
        if (_sections.Count == 0 && _keySections.Count == 0 && _atPosition.Count == 0 && _only.Count == 0)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "fm-filter-note");
            builder.AddAttribute(38, "style", "margin-top:12px");
            builder.AddMarkupContent(39, "Nothing here matches “");
            builder.AddContent(40, _search);
            builder.AddMarkupContent(41, "”.");
            builder.CloseElement();
        }

        // The Key filters block is drawn when any of its three lists has entries; BuildKeyFilters
        // then decides which of its parts to draw.
        if (_atPosition.Count > 0 || _only.Count > 0 || _keySections.Count > 0)
        {
            BuildKeyFilters(builder);
        }

        foreach (var section in _sections)
        {
            BuildSection(builder, section);
        }

        builder.CloseElement();
        builder.AddMarkupContent(149, "\n\n        ");
        BuildFoot(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Title plus the in-use line, with the × button that closes the dialog just as the backdrop
    /// and Done do.
    /// </summary>
    private void BuildHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fm-modal-head");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2 class=\"fm-modal-title\">Add filters</h2>\n                ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "fm-filter-note");
        builder.AddContent(12, InUseLine);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n            ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "fm-modal-head-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "fm-modal-close");
        builder.AddAttribute(19, "aria-label", "Close");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(21, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each keystroke fires oninput, which trims the text and rebuilds the lists before the next
    /// render.
    /// </summary>
    private void BuildSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "fm-addfilters-search");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "search");
        builder.AddAttribute(27, "class", "fm-setup-input");
        builder.AddAttribute(28, "placeholder", "Search filters - a name, attribute, role or figure...");
        builder.AddAttribute(29, "aria-label", "Search the filters");
        builder.AddAttribute(30, "value", _search);
        builder.AddAttribute(31, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        builder.AddElementReferenceCapture(32, value => _searchBox = value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The dedicated filters share one group box: AtPosition choices under the shown position's
    /// name first, then the rest under "Only". Each key section follows in its own box, in the
    /// order Rebuild gave them.
    /// </summary>
    private void BuildKeyFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "fm-cols-section");
        builder.AddMarkupContent(44, "<div class=\"fm-cols-section-head\"><span class=\"fm-cols-section-title\">Key filters</span></div>\n                    ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "fm-keyfilters");

        if (_atPosition.Count > 0 || _only.Count > 0)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "fm-columns-group");

            if (_atPosition.Count > 0)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "fm-columns-group-header");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "fm-section-title");
                builder.AddContent(53, "At ");
                builder.AddContent(54, Vm.Position.DisplayName);
                builder.CloseElement();
                builder.CloseElement();
                foreach (var choice in _atPosition)
                {
                    builder.AddContent(55, Dedicated(choice));
                }
            }

            if (_only.Count > 0)
            {
                builder.AddMarkupContent(56, "<div class=\"fm-columns-group-header fm-keyfilters-gap\"><span class=\"fm-section-title\">Only</span></div>");
                foreach (var choice in _only)
                {
                    builder.AddContent(57, Dedicated(choice));
                }
            }

            builder.CloseElement();
        }

        foreach (var section in _keySections)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "fm-columns-group");
            // Keyed by section so Blazor keeps each box matched to its section when a search adds
            // or removes sections.
            builder.SetKey(section.Section);
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "fm-columns-group-header");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "fm-section-title");
            builder.AddContent(64, SectionTitle(section));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                                    ");
            builder.OpenElement(66, "a");
            builder.AddAttribute(67, "href", "javascript:void(0)");
            // "none" unticks whichever of the section's columns are selected at that moment,
            // through Deselect.
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deselect(section.Columns)));
            builder.AddContent(69, "none");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var subgroup in section.Subgroups)
            {
                // Subgroup headings appear only when a section has more than one subgroup; a lone
                // subgroup's rows sit directly under the section title.
                if (section.Subgroups.Count > 1)
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "fm-columns-phase-header");
                    builder.SetKey(subgroup.Name);
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "class", "fm-columns-phase-title");
                    builder.AddContent(74, subgroup.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                foreach (var column in subgroup.Columns)
                {
                    builder.AddContent(75, Option(column));
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// An ordinary section: a title with a "none" link, then one box per subgroup holding its
    /// Overall rows followed by its foldable position rows.
    /// </summary>
    private void BuildSection(RenderTreeBuilder builder, PlayerColumnBlock section)
    {
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "fm-cols-section");
        builder.SetKey(section.Section);
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "fm-cols-section-head");
        builder.OpenElement(80, "span");
        builder.AddAttribute(81, "class", "fm-cols-section-title");
        builder.AddContent(82, SectionTitle(section));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n                        ");
        builder.OpenElement(84, "a");
        builder.AddAttribute(85, "href", "javascript:void(0)");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deselect(section.Columns)));
        builder.AddContent(87, "none");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n\n                    ");

        builder.OpenElement(89, "div");
        // Attributes sections get an extra modifier class on the container of their groups.
        builder.AddAttribute(90, "class", section.Section == PlayerColumnSection.Attributes
            ? "fm-columns-groups fm-columns-groups--attributes"
            : "fm-columns-groups");

        foreach (var subgroup in section.Subgroups)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", GroupClass(section, subgroup));
            builder.SetKey(subgroup.Name);

            // The subgroup header is skipped only when the section has exactly one subgroup and it
            // carries the section's own name, which would repeat the title. A section with two
            // subgroups always shows both headers.
            if (section.Subgroups.Count != 1 || subgroup.Name != section.Name)
            {
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "fm-columns-group-header");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "fm-section-title");
                builder.AddContent(97, subgroup.Name);
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                                        ");
                builder.OpenElement(99, "a");
                builder.AddAttribute(100, "href", "javascript:void(0)");
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deselect(subgroup.Columns)));
                builder.AddContent(102, "none");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (subgroup.Overall.Count > 0)
            {
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "fm-columns-overall");
                // The "Overall" heading is drawn only when position rows follow, to set the
                // overall rows apart from them.
                if (subgroup.HasPositions)
                {
                    builder.AddMarkupContent(105, "<div class=\"fm-columns-phase-header\"><span class=\"fm-columns-phase-title\">Overall</span></div>");
                }

                foreach (var column in subgroup.Overall)
                {
                    builder.AddContent(106, Option(column));
                }

                builder.CloseElement();
            }

            if (subgroup.HasPositions)
            {
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "fm-columns-positions");
                foreach (var position in subgroup.Positions)
                {
                    BuildPosition(builder, position);
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One foldable position row. Its header holds a toggle button with the chevron and name, plus
    /// a count badge; its body, drawn only while open, holds the figures and then one block per
    /// phase.
    /// </summary>
    private void BuildPosition(RenderTreeBuilder builder, PlayerColumnPositionGroup position)
    {
        var open = IsOpen(position.Key);
        // Both counts are recomputed on every render. For example, 2 ticked out of 7 columns shows
        // "2/7", adds the "--on" class and sets the title to "2 of 7 added"; 0 ticked leaves the
        // plain class.
        var selected = position.Columns.Count(IsSelected);
        var total = position.Columns.Count();

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", open ? "fm-columns-position fm-columns-position--open" : "fm-columns-position");
        builder.SetKey(position.Key);

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "fm-columns-position-head");
        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "type", "button");
        builder.AddAttribute(115, "class", "fm-columns-position-toggle");
        builder.AddAttribute(116, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePosition(position.Key)));
        builder.OpenElement(118, "span");
        builder.AddAttribute(119, "class", "fm-columns-position-chevron");
        builder.AddContent(120, new MarkupString(ChevronIcon));
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n                                                        ");
        builder.OpenElement(122, "span");
        builder.AddAttribute(123, "class", "fm-columns-position-name");
        builder.AddContent(124, position.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                                                    ");
        builder.OpenElement(126, "span");
        builder.AddAttribute(127, "class", selected > 0 ? "fm-columns-position-count fm-columns-position-count--on" : "fm-columns-position-count");
        builder.AddAttribute(128, "title", $"{selected} of {total} added");
        builder.AddContent(129, new MarkupString(TickIcon));
        builder.OpenElement(130, "span");
        builder.AddContent(131, selected);
        builder.AddContent(132, "/");
        builder.AddContent(133, total);
        builder.CloseElement();
        builder.CloseElement();

        // The row's "none" link appears only when the row is open and has at least one ticked
        // column.
        if (open && selected > 0)
        {
            builder.OpenElement(134, "a");
            builder.AddAttribute(135, "href", "javascript:void(0)");
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deselect(position.Columns)));
            builder.AddContent(137, "none");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Open means either a search is active or the key is in _openPositions. Figures rows come
        // first, then each phase under its own heading.
        if (open)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "fm-columns-position-body");
            foreach (var column in position.Figures)
            {
                builder.AddContent(140, Option(column));
            }

            foreach (var phase in position.Phases)
            {
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "fm-columns-phase");
                builder.SetKey(phase.Phase);
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "fm-columns-phase-header");
                builder.OpenElement(145, "span");
                builder.AddAttribute(146, "class", "fm-columns-phase-title");
                builder.AddContent(147, phase.Name);
                builder.CloseElement();
                builder.CloseElement();
                foreach (var column in phase.Columns)
                {
                    builder.AddContent(148, Option(column));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Remove all is disabled while nothing is in use; Done closes the dialog the same way × does.
    /// </summary>
    private void BuildFoot(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "fm-modal-foot");

        builder.OpenComponent<RadzenButton>(152);
        builder.AddComponentParameter(153, "Text", "Remove all");
        builder.AddComponentParameter(154, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllAsync));
        builder.AddComponentParameter(155, "Disabled", Vm.ShownFilterCount == 0);
        builder.AddComponentParameter(156, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(157, "Size", ButtonSize.Small);
        builder.CloseComponent();

        builder.AddMarkupContent(158, "\n            ");

        builder.OpenComponent<RadzenButton>(159);
        builder.AddComponentParameter(160, "Text", "Done");
        builder.AddComponentParameter(161, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(162, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(163, "Size", ButtonSize.Small);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The key sets are rebuilt on every parameter update because the view model's options may have
    /// changed. They must be filled before Rebuild and before the loop below, since IsSelected
    /// reads them.
    /// </summary>
    protected override void OnParametersSet()
    {
        _identityKeys = Vm.IdentityFilterOptions.Select(c => c.VisibilityKey).ToHashSet(StringComparer.Ordinal);
        _attributeKeys = Vm.AttributeFilterOptions.Select(c => c.VisibilityKey)
            .ToHashSet(StringComparer.Ordinal);

        Rebuild();

        // Seeding runs once only; later parameter updates keep whatever folding the user has done
        // since.
        if (_opened)
        {
            return;
        }

        _opened = true;
        // On first open, every position that already has a ticked column starts open, so filters
        // already in use are visible without hunting. The search is still empty at this point, so
        // _sections holds every non-key section.
        foreach (var position in _sections
            .SelectMany(section => section.Subgroups)
            .SelectMany(subgroup => subgroup.Positions)
            .Where(position => position.Columns.Any(IsSelected)))
        {
            _openPositions.Add(position.Key);
        }
    }

    /// <summary>
    /// Set by the first OnParametersSet so that position seeding never repeats.
    /// </summary>
    private bool _opened;

    /// <summary>
    /// Lands the cursor in the search box the moment the dialog opens, so the
    /// options can be narrowed by typing alone.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Runs only on the first render, after BuildSearch has captured the element
                // reference.
                await _searchBox.FocusAsync();
            }
            catch (InvalidOperationException)
            {
                // No JS interop yet at prerender; focus is left as it is.
            }
        }
    }

    /// <summary>
    /// Runs on every parameter update and every keystroke. It groups the matching Identity,
    /// attribute and score options through PlayerColumns.SectionsOf and splits the result into key
    /// and ordinary sections. OrderBy is stable, so the figure-coverage sections (key 0) move ahead
    /// of the score-detail ones (key 1) and otherwise keep their order.
    /// </summary>
    private void Rebuild()
    {
        var blocks = PlayerColumns.SectionsOf(
            Vm.IdentityFilterOptions.Concat(Vm.AttributeFilterOptions).Concat(Vm.ScoreFilterOptions)
                .Where(Matches));

        // The figures at the position being shown come first among the key
        // sections.
        _keySections = blocks
            .Where(IsKeySection)
            .OrderBy(s => s.Section == PlayerColumnSection.FigureCoverage ? 0 : 1)
            .ToList();

        // The remaining sections are each put through PlayerColumns.InPopupOrder before display.
        _sections = blocks
            .Where(s => !IsKeySection(s))
            .Select(PlayerColumns.InPopupOrder)
            .ToList();

        // Dedicated filters are matched on their label alone, then split by AtPosition into the
        // two Key filters groups.
        var dedicated = Vm.DedicatedFilterChoices.Where(c => Matches(c.Label)).ToList();
        _atPosition = dedicated.Where(c => c.AtPosition).ToList();
        _only = dedicated.Where(c => !c.AtPosition).ToList();
    }

    /// <summary>
    /// A column matches when either its filter name or its picker label contains the search text.
    /// </summary>
    private bool Matches(PlayerColumn column) =>
        Matches(column.FilterName) || Matches(column.PickerLabel);

    /// <summary>
    /// This is a case-insensitive substring test, so "ab" matches "Tab"; an empty search matches
    /// everything.
    /// </summary>
    private bool Matches(string text) =>
        _search.Length == 0 || text.Contains(_search, StringComparison.OrdinalIgnoreCase);

    private void OnSearchInput(ChangeEventArgs args)
    {
        // A null value becomes empty, and input that is only whitespace trims to empty, which
        // counts as no search.
        _search = args.Value?.ToString()?.Trim() ?? string.Empty;
        Rebuild();
    }

    /// <summary>
    /// Figure-coverage sections are titled with the view model's scope name; every other section
    /// uses its own name.
    /// </summary>
    private string SectionTitle(PlayerColumnBlock section) =>
        section.Section == PlayerColumnSection.FigureCoverage
            ? $"Figures at {Vm.ScopeDisplayName}"
            : section.Name;

    /// <summary>
    /// An Identity row is selected by its flag, an attribute by its attribute
    /// filter and everything else by its score filter.
    /// </summary>
    private bool IsSelected(PlayerColumn column)
    {
        // Identity is checked before attribute, so a key present in both sets is treated as an
        // Identity row.
        if (_identityKeys.Contains(column.VisibilityKey))
        {
            return Vm.IsIdentityFilterShown(column);
        }

        if (_attributeKeys.Contains(column.VisibilityKey))
        {
            return Vm.IsAttributeFiltered(column);
        }

        return Vm.IsScoreFiltered(column);
    }

    /// <summary>
    /// Routes in the same order as IsSelected, so a row always flips the same filter its tick is
    /// read from. It raises no event itself, which leaves callers free to send one notification for
    /// many toggles.
    /// </summary>
    private void ToggleColumn(PlayerColumn column)
    {
        if (_identityKeys.Contains(column.VisibilityKey))
        {
            Vm.ToggleIdentityFilter(column);
        }
        else if (_attributeKeys.Contains(column.VisibilityKey))
        {
            Vm.ToggleAttributeFilter(column);
        }
        else
        {
            Vm.ToggleScoreFilter(column);
        }
    }

    private async Task ToggleAsync(PlayerColumn column)
    {
        // One OnChanged per tick.
        ToggleColumn(column);
        await OnChanged.InvokeAsync();
    }

    /// <summary>Turns one of the dedicated filters on or off.</summary>
    private async Task ToggleDedicatedAsync(DedicatedFilterChoice choice)
    {
        Vm.ToggleDedicatedFilter(choice.Key);
        await OnChanged.InvokeAsync();
    }

    // ---- position rows (same state, same behaviour as the column picker) ----

    private readonly HashSet<string> _openPositions = new(StringComparer.Ordinal);

    /// <summary>
    /// Search opens every position, so a match can never vanish behind a
    /// folded header.
    /// </summary>
    private bool IsOpen(string key) => _search.Length > 0 || _openPositions.Contains(key);

    /// <summary>
    /// Remove returns false when the key is absent, and the key is then added, so each call flips
    /// the row between open and folded. The flip has no visible effect while a search is active,
    /// because IsOpen then treats every row as open.
    /// </summary>
    private void TogglePosition(string key)
    {
        if (!_openPositions.Remove(key))
        {
            _openPositions.Add(key);
        }
    }

    private async Task Deselect(IEnumerable<PlayerColumn> columns)
    {
        // The selected columns are copied into a list before toggling, because IsSelected changes
        // as filters flip. Only selected columns are toggled, so "none" can never switch a filter
        // on.
        foreach (var column in columns.Where(IsSelected).ToList())
        {
            ToggleColumn(column);
        }

        // Raised once after the whole batch, even when nothing was selected.
        await OnChanged.InvokeAsync();
    }

    private async Task ClearAllAsync()
    {
        // Clears through a single view-model call; OnChanged then tells the parent once.
        Vm.ClearAllFilters();
        await OnChanged.InvokeAsync();
    }

    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// The box's checked state comes from IsSelected at render time. The change handler ignores the
    /// event's value and just toggles, so after the re-render the box shows the view model's state.
    /// </summary>
    private RenderFragment Option(PlayerColumn column) => builder =>
    {
        builder.OpenElement(164, "label");
        builder.AddAttribute(165, "class", "fm-columns-option");
        builder.AddAttribute(166, "title", column.Tooltip);
        builder.OpenElement(167, "input");
        builder.AddAttribute(168, "type", "checkbox");
        builder.AddAttribute(169, "checked", IsSelected(column));
        builder.AddAttribute(170, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleAsync(column)));
        builder.CloseElement();
        builder.AddMarkupContent(171, "\n            ");
        builder.OpenElement(172, "span");
        builder.AddContent(173, column.PickerLabel);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// One dedicated filter as a tick box, styled exactly as
    /// <see cref="Option"/> does.
    /// </summary>
    private RenderFragment Dedicated(DedicatedFilterChoice choice) => builder =>
    {
        builder.OpenElement(174, "label");
        builder.AddAttribute(175, "class", "fm-columns-option");
        builder.AddAttribute(176, "title", choice.Tooltip);
        // Keyed by the choice's Key, so each label and box stays tied to the same dedicated filter
        // as the search shows and hides choices.
        builder.SetKey(choice.Key);
        builder.OpenElement(177, "input");
        builder.AddAttribute(178, "type", "checkbox");
        builder.AddAttribute(179, "checked", Vm.IsDedicatedFilterShown(choice.Key));
        builder.AddAttribute(180, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleDedicatedAsync(choice)));
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n            ");
        builder.OpenElement(182, "span");
        builder.AddContent(183, choice.Label);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The group box for a subgroup: a positions box for one with positions,
    /// flowed columns for Identity rows and a plain group otherwise.
    /// </summary>
    private static string GroupClass(PlayerColumnBlock section, PlayerColumnSubgroup subgroup)
    {
        // The positions layout wins over the Identity flowed layout when a subgroup has positions.
        if (subgroup.HasPositions)
        {
            return "fm-columns-group fm-columns-group--positions";
        }

        return section.Section == PlayerColumnSection.Identity
            ? "fm-columns-group fm-columns-group--flowed"
            : "fm-columns-group";
    }
}
