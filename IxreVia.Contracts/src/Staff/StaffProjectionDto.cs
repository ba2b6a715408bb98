namespace IxreVia.Contracts.Staff;

/// <summary>
/// One person's backroom projection: the game it was computed for, its points, and the date it
/// was taken as of.
/// </summary>
public sealed record StaffProjectionDto(
    StaffGame Game,
    IReadOnlyList<StaffProjectionModel.Point> Points,
    string? AsOf = null)
{
    /// <summary>For responses that carry no data: empty points.</summary>
    public static StaffProjectionDto Empty { get; } = new(StaffGame.Fm26, [], null);
}
