using System;
using System.Collections.Generic;

namespace FMScoring;

/// <summary>
/// Per-position population summary reported by a percentile calibration run.
/// </summary>
/// <param name="PositionKey">Position string, e.g. <c>"amc"</c>.</param>
/// <param name="Count">Number of rows scored at this position.</param>
/// <param name="IsFallback">True when the position used a fallback curve.</param>
/// <param name="HasAbilityCurve">True when an ability curve was written for the position.</param>
/// <param name="SuitabilityCount">Suitability population size.</param>
/// <param name="SuitabilityIsFallback">True when the suitability curve used a fallback.</param>
/// <param name="SuitabilityHasAbilityCurve">True when a suitability ability curve was written.</param>
/// <param name="RoleFitCount">Players in the role-fit population for this position.</param>
/// <param name="RoleFitScoredRoles">Roles within this position that were scored.</param>
/// <param name="CurveSource">Which curve outcome this position was written from.</param>
/// <param name="CurveCount">Size of the population behind the curve used.</param>
public sealed record PositionPopulationSummary(
    string PositionKey,
    int Count,
    bool IsFallback,
    bool HasAbilityCurve,
    int SuitabilityCount,
    bool SuitabilityIsFallback,
    bool SuitabilityHasAbilityCurve,
    int RoleFitCount = 0,
    int RoleFitScoredRoles = 0,
    PopulationCurveSource CurveSource = PopulationCurveSource.Competent,
    int CurveCount = 0);

/// <summary>
/// Result of one percentile calibration run.
/// </summary>
/// <param name="DatabasePath">Path of the database the run worked on.</param>
/// <param name="PlayersCalibrated">Number of player rows calibrated.</param>
/// <param name="ProjectionsCalibrated">Number of projection rows calibrated.</param>
/// <param name="Populations">Per-position population summaries.</param>
/// <param name="Elapsed">Wall-clock duration of the run.</param>
public sealed record PercentileResult(
    string DatabasePath,
    long PlayersCalibrated,
    long ProjectionsCalibrated,
    IReadOnlyList<PositionPopulationSummary> Populations,
    TimeSpan Elapsed);
