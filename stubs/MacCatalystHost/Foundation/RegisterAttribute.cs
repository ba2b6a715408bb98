// Stand-in for the Mac Catalyst host's Foundation.RegisterAttribute: on the platform it exposes a
// class to Objective-C under a name; here it only records that name.
namespace Foundation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class RegisterAttribute : Attribute
{
	public RegisterAttribute() { }

	public RegisterAttribute(string name) => Name = name;

	public string? Name { get; set; }
}
