namespace FMTools.Projection;

/// <summary>
/// Turns one hidden projection input into an attribute projection result, synchronously.
/// </summary>
public interface IAttributeProjectionService
{
    AttributeProjectionResult Project(HiddenProjectionInput input);
}
