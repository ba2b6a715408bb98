namespace IxreVia.ViewModels.Charts;

/// <summary>
/// A chart field the "+" picker can offer.
/// </summary>
public sealed record ChartFieldOption(string Name, string Text);

/// <summary>
/// One axis of a composable chart: its field name, the label shown beside it,
/// the decimal places its value is read in, and whether lower is better.
/// </summary>
public sealed record ChartAxis(
    string Name,
    string Label,
    int Places,
    bool LowerIsBetter = false);

/// <summary>
/// What makes a quadrant: the two reference lines and the label each region gets.
/// </summary>
public sealed record ChartQuadrants(
    double X, double Y,
    string Both, string XOnly, string YOnly);

/// <summary>One horizontal line — its y value and what it stands for.</summary>
public sealed record ChartReferenceLine(double Y, string Label);

/// <summary>One band of an age distribution, and how the chart colours it.</summary>
public sealed record AgeBand(int? Min, int? Max, string Label, string Colour);
