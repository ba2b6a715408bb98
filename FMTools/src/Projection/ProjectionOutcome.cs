namespace FMTools.Projection;

/// <summary>
/// The ownership-neutral projection payload used by the shared ranking and
/// range queries. Both the scouted and owned pipelines produce this, adapted
/// from their own result shapes.
/// </summary>
public sealed record ProjectionOutcome(
    IReadOnlyDictionary<AttributeType, int> ProjectedAttributes,
    double EstimatedGrowthBudget,
    HeightProjectionResult Height,
    string? Model = null)
{
    /// <summary>
    /// Adapts a generated-player projection, tagging the model build that
    /// produced it so per-model accuracy tracking can attribute results.
    /// </summary>
    public static ProjectionOutcome From(AttributeProjectionResult result) =>
        new(result.ProjectedAttributes, result.EstimatedGrowthBudget, result.Height,
            ProjectionModel.Id);
}
