/*
 * Immutable record for one permit rule, keyed by a four-character tag and optionally carrying a
 * scheme id, a decision date, integer and cash parameters, a currency and a cost, with a flag for
 * staff rules.
 */
namespace FMDatabase.EllaDex;

public sealed record PermitRule(
    string Tag,
    int? SchemeId,
    int? DecisionDate,
    long? ParamInt,
    long? ParamCash,
    int? ParamCurrency,
    long? CostCash,
    bool IsStaffRule)
{
    /// <summary>
    /// Tag values are case-sensitive under C# string equality, so the mixed-case Staff tag must
    /// match exactly.
    /// </summary>
    public const string NewPlayer = "wopm";
    public const string ExistingPlayer = "wtpm";
    public const string Renewal = "ctrn";
    public const string Appeal = "appe";
    public const string Staff = "stWP";

    /// <summary>
    /// Ids 12 and 14 to 17, anything above 25, negatives and a null SchemeId all fall through to
    /// the discard arm and yield null.
    /// </summary>
    public string? SchemeName => SchemeId switch
    {
        0 => "%_of_int_apps_in_last_16",
        1 => "weekly_wage",
        2 => "potential_ability",
        3 => "%_first_team_apps",
        4 => "australian_current_ability",
        5 => "norwegian_current_ability",
        6 => "pct_of_int_apps_in_last_16_based_on_ranking",
        7 => "uk_points_system_original",
        8 => "pct_of_int_apps_in_last_8",
        9 => "pct_of_senior_and_or_youth_int_apps_in_last_8",
        10 => "uk_points_system_alternative_1",
        11 => "uk_points_system_alternative_2",
        13 => "uk_wage_system",
        18 => "pct_of_int_apps_in_last_16_based_on_ranking_75_percent",
        19 => "pct_of_int_apps_in_last_16_based_on_ranking_50_percent",
        20 => "uk_non_player_system",
        21 => "uk_post_brexit_points_system",
        22 => "scottish_appeal_system",
        23 => "english_appeal_system",
        24 => "weekly_wage_or_amateur_contract",
        25 => "swiss_system",
        _ => null
    };
}
