/*
 * Immutable record for one maximum-player limit, typed by TypeId and optionally tied to a
 * competition, a team and a start and end year, with a lookup that turns known type ids into
 * identifier strings.
 */
namespace FMDatabase.EllaDex;

public sealed record MaxPlayerRule(int TypeId, int? CompetitionId, int? TeamId, int Value, int? StartYear, int? EndYear)
{
    public const int NoLimit = -1;
    /// <summary>
    /// Equals the TypeId that Identifier maps to the non-EU-from-outside-nation name.
    /// </summary>
    public const int MaxNonEuFromOutsideNationInSeason = 6;

    /// <summary>
    /// Any TypeId not listed, such as 2, 3 or 4, yields null.
    /// </summary>
    public string? Identifier => TypeId switch
    {
        1 => "max_mature_age_rookie_players_in_squad",
        5 => "max_players_in_transfer_window_using_squad_selection_rule",
        6 => "max_non_eu_players_from_outside_nation_in_season",
        7 => "max_players_in_season_using_squad_selection_rule",
        8 => "max_foreign_gks_in_sqaud",
        11 => "max_guest_players_in_a_season",
        12 => "max_players_over_21_that_can_be_signed",
        13 => "max_players_over_23_that_can_be_signed",
        _ => null
    };
}
