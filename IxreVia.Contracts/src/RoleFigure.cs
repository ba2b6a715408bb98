namespace IxreVia.Contracts;

/// <summary>Which role figure tables show for a player.</summary>
public enum RoleFigure
{
    /// <summary>
    /// RoleRating is 0, so default(RoleFigure) selects it; keep it first.
    /// </summary>
    RoleRating,

    RoleFit,
}
