/*
 * Renders the pickers for a bubble chart (axes, bubble size, labels, age colouring and trade-off
 * rings) and has a JavaScript module draw the chart into a div. Every picker change writes its
 * choice onto Source and calls DrawAsync. DrawAsync cancels any earlier draw, loads a spec from
 * Source and passes its payload to the module's render function, together with a reference back to
 * this component. The script calls back through OnPointClicked and OnBrushed. Brushed ids are held
 * until the user presses the button that raises OnSelect. The first draw waits until after the
 * first render, because only then does the captured element reference point at a real element.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.ViewModels.Charts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;

namespace FMDbApp.Components;

public class BubbleChart : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Set by the element reference capture during rendering. It is passed to the script on every
    /// render and dispose call.
    /// </summary>
    ElementReference _canvas;
    /// <summary>
    /// Imported on the first draw that gets a spec, then reused by every later draw and by
    /// DisposeAsync.
    /// </summary>
    IJSObjectReference? _module;
    /// <summary>
    /// Created once and handed to every render call so the script can reach the [JSInvokable]
    /// methods. It is disposed last in DisposeAsync.
    /// </summary>
    DotNetObjectReference<BubbleChart>? _self;
    /// <summary>
    /// Token source of the newest draw. Each draw cancels the previous one and replaces it, so an
    /// older draw can see that it was superseded.
    /// </summary>
    CancellationTokenSource? _drawing;
    /// <summary>
    /// Ids from the last box drag. Every draw clears them, so the selection note never counts
    /// players from an earlier plot.
    /// </summary>
    IReadOnlyList<long> _brushed = [];
    /// <summary>
    /// True while a draw is loading. It disables the preset and swap buttons and shows the Plotting
    /// overlay instead of any message.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Overlay text shown when not busy: the source's NothingToChart text, the spec's EmptyMessage,
    /// or an error from a failed draw.
    /// </summary>
    string? _message;
    string? _caption;

    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>What the chart plots.</summary>
    [Parameter, EditorRequired] public IBubbleChartSource? Source { get; set; }

    /// <summary>Raised with the id of a player whose bubble was clicked.</summary>
    [Parameter] public EventCallback<long> OnOpenPlayer { get; set; }

    /// <summary>Raised with the players inside a dragged box, for the grid to narrow itself down.</summary>
    [Parameter] public EventCallback<IReadOnlyList<long>> OnSelect { get; set; }

    /// <summary>
    /// Source is dereferenced with the null-forgiving operator, so a missing Source throws here.
    /// Sequence numbers are fixed literals and are reused on each loop pass, which keeps Blazor's
    /// diffing stable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The quick-chart row appears only when the source offers at least one preset.
        if (Source!.ChartPresets is { Count: > 0 } presets)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fm-chart-presets");
            builder.AddMarkupContent(2, "<span class=\"fm-flabel\">Quick charts</span>");
            foreach (var preset in presets)
            {
                builder.OpenComponent<RadzenButton>(3);
                builder.AddComponentParameter(4, "Text", preset.Text);
                builder.AddComponentParameter(5, "title", preset.Hint);
                // The lambda captures this iteration's preset, so each button applies its own key.
                builder.AddComponentParameter(6, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => PresetAsync(preset.Key)));
                builder.AddComponentParameter(7, "Disabled", _busy);
                // Marks the preset currently applied on the source as the primary button.
                builder.AddComponentParameter(8, "ButtonStyle", Source.ActiveChartPreset == preset.Key ? ButtonStyle.Primary : ButtonStyle.Light);
                builder.AddComponentParameter(9, "Size", ButtonSize.Small);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "fm-chart-pickers");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "fm-field");
        builder.AddMarkupContent(14, "<span class=\"fm-flabel\" title=\"The statistic along the bottom.\">Across (X)</span>");
        builder.OpenComponent<RadzenDropDown<string>>(15);
        builder.AddComponentParameter(16, "Value", Source.ChartX);
        // Each picker passes only its own named argument, so PickAsync leaves the other settings
        // untouched.
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => PickAsync(x: v)));
        builder.AddComponentParameter(18, "Data", Source.ChartFieldOptions);
        builder.AddComponentParameter(19, "TextProperty", "Text");
        builder.AddComponentParameter(20, "ValueProperty", "Name");
        builder.AddComponentParameter(21, "AllowFiltering", true);
        builder.AddComponentParameter(22, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(23, "Style", "width: 290px");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "fm-field");
        builder.AddMarkupContent(26, "<span class=\"fm-flabel\" title=\"The statistic up the side.\">Up (Y)</span>");
        builder.OpenComponent<RadzenDropDown<string>>(27);
        builder.AddComponentParameter(28, "Value", Source.ChartY);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => PickAsync(y: v)));
        builder.AddComponentParameter(30, "Data", Source.ChartFieldOptions);
        builder.AddComponentParameter(31, "TextProperty", "Text");
        builder.AddComponentParameter(32, "ValueProperty", "Name");
        builder.AddComponentParameter(33, "AllowFiltering", true);
        builder.AddComponentParameter(34, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(35, "Style", "width: 290px");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "fm-field");
        builder.AddMarkupContent(38, "<span class=\"fm-flabel\" title=\"Optional. Sizes and shades each bubble by a third statistic - bigger and deeper gold is more. Leave it empty for equal small points.\">Bubble size (optional)</span>");
        builder.OpenComponent<RadzenDropDown<string>>(39);
        builder.AddComponentParameter(40, "Value", Source.ChartSize);
        // sizeChanged is needed because clearing this dropdown yields a null size, which PickAsync
        // could not otherwise tell apart from "not given".
        builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => PickAsync(size: v, sizeChanged: true)));
        builder.AddComponentParameter(42, "Data", Source.ChartFieldOptions);
        builder.AddComponentParameter(43, "TextProperty", "Text");
        builder.AddComponentParameter(44, "ValueProperty", "Name");
        builder.AddComponentParameter(45, "AllowFiltering", true);
        builder.AddComponentParameter(46, "AllowClear", true);
        builder.AddComponentParameter(47, "Placeholder", "None - equal points");
        builder.AddComponentParameter(48, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
        builder.AddComponentParameter(49, "Style", "width: 290px");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "fm-field");
        builder.AddMarkupContent(52, "<span class=\"fm-flabel\" title=\"Names the first lines in the grid's sort. Names that would overlap another are hidden.\">Name the top</span>");
        builder.OpenComponent<RadzenDropDown<int>>(53);
        builder.AddComponentParameter(54, "Value", Source.ChartLabelTop);
        builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<int>(this, (int v) => LabelAsync(v)));
        builder.AddComponentParameter(56, "Data", BubblePlot.LabelChoices);
        builder.AddComponentParameter(57, "Style", "width: 90px");
        // Shows 0 as "None" and any other int as its number. A non-int value also shows "None".
        builder.AddAttribute(58, "Template", (RenderFragment<object>)(n => inner =>
            inner.AddContent(59, n is int i ? (i == 0 ? "None" : i.ToString()) : "None")));
        builder.AddAttribute(60, "ValueTemplate", (RenderFragment<object>)(n => inner =>
            inner.AddContent(61, n is int i ? (i == 0 ? "None" : i.ToString()) : "None")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<RadzenButton>(62);
        builder.AddComponentParameter(63, "Text", "Swap axes");
        builder.AddComponentParameter(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SwapAsync));
        builder.AddComponentParameter(65, "Disabled", _busy);
        builder.AddComponentParameter(66, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(67, "Size", ButtonSize.Small);
        builder.CloseComponent();

        // The age checkbox appears only when the source says it can colour by age.
        if (Source.CanColourByAge)
        {
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "class", "fm-check");
            builder.AddAttribute(70, "title", "Colours each bubble by age: 21 and under, 22-25, 26-29, 30 and over. The bubble size figure still sizes the bubbles, without its gold shade.");
            builder.OpenComponent<RadzenCheckBox<bool>>(71);
            builder.AddComponentParameter(72, "Value", Source.ChartColourByAge);
            builder.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => ToggleAsync(colourByAge: v)));
            builder.AddComponentParameter(74, "Name", "chart-age");
            builder.CloseComponent();
            builder.AddMarkupContent(75, "<span>Colour by age</span>");
            builder.CloseElement();
        }

        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "class", "fm-check");
        builder.AddAttribute(78, "title", "Rings in red the players nobody on the chart beats on both figures, joins them with a dashed line and dims the rest. Higher is better, except for asking price, wage and age, where lower is.");
        builder.OpenComponent<RadzenCheckBox<bool>>(79);
        builder.AddComponentParameter(80, "Value", Source.ChartFrontier);
        builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => ToggleAsync(frontier: v)));
        builder.AddComponentParameter(82, "Name", "chart-frontier");
        builder.CloseComponent();
        builder.AddMarkupContent(83, "<span>Best trade-offs</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "fm-chart-frame");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "fm-chart-canvas");
        // Fills _canvas each render; the script draws inside this div.
        builder.AddElementReferenceCapture(88, value => _canvas = value);
        builder.CloseElement();
        // The busy overlay takes precedence, so a message is shown only once loading ends.
        if (_busy)
        {
            builder.AddMarkupContent(89, "<div class=\"fm-chart-overlay\"><span class=\"br-boot-text\">Plotting&hellip;</span></div>");
        }
        else if (_message is not null)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "fm-chart-overlay");
            builder.OpenElement(92, "span");
            builder.AddContent(93, _message);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "fm-chart-selection");
        // Example: 1234 ids render as "1,234 players in the box.", and one id as "1 player in the
        // box.".
        if (_brushed.Count > 0)
        {
            builder.OpenElement(96, "span");
            builder.AddContent(97, _brushed.Count.ToString("N0"));
            builder.AddContent(98, " player");
            builder.AddContent(99, _brushed.Count == 1 ? "" : "s");
            builder.AddContent(100, " in the box.");
            builder.CloseElement();
            builder.OpenComponent<RadzenButton>(101);
            builder.AddComponentParameter(102, "Text", "Show them in the grid");
            // The field is read when clicked, so the button sends the latest brushed ids.
            builder.AddComponentParameter(103, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(_brushed)));
            builder.AddComponentParameter(104, "ButtonStyle", ButtonStyle.Primary);
            builder.AddComponentParameter(105, "Size", ButtonSize.Small);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(106, "<span class=\"fm-filter-note\">Pick the box tool (top right) and drag over the chart to narrow the grid to those players.</span>");
        }
        builder.CloseElement();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "fm-filter-note fm-chart-caption");
        builder.AddContent(109, _caption);
        builder.AddMarkupContent(110, "\n    Scroll to zoom, or drag a box with the zoom tool; click a point to open the player.\n    ");
        // With a preset active, the dashed lines may be preset thresholds rather than medians.
        builder.AddContent(111, Source.ActiveChartPreset is null ? "Dashed lines are the medians of what is plotted." : "Dashed lines are the medians of what is plotted, or the thresholds and reference the caption names.");
        builder.CloseElement();
    }

    /// <summary>
    /// Later redraws come from picker events, so only the first render triggers a draw here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await DrawAsync();
    }

    /// <summary>
    /// Null x or y means "keep the current axis". Size changes only when sizeChanged is set, so a
    /// null size can clear it.
    /// </summary>
    Task PickAsync(string? x = null, string? y = null, string? size = null, bool sizeChanged = false)
    {
        if (x is not null) Source!.ChartX = x;
        if (y is not null) Source!.ChartY = y;
        if (sizeChanged) Source!.ChartSize = size;
        return DrawAsync();
    }

    Task PresetAsync(string key) { Source!.ApplyChartPreset(key); return DrawAsync(); }

    Task ToggleAsync(bool? colourByAge = null, bool? frontier = null)
    {
        if (colourByAge is bool a) Source!.ChartColourByAge = a;
        if (frontier is bool f) Source!.ChartFrontier = f;
        return DrawAsync();
    }

    Task LabelAsync(int top) { Source!.ChartLabelTop = top; return DrawAsync(); }

    Task SwapAsync()
    {
        // The tuple reads both values before either is written. For example, X "a" and Y "b"
        // become X "b" and Y "a".
        var (x, y) = (Source!.ChartY, Source!.ChartX);
        Source.ChartX = x;
        Source.ChartY = y;
        return DrawAsync();
    }

    /// <summary>Loads what is plotted and hands it to the chart script, cancelling any draw still under way.</summary>
    async Task DrawAsync()
    {
        // Cancelling first lets an earlier draw still awaiting LoadChartAsync notice it lost and
        // stop before touching state.
        _drawing?.Cancel();
        var drawing = _drawing = new CancellationTokenSource();
        _busy = true;
        _message = null;
        _brushed = [];
        // Renders the busy overlay and clears the old selection before the load is awaited.
        StateHasChanged();

        try
        {
            var spec = await Source!.LoadChartAsync(drawing.Token);
            // A superseded draw leaves the fields to the newer draw. Its finally block also skips
            // clearing _busy.
            if (drawing.IsCancellationRequested) return;

            // A null spec means there is nothing to plot. The source supplies the text and the
            // caption is cleared; the script is not called.
            if (spec is null)
            {
                _message = Source.NothingToChart;
                _caption = null;
                return;
            }

            _caption = spec.Caption();
            // A spec may still carry an EmptyMessage, which is shown as an overlay on top of the
            // drawn chart.
            _message = spec.EmptyMessage;
            // The module and the object reference are created once and kept for the component's
            // lifetime.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/bubble-chart.js");
            _self ??= DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("render", _canvas, spec.Payload(), _self);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _message = "The chart could not be drawn: " + ex.Message; }
        finally
        {
            // Only the newest draw clears _busy and re-renders. A cancelled one, including one
            // cancelled by DisposeAsync, does not call StateHasChanged.
            if (!drawing.IsCancellationRequested) { _busy = false; StateHasChanged(); }
        }
    }

    /// <summary>Called from Javascript when a bubble is clicked.</summary>
    [JSInvokable]
    public Task OnPointClicked(long uniqueId) => OnOpenPlayer.InvokeAsync(uniqueId);

    /// <summary>Called from Javascript when a box has been dragged, with the ids inside it.</summary>
    [JSInvokable]
    public void OnBrushed(long[] uniqueIds)
    {
        // Replaces the selection wholesale and re-renders so the count and button appear. The next
        // draw clears it.
        _brushed = uniqueIds;
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops an in-flight draw from rendering after disposal.
        _drawing?.Cancel();
        if (_module is not null)
        {
            // The script is told to release the canvas before the module reference goes. A dropped
            // circuit throws JSDisconnectedException, which is ignored because the browser side is
            // already gone.
            try { await _module.InvokeVoidAsync("dispose", _canvas); await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
        // Disposed after the script has let go of the canvas.
        _self?.Dispose();
    }
}
