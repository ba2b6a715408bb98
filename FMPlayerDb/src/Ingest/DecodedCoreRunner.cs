/*
 * Async, cancellable signature for running a decoded-core job, with two progress sinks and an
 * after-core callback.
 */
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Ingest;

public delegate Task<DecodedCoreResult> DecodedCoreRunner(
    DecodedCoreJob job,
    IProgress<BuildProgress> progress,
    IProgress<BuildProgress> build,
    Func<CancellationToken, Task> afterCore,
    CancellationToken cancellationToken);
