/*
 * Two role phases; InPossession is first and so the default value.
 */
namespace FMTools.Suitability;

public enum RolePhase
{
    InPossession,
    OutOfPossession,
}
