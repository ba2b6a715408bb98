namespace IxreVia.ViewModels.Charts;

/// <summary>A named view-over-the-data the chart offers as a starting point.</summary>
public sealed record ChartPreset( string Key, string Text, string Hint );

/// <summary>
/// What the chart needs from a screen that has one: the data behind it, the fields to chart it on,
/// and the choices, kept on the screen to reopen where the user left it.
/// </summary>
public interface IBubbleChartSource
{
    /// <summary>Fields the chart offers; the axis pickers and the bubble-size picker read from this
    /// one collection.</summary>
    IReadOnlyList<ChartFieldOption> ChartFieldOptions { get; }

    /// <summary>The x-axis choice.</summary>
    string ChartX { get; set; }

    /// <summary>The y-axis choice.</summary>
    string ChartY { get; set; }

    /// <summary>The third axis - the size of each bubble.</summary>
    string ChartSize { get; set; }

    /// <summary>How many of the top bubbles to name.</summary>
    int ChartLabelTop { get; set; }

    /// <summary>What the empty state says: why nothing is drawn.</summary>
    string NothingToChart { get; }

    /// <summary>Whether the chart shows the frontier.</summary>
    bool ChartFrontier { get; set; }

    /// <summary>Pulls the screen's data and hands back the chart.</summary>
    Task<IBubbleChart> LoadChartAsync( CancellationToken ct = default );

    /// <summary>Whether this screen has a season age to colour by.</summary>
    bool CanColourByAge => false;

    /// <summary>Whether the chart colours by season age.</summary>
    bool ChartColourByAge { get => false; set { } }

    /// <summary>The chart's views, as buttons. Empty where a screen has none.</summary>
    IReadOnlyList<ChartPreset> ChartPresets => System.Array.Empty<ChartPreset>();

    /// <summary>The view the mappings currently match, so the button showing it can say so.</summary>
    string? ActiveChartPreset => null;

    /// <summary>Applies the preset with this key to the mappings.</summary>
    void ApplyChartPreset( string key ) { }
}
