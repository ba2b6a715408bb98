namespace FMScoring;

/// <summary>
/// The calibration models, built at most once and handed out after scoring has finished.
/// </summary>
internal sealed class ProjectionCalibration
{
    private readonly Task _scored;
    private readonly object _gate = new();
    private Task<PopulationCalibrationPass.Models>? _models;

    /// <summary>Waits on the scoring task before handing out models.</summary>
    public ProjectionCalibration(Task scored)
    {
        _scored = scored;
    }

    /// <summary>
    /// Returns the models once scoring has finished. A frozen models object wins; otherwise
    /// <paramref name="build"/> runs once. Callers sharing this instance share the same task.
    /// </summary>
    public Task<PopulationCalibrationPass.Models> ModelsAsync(
        Func<Task<PopulationCalibrationPass.Models>> build)
    {
        // The lock makes concurrent first calls create exactly one task.
        lock (_gate)
        {
            // Frozen is read only on the first call. Changing it afterwards does not affect this
            // instance. A faulted task stays cached, so every later caller sees the same failure
            // and build is not retried.
            return _models ??= Frozen is { } frozen
                ? AfterScoringAsync(frozen)
                : BuildAfterScoringAsync(build);
        }
    }

    /// <summary>
    /// When set, <see cref="ModelsAsync"/> returns this models object instead of building one.
    /// </summary>
    internal static PopulationCalibrationPass.Models? Frozen { get; set; }

    private async Task<PopulationCalibrationPass.Models> AfterScoringAsync(
        PopulationCalibrationPass.Models models)
    {
        await _scored.ConfigureAwait(false);
        return models;
    }

    private async Task<PopulationCalibrationPass.Models> BuildAfterScoringAsync(
        Func<Task<PopulationCalibrationPass.Models>> build)
    {
        // Build only starts after scoring completes. If scoring faults or is cancelled, build
        // never runs and the returned task carries that outcome.
        await _scored.ConfigureAwait(false);
        return await build().ConfigureAwait(false);
    }

    /// <summary>Rows calibrated this run.</summary>
    public long Calibrated { get; set; }
}
