/*
 * Renders one toggle button whose class, aria-pressed state, tooltip and label all follow Kept. A
 * click never changes Kept itself; it reports the inverted value through OnToggle, so the parent
 * owns the state and must pass the new value back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FMDbApp.Components;

public class KeepButton : ComponentBase
{
    [Parameter] public bool Kept { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public EventCallback<bool> OnToggle { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "fm-keep " + (Kept ? "on" : ""));
        builder.AddAttribute(3, "aria-pressed", Kept ? "true" : "false");
        builder.AddAttribute(4, "title", Kept
    ? "Kept: the hub counts " + Name + "'s contract when it runs out. Click to stop."
    : "Keep " + Name + ": the hub counts his contract when it runs out.");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Func<System.Threading.Tasks.Task>)(() => this.OnToggle.InvokeAsync(!Kept))));
        // Stops the click from bubbling, so a click handler on an enclosing element does not also
        // fire.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddContent(7, Kept ? "✓ Keep" : "+ Keep");
        builder.CloseElement(); // </button>
    }
}
