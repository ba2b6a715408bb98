namespace FMTools.Models;

/// <summary>
/// A role's attribute lists, by tier. Each role class names its own attributes with
/// <see cref="FMTools.Projection.AttributeType"/> names.
/// </summary>
public abstract class Role {
    public abstract string[] PrimaryAttributes { get; }
    public abstract string[] SecondaryAttributes { get; }
    public abstract string[] TertiaryAttributes { get; }
}
