using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// A bounded unit of work the build runs after its own pipeline. It reports its fraction, from
/// <paramref name="progressFrom"/> over <paramref name="progressSpan"/>, through
/// <paramref name="progress"/> and honors <paramref name="cancellationToken"/>.
/// </summary>
public delegate Task BuildFinishStep(
    string working,
    double progressFrom,
    double progressSpan,
    IProgress<BuildProgress> progress,
    CancellationToken cancellationToken);
