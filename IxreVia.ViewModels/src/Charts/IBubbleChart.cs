using System.Text.Json.Nodes;

namespace IxreVia.ViewModels.Charts;

/// <summary>A chart ready to draw (<see cref="IBubbleChartSource.LoadChartAsync"/>): what the chart script gets and the words around it.</summary>
public interface IBubbleChart
{
    /// <summary>The bubbles and the settings that say what they mean, for the chart script.</summary>
    JsonObject Payload();

    /// <summary>The sentence under the chart.</summary>
    string Caption();

    /// <summary>What to show instead of an empty chart, or null when there are points.</summary>
    string? EmptyMessage { get; }
}
