using FMDatabase;

namespace FMScoring;

/// <summary>
/// Everything the gate reads off the player: their own nationality, any further
/// nations they are eligible to play for (<see cref="SecondNations" />), and nations
/// where they hold settled status (<see cref="SettledNations" />).
/// </summary>
public readonly record struct PermitPlayer(
    int? NationId,
    IReadOnlyList<int> SecondNations,
    IReadOnlyList<int> SettledNations)
{
    /// <summary>Just the nationality, with no second or settled nations.</summary>
    public static PermitPlayer Of(int? nationId) => new(nationId, [], []);
}
