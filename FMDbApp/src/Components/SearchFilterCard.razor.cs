using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FMDbApp.Components;

/// <summary>
/// One filter in the Search filters panel - a bordered card with the filter's label and a remove
/// ×, whose body is that filter's own control.
/// </summary>
public class SearchFilterCard : ComponentBase
{
    /// <summary>
    /// Tooltip for the whole card; a null value leaves the attribute out.
    /// </summary>
    [Parameter] public string? Title { get; set; }

    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>The filter's control.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The filter's name, shown on the card and in its remove button's tooltip.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One string for both title and aria-label, so tooltip and screen-reader text match. An
        // empty Label gives "Remove the  filter".
        var removeText = "Remove the " + Label + " filter";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fm-fcard");
        builder.AddAttribute(2, "title", Title);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fm-fcard-head");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "fm-flabel");
        builder.AddContent(7, Label);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "fm-fcard-x");
        builder.AddAttribute(12, "title", removeText);
        builder.AddAttribute(13, "aria-label", removeText);
        // With no OnRemove bound, invoking the default callback does nothing, so the card stays.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync()));
        builder.AddContent(15, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "fm-fcard-body");
        // A null ChildContent leaves the body empty.
        builder.AddContent(19, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
