using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FMDbApp.Components;

/// <summary>
/// A stat rendered as an FM-style progress ring: a thin arc filling according to the value
/// against its maximum, the number in the middle, and an optional unit tag under it.
///
/// Colouring: red under 45% filled, amber between, green from 70% up.
///
/// The backing viewBox is a square whose side is `Size`; the stroke and the text sizes scale
/// from it.
/// </summary>
public class ProgressRing : ComponentBase
{
    [Parameter] public double? Value { get; set; }
    [Parameter] public double Maximum { get; set; } = 200;
    /// <summary>Arbitrary text inside the ring in place of the formatted value.</summary>
    [Parameter] public string? Display { get; set; }
    [Parameter] public string? Caption { get; set; }
    [Parameter] public string? Title { get; set; }

    /// <summary>The unit tag shown under the number; blank shows none.</summary>
    [Parameter] public string Tag { get; set; } = string.Empty;

    /// <summary>The backing square's side in CSS pixels.</summary>
    [Parameter] public double Size { get; set; } = 64;

    /// <summary>
    /// Display wins even when Value is set, and a null Value shows a dash. "0.#" keeps one decimal,
    /// so 12.34 shows "12.3" and 15 shows "15".
    /// </summary>
    private string Text => Display ?? (Value is { } v ? v.ToString("0.#", CultureInfo.InvariantCulture) : "—");
    private double Stroke => Size < 60 ? 5 : 6;
    /// <summary>
    /// Leaves a stroke width on each side plus 6 px of margin. At the default Size of 64 that is
    /// (64 - 12 - 6) / 2 = 23.
    /// </summary>
    private double Radius => (Size - Stroke * 2 - 6) / 2;
    private double Center => Size / 2;

    /// <summary>
    /// Zero when there is no value or Maximum is not positive. For example, 150 of the default 200
    /// gives 75, which is green.
    /// </summary>
    private double Percent => Value is { } v && Maximum > 0 ? Math.Clamp(v / Maximum * 100, 0, 100) : 0;

    // Scaled to the square, and smaller for longer text so it still fits inside the circle.
    private double ValueSize => Math.Round(Size * (Text.Length > 4 ? 0.19 : 0.235));
    private double TagSize => Math.Max(7, Math.Round(Size * 0.13));

    private string Dash
    {
        get
        {
            // The dash is the filled length and the gap is the whole circumference, so exactly one
            // arc shows. Radius 23 at 75% gives "108.38 144.51".
            var circumference = 2 * Math.PI * Radius;
            var filled = circumference * Percent / 100;
            return $"{filled.ToString("0.##", CultureInfo.InvariantCulture)} {circumference.ToString("0.##", CultureInfo.InvariantCulture)}";
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in SVG attributes, whatever the
    /// user's locale.
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both thresholds are inclusive: exactly 70 is green and exactly 45 is amber.
    /// </summary>
    private string Colour => Percent >= 70 ? "var(--green)" : Percent >= 45 ? "var(--amber)" : "var(--red)";

    /// <summary>
    /// Sequence numbers are fixed literals, one per call site, so the renderer can match elements
    /// across renders while the optional blocks come and go.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fm-ring");
        __builder.AddAttribute(2, "title", Title);

        __builder.OpenElement(3, "svg");
        __builder.AddAttribute(4, "width", F(Size));
        __builder.AddAttribute(5, "height", F(Size));
        __builder.AddAttribute(6, "viewBox", "0 0 " + F(Size) + " " + F(Size));
        __builder.AddAttribute(7, "role", "img");
        __builder.AddAttribute(8, "aria-label", Tag + " " + Text);

        // Track ring, always full length.
        __builder.OpenElement(9, "circle");
        __builder.AddAttribute(10, "cx", F(Center));
        __builder.AddAttribute(11, "cy", F(Center));
        __builder.AddAttribute(12, "r", F(Radius));
        __builder.AddAttribute(13, "fill", "none");
        __builder.AddAttribute(14, "style", "stroke: var(--ring-track)");
        __builder.AddAttribute(15, "stroke-width", F(Stroke));
        __builder.CloseElement();

        // Filled ring, rotated to start at 12 o'clock and run clockwise like FM's.
        if (Percent > 0)
        {
            __builder.OpenElement(16, "circle");
            __builder.AddAttribute(17, "cx", F(Center));
            __builder.AddAttribute(18, "cy", F(Center));
            __builder.AddAttribute(19, "r", F(Radius));
            __builder.AddAttribute(20, "fill", "none");
            __builder.AddAttribute(21, "style", "stroke: " + Colour);
            __builder.AddAttribute(22, "stroke-width", F(Stroke));
            __builder.AddAttribute(23, "stroke-linecap", "round");
            __builder.AddAttribute(24, "stroke-dasharray", Dash);
            __builder.AddAttribute(25, "transform", $"rotate(-90 {F(Center)} {F(Center)})");
            __builder.CloseElement();
        }

        // Value and tag.
        __builder.OpenElement(26, "text");
        __builder.AddAttribute(27, "x", F(Center));
        // SVG y is the text baseline. With a tag, the value sits slightly above centre to leave
        // room below; otherwise it drops about a third of its size to look centred.
        __builder.AddAttribute(28, "y", F(Center + (Tag.Length > 0 ? -ValueSize * 0.12 : ValueSize * 0.35)));
        __builder.AddAttribute(29, "text-anchor", "middle");
        __builder.AddAttribute(30, "class", "fm-ring-value");
        __builder.AddAttribute(31, "font-size", F(ValueSize));
        __builder.AddContent(32, Text);
        __builder.CloseElement();

        if (Tag.Length > 0)
        {
            __builder.OpenElement(33, "g");
            __builder.OpenElement(34, "text");
            __builder.AddAttribute(35, "x", F(Center));
            __builder.AddAttribute(36, "y", F(Center + ValueSize * 0.8));
            __builder.AddAttribute(37, "text-anchor", "middle");
            __builder.AddAttribute(38, "class", "fm-ring-tag");
            __builder.AddAttribute(39, "font-size", F(TagSize));
            __builder.AddContent(40, Tag);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (!string.IsNullOrEmpty(Caption))
        {
            __builder.OpenElement(41, "span");
            __builder.AddAttribute(42, "class", "fm-ring-caption");
            __builder.AddContent(43, Caption);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
