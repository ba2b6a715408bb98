using System.Globalization;
using IxreVia.Contracts.Staff;

namespace IxreVia.Contracts;

/// <summary>
/// How figures are shown. Outside non-cheat mode they are the game's own numbers, in the ability and
/// role figures the user picked; in non-cheat mode abilities become league stars, staff attributes and
/// role CAs become words, ranks become bands, and what <see cref="NonCheat"/> lists stays hidden.
/// </summary>
public sealed class FigureFormat
{
    private FigureFormat(bool isNonCheat, LeagueStars stars, AbilityFigure abilityShown, RoleFigure roleShown)
    {
        IsNonCheat = isNonCheat;
        Stars = stars;
        AbilityShown = abilityShown;
        RoleShown = roleShown;
    }

    /// <summary>Every figure as a number, in the default ability and role figures.</summary>
    public static FigureFormat Full { get; } = new(false, LeagueStars.None, default, default);

    /// <summary>Non-cheat figures on the fixed star scale, before a league has been read.</summary>
    public static FigureFormat NonCheatFixed { get; } = new(true, LeagueStars.None, default, default);

    /// <summary>Numbers, in the ability and role figures given.</summary>
    public static FigureFormat Numbers(AbilityFigure ability, RoleFigure role) =>
        ability == default && role == default ? Full : new(false, LeagueStars.None, ability, role);

    /// <summary>Non-cheat figures, with effective CA drawn as stars against <paramref name="stars"/>.</summary>
    public static FigureFormat ForNonCheat(LeagueStars stars)
    {
        ArgumentNullException.ThrowIfNull(stars);
        return new(true, stars, default, default);
    }

    public bool IsNonCheat { get; }

    /// <summary>The star table effective CA is drawn against in non-cheat mode.</summary>
    public LeagueStars Stars { get; }

    /// <summary>Which ability figure the tables show.</summary>
    public AbilityFigure AbilityShown { get; }

    /// <summary>Which role figure the tables show.</summary>
    public RoleFigure RoleShown { get; }

    /// <summary>Whether ability figures (CA, PA, effective CA) show as numbers.</summary>
    public bool ShowsAbility => !IsNonCheat;

    /// <summary>Whether the tables show current ability where effective CA would otherwise stand.</summary>
    public bool ShowsCurrentAbility => ShowsAbility && AbilityShown == AbilityFigure.CurrentAbility;

    /// <summary>Whether the role figure shown is the game's role rating.</summary>
    public bool ShowsRoleRating => ShowsAbility && RoleShown == RoleFigure.RoleRating;

    public bool ShowsHiddenAttributes => !IsNonCheat;

    public bool ShowsPlayerProperty(string property) => !IsNonCheat || NonCheat.ShowsPlayerProperty(property);

    public bool FiltersPlayerProperty(string property) => !IsNonCheat || NonCheat.FiltersPlayerProperty(property);

    public bool ShowsStaffColumn(StaffColumn column)
    {
        ArgumentNullException.ThrowIfNull(column);
        return !IsNonCheat || column.IsShownInNonCheat;
    }

    /// <summary>A column shown only as a word or a band is not filtered by number.</summary>
    public bool FiltersStaffColumn(StaffColumn column) =>
        ShowsStaffColumn(column)
        && (!IsNonCheat || !(column.Format == StaffColumnFormat.Attribute || column.IsRoleCa || column.Property == "JobRoleRank"));

    /// <summary>A CA or PA figure: the number, or nothing when ability is hidden.</summary>
    public string Ability(int value) => ShowsAbility ? value.ToString(CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>An effective CA at a position: the number, or star glyphs; empty for no value.</summary>
    public string EffectiveCa(double? value, string positionKey)
    {
        if (value is not { } effectiveCa) return string.Empty;
        return ShowsAbility
            ? effectiveCa.ToString(effectiveCa % 1 == 0 ? "0" : "0.0", CultureInfo.CurrentCulture)
            : StarRating.Glyphs(Stars.Stars(positionKey, effectiveCa));
    }

    /// <summary>The stars an effective CA reads at a position in non-cheat mode; null outside it or with no value.</summary>
    public double? EffectiveCaStars(double? value, string positionKey) =>
        IsNonCheat && value is { } effectiveCa ? Stars.Stars(positionKey, effectiveCa) : null;

    /// <summary>A role CA (0-200): the number, or its word on the staff ladder; empty for no value.</summary>
    public string RoleCa(int? value) => value is not { } ca ? string.Empty
        : ShowsAbility ? ca.ToString(CultureInfo.CurrentCulture)
        : StaffWordBands.ForRoleCa(ca);

    /// <summary>A role CA held in an object slot; anything that is not a number shows as it is.</summary>
    public string RoleCa(object? value) => value switch
    {
        null => string.Empty,
        int ca => RoleCa(ca),
        long ca => RoleCa((int)ca),
        double ca => RoleCa((int)Math.Round(ca, MidpointRounding.AwayFromZero)),
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty,
    };

    /// <summary>A staff member's rank in the save (a percentile): the number, or its band.</summary>
    public string StaffRank(int? rank) => rank is not { } value ? string.Empty
        : ShowsAbility ? value.ToString(CultureInfo.CurrentCulture)
        : StaffRankBands.For(value);

    /// <summary>A staff attribute (1-20): the number, or its word on the staff ladder.</summary>
    public string StaffAttribute(double value, string format = "0.0") =>
        ShowsAbility ? value.ToString(format, CultureInfo.CurrentCulture) : StaffWordBands.ForAttribute(value);

    /// <summary>The development score's band; empty for no score.</summary>
    public string Development(int? score) => score is { } value ? DevelopmentBands.For(value) : string.Empty;
}
