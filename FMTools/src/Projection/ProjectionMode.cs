/*
 * Hidden is the only projection mode and therefore also the default value.
 */
namespace FMTools.Projection;

public enum ProjectionMode
{
    Hidden,
}
