namespace IxreVia.ViewModels.Staff;

/// <summary>The band an attribute value reads in (<see cref="StaffInfo.Band"/>).</summary>
public enum AttributeBand
{
    Low,
    Mid,
    High,
    Good,
}
