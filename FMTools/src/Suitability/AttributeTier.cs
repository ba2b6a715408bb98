/*
 * Three attribute tiers; Primary is first, so an unset value reads Primary.
 */
namespace FMTools.Suitability;

public enum AttributeTier
{
    Primary,
    Secondary,
    Tertiary,
}
