/*
 * Builds the identity filter controls of the player search by hand with RenderTreeBuilder, binding
 * each input two-way to a property on Vm through AddBinding so that edits write straight back to
 * the view model. Text, checkbox and dropdown filters are emitted directly. Numeric from–to
 * filters go through RenderRange, which puts two RenderNumeric boxes in one div and wraps each box
 * in its own region. The Remove…Chip methods each hand one fixed key string to RemoveIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

public partial class PlayerSearch : ComponentBase, IDisposable
{
    // Two-way binding of a Radzen input to a view-model property.
    void AddBinding<T>(RenderTreeBuilder builder, int sequence, T value, Action<T> setter, Expression<Func<T>> expression)
    {
        // Emits the same three parameters that @bind-Value would, taking sequence, sequence + 1
        // and sequence + 2, so a caller must leave those two following numbers unused. Creating
        // the callback with this as receiver makes the component re-render after the setter runs.
        builder.AddComponentParameter(sequence, "Value", value);
        builder.AddComponentParameter(sequence + 1, "ValueChanged", EventCallback.Factory.Create<T>(this, setter));
        builder.AddComponentParameter(sequence + 2, "ValueExpression", expression);
    }

    // One bounded integer box of a "from – to" range.
    void RenderNumeric(RenderTreeBuilder builder, int sequence, decimal max, string style,
        int value, Action<int> setter, Expression<Func<int>> expression)
    {
        // The region gives the numeric box its own sequence space, so the inner numbers 0 to 6 can
        // restart for each box and the two calls from RenderRange do not clash.
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenNumeric<int>>(0);
        // Both ends are set, so a box accepts only 0 up to max; for the height filter that is 0 to
        // 230.
        builder.AddComponentParameter(1, "Min", (decimal?)0m);
        builder.AddComponentParameter(2, "Max", (decimal?)max);
        builder.AddComponentParameter(3, "Style", style);
        AddBinding(builder, 4, value, setter, expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lays out a from box, an en dash and a to box inside a div with class fm-fbox. Both boxes
    /// share the same upper bound and width, and each is bounded only against 0 and max, never
    /// against the other box.
    /// </summary>
    void RenderRange(RenderTreeBuilder builder, decimal max, string style,
        int low, Action<int> setLow, Expression<Func<int>> lowExpression,
        int high, Action<int> setHigh, Expression<Func<int>> highExpression)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-fbox");
        RenderNumeric(builder, 2, max, style, low, setLow, lowExpression);
        builder.AddMarkupContent(3, " &ndash; ");
        RenderNumeric(builder, 4, max, style, high, setHigh, highExpression);
        builder.CloseElement();
    }

    void RenderClubFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenTextBox>(0);
        builder.AddComponentParameter(1, "Placeholder", "Search club...");
        builder.AddComponentParameter(2, "Style", "width: 170px");
        // The club text box is disabled while HasNoClub is true, which is the value the checkbox
        // further down is bound to.
        builder.AddComponentParameter(3, "Disabled", Vm.HasNoClub);
        builder.AddComponentParameter(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
        AddBinding<string>(builder, 5, Vm.ClubSearch, value => Vm.ClubSearch = value, () => Vm.ClubSearch);
        // Besides the bound ValueChanged, this writes ClubSearch on every input event, so the view
        // model holds the text as it is typed; a null event value leaves ClubSearch null.
        builder.AddComponentParameter(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { Vm.ClubSearch = e.Value?.ToString(); }));
        builder.CloseComponent();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "fm-check");
        builder.OpenComponent<RadzenCheckBox<bool>>(11);
        builder.AddComponentParameter(12, "Name", "noclub");
        AddBinding<bool>(builder, 13, Vm.HasNoClub, value => Vm.HasNoClub = value, () => Vm.HasNoClub);
        builder.CloseComponent();
        builder.AddMarkupContent(16, " ");
        builder.AddMarkupContent(17, "<span>Has no club</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Passes the key PositionSummary, not the PositionFilters property name, to RemoveIdentity.
    /// </summary>
    void RemovePositionChip() => RemoveIdentity("PositionSummary");

    void RenderPositionFilter(RenderTreeBuilder builder)
    {
        // Multiple selection makes the bound value an IEnumerable of strings; once more than two
        // are picked, the box shows the SelectedItemsText word positions in place of the
        // individual names.
        builder.OpenComponent<RadzenDropDown<IEnumerable<string>>>(0);
        builder.AddComponentParameter(1, "Data", Vm.PositionOptions);
        builder.AddComponentParameter(2, "Multiple", true);
        builder.AddComponentParameter(3, "AllowClear", true);
        builder.AddComponentParameter(4, "MaxSelectedLabels", 2);
        builder.AddComponentParameter(5, "Placeholder", "Any");
        builder.AddComponentParameter(6, "SelectedItemsText", "positions");
        builder.AddComponentParameter(7, "Style", "width: 190px");
        AddBinding<IEnumerable<string>>(builder, 8, Vm.PositionFilters, value => Vm.PositionFilters = value, () => Vm.PositionFilters);
        builder.CloseComponent();
    }

    void RemoveNationChip() => RemoveIdentity("Nation");

    void RenderNationFilter(RenderTreeBuilder builder)
    {
        // Single-select dropdown whose filter box lets the user type to narrow the nation list;
        // the chosen string goes to NationFilter.
        builder.OpenComponent<RadzenDropDown<string>>(0);
        builder.AddComponentParameter(1, "Data", Vm.NationOptions);
        builder.AddComponentParameter(2, "AllowFiltering", true);
        builder.AddComponentParameter(3, "Style", "width: 170px");
        AddBinding<string>(builder, 4, Vm.NationFilter, value => Vm.NationFilter = value, () => Vm.NationFilter);
        builder.CloseComponent();
    }

    void RemoveGenderChip() => RemoveIdentity("Gender");

    void RenderGenderFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDropDown<string>>(0);
        builder.AddComponentParameter(1, "Data", Vm.GenderOptions);
        builder.AddComponentParameter(2, "Style", "width: 110px");
        AddBinding<string>(builder, 3, Vm.GenderFilter, value => Vm.GenderFilter = value, () => Vm.GenderFilter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Passes the key IsNewgen, matching neither the NewgenFilter property nor the method name.
    /// </summary>
    void RemoveNewgenChip() => RemoveIdentity("IsNewgen");

    void RenderNewgenFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenDropDown<string>>(0);
        builder.AddComponentParameter(1, "Data", Vm.NewgenOptions);
        builder.AddComponentParameter(2, "Style", "width: 150px");
        AddBinding<string>(builder, 3, Vm.NewgenFilter, value => Vm.NewgenFilter = value, () => Vm.NewgenFilter);
        builder.CloseComponent();
    }

    void RemoveTraitsChip() => RemoveIdentity("Traits");

    void RenderTraitFilter(RenderTreeBuilder builder)
    {
        // Works like the position dropdown but adds typed filtering that ignores case, so typing
        // in lower case still matches capitalised trait names.
        builder.OpenComponent<RadzenDropDown<IEnumerable<string>>>(0);
        builder.AddComponentParameter(1, "Data", Vm.TraitOptions);
        builder.AddComponentParameter(2, "Multiple", true);
        builder.AddComponentParameter(3, "AllowClear", true);
        builder.AddComponentParameter(4, "AllowFiltering", true);
        builder.AddComponentParameter(5, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(6, "MaxSelectedLabels", 2);
        builder.AddComponentParameter(7, "Placeholder", "Any");
        builder.AddComponentParameter(8, "SelectedItemsText", "traits");
        builder.AddComponentParameter(9, "Style", "width: 260px");
        AddBinding<IEnumerable<string>>(builder, 10, Vm.TraitFilters, value => Vm.TraitFilters = value, () => Vm.TraitFilters);
        builder.CloseComponent();
    }

    void RemoveAgeChip() => RemoveIdentity("Age");

    void RenderAgeFilter(RenderTreeBuilder builder)
    {
        // Age takes its upper bound from Vm.AgeCeiling, whereas height and current ability use
        // fixed limits written in their own methods.
        RenderRange(builder, Vm.AgeCeiling, "width: 46px",
            Vm.MinAge, value => Vm.MinAge = value, () => Vm.MinAge,
            Vm.MaxAge, value => Vm.MaxAge = value, () => Vm.MaxAge);
    }

    void RemoveHeightChip() => RemoveIdentity("HeightCm");

    void RenderHeightFilter(RenderTreeBuilder builder)
    {
        // The int limit converts implicitly to the decimal max parameter of RenderRange.
        int maxHeight = 230;
        RenderRange(builder, maxHeight, "width: 52px",
            Vm.MinHeightCm, value => Vm.MinHeightCm = value, () => Vm.MinHeightCm,
            Vm.MaxHeightCm, value => Vm.MaxHeightCm = value, () => Vm.MaxHeightCm);
    }

    void RemoveCurrentAbilityChip() => RemoveIdentity("CurrentAbility");

    void RenderCurrentAbilityFilter(RenderTreeBuilder builder)
    {
        // Current ability boxes accept 0 to 200, and both ends bind to the Min and Max current
        // ability properties.
        int maxAbility = 200;
        RenderRange(builder, maxAbility, "width: 46px",
            Vm.MinCurrentAbility, value => Vm.MinCurrentAbility = value, () => Vm.MinCurrentAbility,
            Vm.MaxCurrentAbility, value => Vm.MaxCurrentAbility = value, () => Vm.MaxCurrentAbility);
    }

    /// <summary>
    /// Passes the key PotentialAbility to RemoveIdentity in the same way as the other chip
    /// removers.
    /// </summary>
    void RemovePotentialAbilityChip() => RemoveIdentity("PotentialAbility");
}
