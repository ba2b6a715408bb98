namespace IxreVia.ViewModels.Squad;

/// <summary>
///     Where a player's ability normally is across a career.
/// </summary>
public static class SquadPeakAges
{
    /// <summary>
    /// All bounds are inclusive.
    /// </summary>
    public const int First = 18;
    public const int PrimeFrom = 24;
    public const int PeakFrom = 27;
    public const int PeakTo = 30;
    public const int PrimeTo = 31;
    public const int Last = 35;

    /// <summary>
    /// 18–23 is developing, 24–26 prime, 27–30 peak, 31 prime again, and 32–35 declining. Ages
    /// under 18 or over 35 give None.
    /// </summary>
    public static SquadAgeStage StageAt(int age) => age < PeakFrom
        ? age >= First ? age >= PrimeFrom ? SquadAgeStage.Prime : SquadAgeStage.Development : SquadAgeStage.None
        : age <= PrimeTo
            ? age <= PeakTo ? SquadAgeStage.Peak : SquadAgeStage.Prime
            : age <= Last
                ? SquadAgeStage.Decline
                : SquadAgeStage.None;

    /// <summary>
    /// None, and any other value, describes as an empty string.
    /// </summary>
    public static string Describe(SquadAgeStage stage) => stage switch
    {
        SquadAgeStage.Development => "developing",
        SquadAgeStage.Prime => "prime",
        SquadAgeStage.Peak => "peak",
        SquadAgeStage.Decline => "declining",
        _ => "",
    };
}

/// <summary>One year of a player's career bar: where that year is, and what it is called.</summary>
public sealed record SquadPeakCell(SquadAgeStage Stage, string Title);

/// <summary>
///     The peak-age matrix's row for one player: the player, their band, and a cell for each year.
/// </summary>
public sealed record SquadPeakBar(SquadPlannerPlayer Player, SquadBand Band,
    IReadOnlyList<SquadPeakCell> Years)
{
    /// <summary>
    /// Only players in the Transfer band count as targets.
    /// </summary>
    public bool IsTarget => Band == SquadBand.Transfer;
    public string Title { get; init; } = string.Empty;
}
