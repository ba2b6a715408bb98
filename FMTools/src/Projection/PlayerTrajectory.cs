namespace FMTools.Projection;

/// <summary>
/// Today's attribute values plus the sampled trajectory from today to
/// retirement.
/// </summary>
public sealed record PlayerTrajectory(
    IReadOnlyList<TrajectoryPoint> Path,
    int PeakAge,
    int PeakAbility)
{
    /// <summary>
    /// The path must hold at least one point, because Today and End index it directly and throw on
    /// an empty list.
    /// </summary>
    public TrajectoryPoint Today => Path[0];

    public TrajectoryPoint End => Path[^1];

    /// <summary>The trajectory point at a given age, if on the path.</summary>
    public TrajectoryPoint? At(int age) => Path.FirstOrDefault(point => point.Age == age);
}

public sealed record TrajectoryPoint(
    int Age,
    int CurrentAbility,
    IReadOnlyDictionary<AttributeType, int> Attributes);
