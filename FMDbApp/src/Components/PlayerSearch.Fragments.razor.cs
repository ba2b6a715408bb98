/*
 * Builds pieces of the player search page as hand-written RenderFragment delegates: filter cards,
 * column pickers, modals, position pills and data grid columns. Each fragment reads state from Vm,
 * Shortlist or page fields such as _selectedSetup, _setupPendingDelete, _setupName and
 * _slotPickFor. It wires Radzen and plain HTML controls back to that state through
 * EventCallback.Factory.Create with this as receiver, so the component re-renders after every
 * handler. Filter cards are removed through Vm.ToggleDedicatedFilter with a string key, or through
 * Vm.RemoveAttributeFilter and Vm.RemoveScoreFilter for rows. The column pickers and both grid
 * builders leave out the Name column, and the grid builders number the remaining columns for
 * GridColumn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

/// <summary>
/// The player search page: filters, column setups, modals and grids.
/// </summary>
public partial class PlayerSearch : ComponentBase, IDisposable
{
    /// <summary>
    /// A compact world reputation range box - a minimum and a maximum - bounded to <c>0..10000</c>.
    /// </summary>
    private RenderFragment NumberRangeControl() => __builder =>
    {
        // Both boxes share this upper bound. The bounds are cast to decimal? because the numeric
        // component's Min and Max parameters are declared that way. Parameters set through the
        // builder must already have the declared type.
        const int w = 10_000;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-fbox");
        __builder.OpenComponent<RadzenNumeric<int>>(2);
        __builder.AddComponentParameter(3, "Min", (decimal?)0);
        __builder.AddComponentParameter(4, "Max", (decimal?)w);
        __builder.AddComponentParameter(5, "Style", "width: 66px");
        // Value, ValueChanged and ValueExpression together are what @bind-Value would produce. The
        // box shows the view model's minimum and writes every change straight back to it, and the
        // expression lets validation inside an edit form find the bound property.
        __builder.AddComponentParameter(6, "Value", Vm.MinWorldReputation);
        __builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => Vm.MinWorldReputation = v));
        __builder.AddComponentParameter(8, "ValueExpression",
            (Expression<Func<int>>)(() => Vm.MinWorldReputation));
        __builder.CloseComponent();
        // AddMarkupContent inserts the dash as raw markup. AddContent would escape "&ndash;" and
        // show it literally.
        __builder.AddMarkupContent(9, " &ndash; ");
        // The maximum box mirrors the minimum box, with its own sequence numbers, and writes to
        // MaxWorldReputation. Each box is bounded to 0..10000 on its own.
        __builder.OpenComponent<RadzenNumeric<int>>(10);
        __builder.AddComponentParameter(11, "Min", (decimal?)0);
        __builder.AddComponentParameter(12, "Max", (decimal?)w);
        __builder.AddComponentParameter(13, "Style", "width: 66px");
        __builder.AddComponentParameter(14, "Value", Vm.MaxWorldReputation);
        __builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => Vm.MaxWorldReputation = v));
        __builder.AddComponentParameter(16, "ValueExpression",
            (Expression<Func<int>>)(() => Vm.MaxWorldReputation));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>The dedicated in-shortlist filter: a button that toggles it, and the selected shortlist's name.</summary>
    private RenderFragment InShortlistFilter() => __builder =>
    {
        // The close button clears nothing itself. It hands the "inShortlist" key to
        // Vm.ToggleDedicatedFilter, the same call the skill and role fit cards make with their own
        // keys.
        __builder.OpenComponent<RadzenButton>(0);
        __builder.AddComponentParameter(1, "Icon", "close");
        __builder.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Base);
        __builder.AddComponentParameter(3, "Variant", Variant.Text);
        __builder.AddComponentParameter(4, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.ToggleDedicatedFilter("inShortlist")));
        __builder.CloseComponent();

        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "fm-fcard-text");
        // The shortlist name is added as text, not markup, so it is escaped and shown as typed
        // between the fixed words, e.g. "In the Strikers shortlist".
        __builder.AddContent(7, "In the ");
        __builder.AddContent(8, Shortlist.CurrentName);
        __builder.AddContent(9, " shortlist");
        __builder.CloseElement();
    };

    /// <summary>One chip tier - Essential or Key - of a custom role fit filter.</summary>
    /// <param name="tier">The tier this chip row selects.</param>
    /// <param name="scope">The search whose role the tier's score belongs to.</param>
    private RenderFragment FitTierChips(ProfileFilterTier tier, SearchScope scope) => __builder =>
    {
        // The chip list is fetched again on every render and narrowed to the requested tier, so
        // one call per tier yields separate rows. A tier with no chips renders nothing.
        foreach (ProfileFilterChip chip in Vm.FitTierChips(scope).Where(c => c.Tier == tier))
        {
            // A foreach variable is fresh on every pass, so each chip's handler captures its own
            // chip. A chip's key is its scope's role fit filter key.
            void toggle() =>
                Vm.ToggleDedicatedFilter(chip.Key);

            // type="button" keeps the chip from submitting an enclosing form. Every chip reuses
            // sequence numbers 0 to 3, which Blazor allows inside a loop because the numbers only
            // need to match the same code location across renders.
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "type", "button");
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, toggle));
            __builder.AddContent(3, chip.Text);
            __builder.CloseElement();
        }
    };

    /// <summary>One scope's role fit card: its role and the minimum role fit of a single role fit filter.</summary>
    /// <param name="scope">The search whose role the card shows.</param>
    private RenderFragment RoleFitFilterContent(SearchScope scope) => __builder =>
    {
        // The role dropdown searches display names case-insensitively and stores the profile's
        // Key. Its Value is read from scope.RoleId, and a pick is not written back here.
        // OnScopeRoleChangedAsync receives the scope and the chosen key and decides what changes.
        __builder.OpenComponent<RadzenDropDown<string>>(0);
        __builder.AddComponentParameter(1, "Data", Vm.ScoreProfiles);
        __builder.AddComponentParameter(2, "TextProperty", "DisplayName");
        __builder.AddComponentParameter(3, "ValueProperty", "Key");
        __builder.AddComponentParameter(4, "AllowFiltering", true);
        __builder.AddComponentParameter(5, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        __builder.AddComponentParameter(6, "Value", scope.RoleId);
        __builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<string>(this, roleId => OnScopeRoleChangedAsync(scope, roleId)));
        __builder.AddComponentParameter(8, "Style", "min-width: 170px");
        __builder.CloseComponent();

        // Only added scopes get the remove button. It toggles the scope's own role fit filter key
        // rather than removing the scope directly.
        if (!scope.IsPrimary)
        {
            __builder.OpenComponent<RadzenButton>(9);
            __builder.AddComponentParameter(10, "Icon", "close");
            __builder.AddComponentParameter(11, "ButtonStyle", ButtonStyle.Base);
            __builder.AddAttribute(12, "title", "Remove search from comparison");
            __builder.AddComponentParameter(13, "Variant", Variant.Text);
            __builder.AddComponentParameter(14, "Click",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.ToggleDedicatedFilter(scope.RoleFitFilterKey)));
            __builder.CloseComponent();
        }

        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "fm-fbox");
        // The minimum role fit is bounded to 0..20 and bound two-way to the scope object itself.
        // Each scope card therefore edits its own threshold, not a shared view model field.
        __builder.OpenComponent<RadzenNumeric<int>>(17);
        __builder.AddComponentParameter(18, "Min", (decimal?)0);
        __builder.AddComponentParameter(19, "Max", (decimal?)20);
        __builder.AddComponentParameter(20, "Style", "width: 46px");
        __builder.AddComponentParameter(21, "Value", scope.MinRoleFit);
        __builder.AddComponentParameter(22, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => scope.MinRoleFit = v));
        __builder.AddComponentParameter(23, "ValueExpression",
            (Expression<Func<int>>)(() => scope.MinRoleFit));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>One skill's band filter: a toggle and its "or better" band dropdown.</summary>
    private RenderFragment SkillFilterContent(MatchEngineSkillDescription only) => __builder =>
    {
        // The loop picks the view model's own skill entry matching only.Key. With one match the
        // card renders once, with no match it renders nothing, and duplicate keys would render one
        // button and dropdown per entry.
        foreach (MatchEngineSkillDescription skill in Vm.Skills.Where(s => s.Key == only.Key))
        {
            // The dedicated filter key is the skill key with a "skill:" prefix, so a skill keyed
            // Pace toggles "skill:Pace".
            void toggle() => Vm.ToggleDedicatedFilter($"skill:{skill.Key}");

            __builder.OpenComponent<RadzenButton>(0);
            __builder.AddComponentParameter(1, "Icon", "close");
            __builder.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Base);
            __builder.AddComponentParameter(3, "Variant", Variant.Text);
            __builder.AddComponentParameter(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
            __builder.CloseComponent();

            // The dropdown passes each item to its template as dynamic, and the cast unboxes it to
            // SkillBand, which requires every entry of Vm.BandMinimums to be a non-null band. The
            // nested builder b has its own sequence numbering, so 13 does not clash with the outer
            // frames.
            RenderFragment<dynamic> template = band => b =>
                b.AddContent(13, IxreVia.ViewModels.Players.SkillBands.Name((SkillBand)band) + " or better");

            // The dropdown is typed SkillBand? so that AllowClear can send null. Clearing passes
            // null to SetSkillBandMinimum, and the empty box shows the "Any" placeholder. The
            // current choice is read back from Vm.SkillBandMinimum on each render.
            __builder.OpenComponent<RadzenDropDown<SkillBand?>>(5);
            __builder.AddComponentParameter(6, "Value", Vm.SkillBandMinimum(skill.Key));
            __builder.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<SkillBand?>(this, band => Vm.SetSkillBandMinimum(skill.Key, band)));
            __builder.AddComponentParameter(8, "Data", Vm.BandMinimums);
            __builder.AddComponentParameter(9, "AllowClear", true);
            __builder.AddComponentParameter(10, "Placeholder", "Any");
            __builder.AddComponentParameter(11, "Style", "width: 138px");
            __builder.AddComponentParameter(12, "Template", template);
            __builder.CloseComponent();
        }
    };

    /// <summary>
    /// One attribute filter row: a remove button and a compact min-max number pair bounded to <c>0..20</c>.
    /// </summary>
    /// <param name="row">The row filter row being edited</param>
    private RenderFragment AttributeFilterContent(AttributeFilterRow row) => __builder =>
    {
        // The setters capture this row, so each rendered row writes to its own AttributeFilterRow.
        // An emptied box sends null and then shows its min or max placeholder.
        void setMin(int? v) => row.Min = v;
        void setMax(int? v) => row.Max = v;

        __builder.OpenComponent<RadzenButton>(0);
        __builder.AddComponentParameter(1, "Icon", "close");
        __builder.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Base);
        __builder.AddComponentParameter(3, "Variant", Variant.Text);
        __builder.AddComponentParameter(4, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.RemoveAttributeFilter(row)));
        __builder.CloseComponent();

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "fm-fbox");
        // The boxes are int?, so a row can have only one side set, e.g. Min 15 with Max null. Both
        // boxes are bounded to 0..20.
        __builder.OpenComponent<RadzenNumeric<int?>>(7);
        __builder.AddComponentParameter(8, "Value", row.Min);
        __builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int?>(this, setMin));
        __builder.AddComponentParameter(10, "Min", (decimal?)0);
        __builder.AddComponentParameter(11, "Max", (decimal?)20);
        __builder.AddComponentParameter(12, "Placeholder", "min");
        __builder.AddComponentParameter(13, "Style", "width: 46px");
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, " &ndash; ");
        __builder.OpenComponent<RadzenNumeric<int?>>(15);
        __builder.AddComponentParameter(16, "Value", row.Max);
        __builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<int?>(this, setMax));
        __builder.AddComponentParameter(18, "Min", (decimal?)0);
        __builder.AddComponentParameter(19, "Max", (decimal?)20);
        __builder.AddComponentParameter(20, "Placeholder", "max");
        __builder.AddComponentParameter(21, "Style", "width: 46px");
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>
    /// One score filter row: a remove button and a min-max pair bounded to the column's filter bounds.
    /// </summary>
    private RenderFragment ScoreFilterContent(ScoreFilterRow row,
            (int, int) bounds) => __builder =>
    {
        // The remove button hands this row object to Vm.RemoveScoreFilter. No string key is
        // involved, unlike the dedicated filter cards.
        __builder.OpenComponent<RadzenButton>(0);
        __builder.AddComponentParameter(1, "Icon", "close");
        __builder.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Base);
        __builder.AddComponentParameter(3, "Variant", Variant.Text);
        __builder.AddComponentParameter(4, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.RemoveScoreFilter(row)));
        __builder.CloseComponent();

        // The caller works the bounds out once and both boxes share them, so min and max always
        // have the same range and width.
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "fm-fbox");
        // The minimum is written straight onto the row. As with the attribute rows, an emptied box
        // sends null.
        __builder.OpenComponent<RadzenNumeric<int?>>(7);
        __builder.AddComponentParameter(8, "Value", row.Min);
        __builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, v => row.Min = v));
        // The score boxes take their range from the column's bounds, not from a fixed 0..20 as the
        // attribute rows do.
        __builder.AddComponentParameter(10, "Min", (decimal?)bounds.Item1);
        __builder.AddComponentParameter(11, "Max", (decimal?)bounds.Item2);
        __builder.AddComponentParameter(12, "Placeholder", "min");
        __builder.AddComponentParameter(13, "Style", BoundsBoxStyle(bounds));
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, " &ndash; ");
        __builder.OpenComponent<RadzenNumeric<int?>>(15);
        __builder.AddComponentParameter(16, "Value", row.Max);
        __builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, v => row.Max = v));
        __builder.AddComponentParameter(18, "Min", (decimal?)bounds.Item1);
        __builder.AddComponentParameter(19, "Max", (decimal?)bounds.Item2);
        __builder.AddComponentParameter(20, "Placeholder", "max");
        __builder.AddComponentParameter(21, "Style", BoundsBoxStyle(bounds));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>Select-all / select-none links for one block of columns.</summary>
    private RenderFragment SectionActions(PlayerColumnBlock section) => __builder =>
    {
        // Both links use href "#" so they render as links. Preventing the default click action
        // stops the browser from following "#", which would change the URL fragment and scroll to
        // the top.
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "fm-cols-actions");
        __builder.OpenElement(2, "a");
        __builder.AddAttribute(3, "href", "#");
        // Select all and select none pass the whole block's column list, section.Columns, to
        // SetColumnsVisible with true or false.
        __builder.AddAttribute(4, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetColumnsVisible(section.Columns, true)));
        __builder.AddEventPreventDefaultAttribute(5, "onclick", true);
        __builder.AddContent(6, "select all");
        __builder.CloseElement();
        __builder.OpenElement(7, "a");
        __builder.AddAttribute(8, "href", "#");
        __builder.AddAttribute(9, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetColumnsVisible(section.Columns, false)));
        __builder.AddEventPreventDefaultAttribute(10, "onclick", true);
        __builder.AddContent(11, "select none");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Select-all / select-none links for one subgroup of a column block.
    /// </summary>
    private RenderFragment SubgroupActions(PlayerColumnBlock section,
            PlayerColumnSubgroup subgroup) => __builder =>
    {
        // Same layout as SectionActions, but limited to subgroup.Columns, so each subgroup of a
        // multi-subgroup block can be shown or hidden on its own.
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "fm-cols-actions");
        __builder.OpenElement(2, "a");
        __builder.AddAttribute(3, "href", "#");
        __builder.AddAttribute(4, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetColumnsVisible(subgroup.Columns, true)));
        __builder.AddEventPreventDefaultAttribute(5, "onclick", true);
        __builder.AddContent(6, "select all");
        __builder.CloseElement();
        __builder.OpenElement(7, "a");
        __builder.AddAttribute(8, "href", "#");
        __builder.AddAttribute(9, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Vm.SetColumnsVisible(subgroup.Columns, false)));
        __builder.AddEventPreventDefaultAttribute(10, "onclick", true);
        __builder.AddContent(11, "select none");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>A column block: its column checkboxes and select-all actions.</summary>
    private RenderFragment ColumnSection(PlayerColumnBlock section) => __builder =>
    {
        // A block with exactly one subgroup is drawn flat: the block's own actions and plain
        // checkboxes, with no "?" info buttons. Any other count, zero included, takes the grouped
        // branch, which renders nothing when there are no subgroups.
        if (section.Subgroups.Count == 1)
        {
            PlayerColumnSubgroup subgroup = section.Subgroups[0];

            __builder.AddContent(0, SectionActions(section));

            // Name is left out of every checkbox list here, as it is in GridColumns and
            // GridHeader.
            foreach (PlayerColumn column in subgroup.Columns.Where(c => c.Property != "Name"))
            {
                // A checkbox change carries a bool in e.Value. A null value becomes false through
                // the ?? operator, so such a change hides the column.
                void handle(ChangeEventArgs e) =>
                    Vm.SetColumnVisible(column, (bool?)e.Value ?? false);

                __builder.OpenElement(1, "label");
                __builder.OpenElement(2, "input");
                __builder.AddAttribute(3, "type", "checkbox");
                // checked is set from IsColumnVisible on every render, so the box follows the view
                // model even after select all or select none changed it.
                __builder.AddAttribute(4, "checked", Vm.IsColumnVisible(column));
                __builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, handle));
                __builder.CloseElement();
                __builder.AddContent(6, column.Property);
                __builder.CloseElement();
            }
        }
        else
        {
            // Subgroups with no columns, or whose only column is Name, are skipped, so no actions
            // appear above an empty list.
            foreach (PlayerColumnSubgroup subgroup in section.Subgroups.Where(g => g.Columns.Any(k => k.Property != "Name")))
            {
                // Each branch uses its own sequence numbers, 0 to 6 and 7 to 17, so the diff can
                // tell the two layouts apart.
                __builder.AddContent(7, SubgroupActions(section, subgroup));

                foreach (PlayerColumn column in subgroup.Columns.Where(c => c.Property != "Name"))
                {
                    void handle(ChangeEventArgs e) =>
                        Vm.SetColumnVisible(column, (bool?)e.Value ?? false);

                    // In the grouped layout each column also gets a "?" button, whose handler
                    // captures that column for ToggleAbout.
                    void ShowColumnInfo() => ToggleAbout(column);

                    __builder.OpenElement(8, "label");
                    __builder.OpenElement(9, "input");
                    __builder.AddAttribute(10, "type", "checkbox");
                    __builder.AddAttribute(11, "checked", Vm.IsColumnVisible(column));
                    __builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, handle));
                    __builder.CloseElement();
                    __builder.AddContent(13, column.Property);
                    __builder.CloseElement();
                    __builder.OpenElement(14, "button");
                    __builder.AddAttribute(15, "type", "button");
                    __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, ShowColumnInfo));
                    __builder.AddContent(17, "?");
                    __builder.CloseElement();
                }
            }
        }
    };

    /// <summary>
    /// The "more search criteria" modal: its scrim closes it, and its button opens the filters unless
    /// <paramref name="other"/> is set.
    /// </summary>
    private RenderFragment FilterModal(bool other, Action close) => __builder =>
    {
        // When other is set, the MORE button does nothing. Otherwise it calls OpenFilters. A click
        // on the scrim runs close in both cases.
        void handle()
        {
            if (!other)
            {
                OpenFilters();
            }
        }

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-modal-scrim");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, close));
        __builder.CloseElement();
        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, handle));
        __builder.AddContent(6, "MORE");
        __builder.CloseElement();
    };

    /// <summary>
    /// The column setups picker modal - opened from the COLS button.
    /// </summary>
    private RenderFragment SetupsModal() => __builder =>
    {
        // The preset is looked up on each render by a case-insensitive name match with
        // _selectedSetup. While _selectedSetup is null, string.Equals returns false for every
        // preset, so selectedPreset is null and no DELETE button shows.
        ColumnPreset? selectedPreset = Vm.Setups.Presets
            .FirstOrDefault(p => p.Name.Equals(_selectedSetup, StringComparison.OrdinalIgnoreCase));

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-setups-pick");
        __builder.OpenElement(2, "label");
        __builder.AddContent(3, "Columns:");
        __builder.OpenComponent<RadzenDropDown<string>>(4);
        __builder.AddComponentParameter(5, "Data", Vm.Setups.Presets);
        __builder.AddComponentParameter(6, "TextProperty", "Name");
        __builder.AddComponentParameter(7, "ValueProperty", "Name");
        __builder.AddComponentParameter(8, "Value", _selectedSetup);
        // Picking an entry only stores its name. The next render finds the matching preset and
        // adds the DELETE button.
        __builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<string>(this, name => _selectedSetup = name));
        __builder.AddComponentParameter(10, "Style", "min-width: 170px");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        if (selectedPreset is not null)
        {
            // The non-null copy is what deletePreset captures. Clicking DELETE only records the
            // preset's name in _setupPendingDelete, which switches the block below to the
            // confirmation text.
            ColumnPreset preset = selectedPreset;

            void deletePreset() => _setupPendingDelete = preset.Name;

            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "type", "button");
            __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, deletePreset));
            __builder.AddContent(14, "DELETE");
            __builder.CloseElement();
        }

        // While a delete is pending, the name input and RESET are hidden and only the question is
        // shown, with the setup name added as escaped text.
        if (_setupPendingDelete is null)
        {
            __builder.OpenElement(15, "input");
            __builder.AddAttribute(16, "value", _setupName);
            // The change event fires when the input's value is committed, e.g. on blur or Enter,
            // not on each keystroke, so _setupName updates once per edit.
            __builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CreateSetup));
            __builder.CloseElement();
            __builder.OpenElement(18, "button");
            __builder.AddAttribute(19, "type", "button");
            __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, () => Vm.ResetColumns()));
            __builder.AddContent(21, "RESET");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(22, "p");
            __builder.AddAttribute(23, "class", "fm-cmp-text");
            __builder.AddContent(24, "Delete the ");
            __builder.AddContent(25, _setupPendingDelete);
            __builder.AddContent(26, " setup?");
            __builder.CloseElement();
        }
        // CreateSetup is a local function, so it can be declared after this return and still be
        // used by the input handler above.
        return;

        void CreateSetup(ChangeEventArgs e)
        {
            // A null value becomes the empty string, so this handler never sets _setupName to
            // null.
            _setupName = e.Value?.ToString() ?? string.Empty;
        }
    };

    /// <summary>The modal for picking a squad slot for a player; its scrim and close button dismiss it.</summary>
    private RenderFragment SlotPickerModal() => __builder =>
    {
        // Nothing renders while no slot pick is in progress. The scrim and the close button both
        // clear _slotPickFor, and the next render then returns here, which hides the modal.
        if (_slotPickFor is not { } picking)
        {
            return;
        }

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-modal-scrim");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => _slotPickFor = null));
        __builder.CloseElement();
        __builder.OpenComponent<RadzenButton>(3);
        __builder.AddComponentParameter(4, "Icon", "close");
        __builder.AddComponentParameter(5, "ButtonStyle", ButtonStyle.Base);
        __builder.AddComponentParameter(6, "Variant", Variant.Text);
        __builder.AddComponentParameter(7, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _slotPickFor = null));
        __builder.CloseComponent();
    };

    /// <summary>One scope card: the scope's role picker and a button that removes the scope.</summary>
    /// <param name="scope">The card's scope.</param>
    public RenderFragment ForecastCard(SearchScope scope)
    {
        // Unlike RoleFitFilterContent, this card has no IsPrimary check, so the close button
        // appears for every scope. It calls RemoveScopeAsync with the scope instead of toggling a
        // filter key.
        return new RenderFragment(__builder =>
        {
            __builder.OpenComponent<RadzenDropDown<string>>(0);
            __builder.AddComponentParameter(1, "Data", Vm.ScoreProfiles);
            __builder.AddComponentParameter(2, "TextProperty", "DisplayName");
            __builder.AddComponentParameter(3, "ValueProperty", "Key");
            __builder.AddComponentParameter(4, "Value", scope.RoleId);
            __builder.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<string>(this, roleId => OnScopeRoleChangedAsync(scope, roleId)));
            __builder.CloseComponent();

            __builder.OpenComponent<RadzenButton>(6);
            __builder.AddComponentParameter(7, "Icon", "close");
            __builder.AddComponentParameter(8, "ButtonStyle", ButtonStyle.Base);
            __builder.AddComponentParameter(9, "Variant", Variant.Text);
            __builder.AddComponentParameter(10, "Click",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveScopeAsync(scope)));
            __builder.CloseComponent();
        });
    }

    /// <summary>One position of a scope card's choice: a clickable pill that sets the scope's position.</summary>
    /// <param name="scope">The card's scope.</param>
    /// <param name="position">The position offered.</param>
    private RenderFragment PositionPill(SearchScope scope,
            ScoredPosition position) => __builder =>
    {
        // set returns the Task from SetScopePositionAsync, so the EventCallback awaits it and
        // re-renders after it finishes.
        Task set() => SetScopePositionAsync(scope, position.Key);

        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, set));
        __builder.AddContent(3, position.Key);
        __builder.CloseElement();
    };

    /// <summary>One position of the page's choice: a clickable pill that sets the page's position.</summary>
    /// <param name="position">The position offered.</param>
    private RenderFragment PositionPill(ScoredPosition position) => __builder =>
    {
        // The page-level pill is the same button with SetPositionAsync in place of the scope
        // setter, and the position key as its text.
        Task set() => SetPositionAsync(position.Key);

        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, set));
        __builder.AddContent(3, position.Key);
        __builder.CloseElement();
    };

    /// <summary>Builds the grid's data columns: every selected column, in order.</summary>
    /// <param name="criteria">The columns to build</param>
    /// <param name="firstSeen">The optional first-seen cell for a discovery search's Name column</param>
    /// <param name="rowAction">The optional trailing select/add control of a whole-database grid</param>
    private RenderFragment GridColumns(List<PlayerColumn> criteria,
            RenderFragment<PlayerRow>? firstSeen = null,
            RenderFragment<PlayerRow>? rowAction = null) => __builder =>
    {
        // columnIndex counts only the columns passed to GridColumn. For criteria Name, Age, Value,
        // Age gets index 0 and Value index 1. These columns are built with false, where GridHeader
        // passes true.
        int columnIndex = 0;

        foreach (PlayerColumn column in criteria.Where(c => c.Property != "Name"))
        {
            __builder.AddContent(304, GridColumn(column, columnIndex++, false));
        }

        // A Name column is added only when a first-seen cell is given. It comes after the data
        // columns, and its cell is whatever firstSeen renders for the row.
        if (firstSeen is not null)
        {
            // nameCell adapts firstSeen to a RenderFragment<PlayerRow> for the column's Template.
            // Its __builder parameter is the cell's builder, not the grid's.
            RenderFragment nameCell(PlayerRow player) => __builder =>
            {
                __builder.AddContent(325, firstSeen(player));
            };

            __builder.OpenComponent<RadzenDataGridColumn<PlayerRow>>(320);
            __builder.AddComponentParameter(321, "Property", "Name");
            __builder.AddComponentParameter(322, "Template", new RenderFragment<PlayerRow>(nameCell));
            __builder.CloseComponent();
        }

        // The optional row action is the grid's last column.
        if (rowAction is not null)
        {
            // This column sets no Property, only a Template, so each cell holds just the control
            // that rowAction renders for its row.
            RenderFragment actionCell(PlayerRow player) => __builder =>
            {
                __builder.AddContent(333, rowAction(player));
            };

            __builder.OpenComponent<RadzenDataGridColumn<PlayerRow>>(330);
            __builder.AddComponentParameter(331, "Template", new RenderFragment<PlayerRow>(actionCell));
            __builder.CloseComponent();
        }
    };

    /// <summary>Builds the grid's grouped header: each group's label over its columns.</summary>
    /// <param name="criteria">The columns to show.</param>
    private RenderFragment GridHeader(List<PlayerColumn> criteria) => __builder =>
    {
        // Each group's first index is taken as the header is built, and its column fragment counts
        // on from it on every render. Groups of 2 and 3 columns get indices 0 and 1, then 2, 3 and 4.
        int columnIndex = 0;

        // GroupBy keeps groups in the order in which their first column appears in criteria, and
        // columns within a group keep their order. The group key, PinnedGroup, doubles as the
        // header label.
        foreach (IGrouping<string, PlayerColumn> group in
                 criteria.Where(c => c.Property != "Name").GroupBy(c => c.PinnedGroup!))
        {
            // header renders only the group's label. The grouped fragment below supplies the child
            // columns.
            RenderFragment header = __builder =>
            {
                __builder.OpenElement(313, "span");
                __builder.AddAttribute(314, "class", "fm-col-group fm-col-group--pinned");
                __builder.AddContent(315, group.Key);
                __builder.CloseElement();
            };

            int firstIndex = columnIndex;
            columnIndex += group.Count();
            RenderFragment grouped = __builder =>
            {
                int index = firstIndex;
                foreach (PlayerColumn column in group)
                {
                    __builder.AddContent(317, GridColumn(column, index++, true));
                }
            };

            // Each group becomes one outer grid column. Its HeaderTemplate is the label and its
            // Columns are the group's own columns, built with true where GridColumns passes false.
            __builder.OpenComponent<RadzenDataGridColumn<PlayerRow>>(310);
            __builder.AddComponentParameter(311, "HeaderTemplate", header);
            __builder.AddComponentParameter(312, "Columns", grouped);
            __builder.CloseComponent();
        }
    };
}
