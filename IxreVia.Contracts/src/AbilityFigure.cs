namespace IxreVia.Contracts;

/// <summary>Which ability figure tables show for a player.</summary>
public enum AbilityFigure
{
    /// <summary>
    /// default(AbilityFigure) is EffectiveCa, so keep it declared first.
    /// </summary>
    EffectiveCa,

    CurrentAbility,
}
