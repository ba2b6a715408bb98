namespace IxreVia.Contracts.Careers;

/// <summary>How far a read model's build has got.</summary>
public enum CareerBuildStatus
{
    /// <summary>
    /// Empty is 0, so an unset status reads as Empty.
    /// </summary>
    Empty,
    Queued,
    Building,
    Ready,
    Failed,
}
