/*
 * Four growth bands; Low is first, so an unset value reads Low.
 */
namespace FMTools.Projection;

public enum GrowthBand
{
    Low,
    Moderate,
    Strong,
    Elite,
}
