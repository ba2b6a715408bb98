namespace FMTools.MatchEngine;

/// <summary>
/// Maps a single attribute value to a curve output through Evaluate.
/// </summary>
public interface IAttributeCurve
{
    double Evaluate(double value);
}
