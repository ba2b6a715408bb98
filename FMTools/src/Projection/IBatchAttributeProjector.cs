namespace FMTools.Projection;

/// <summary>
/// Projects a list of inputs asynchronously, with optional integer progress reports and
/// cancellation.
/// </summary>
public interface IBatchAttributeProjector
{
    Task<IReadOnlyList<ProjectionOutcome>> ProjectAsync(
        IReadOnlyList<HiddenProjectionInput> inputs,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}
