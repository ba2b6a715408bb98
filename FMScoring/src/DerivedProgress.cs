namespace FMScoring;

/// <summary>
/// Reports the current phase and rough progress of a derived-data refresh.
/// </summary>
public sealed record DerivedProgress(DerivedStage Stage, string Detail, double Fraction, bool Finished = false, bool Waiting = false);
