namespace IxreVia.ViewModels.Staff;

/// <summary>The side a staff plan target is on (<c>StaffPlanTarget.Side</c>).</summary>
public static class StaffSide
{
    /// <summary>The club's own staff.</summary>
    public const int Internal = 0;
}
