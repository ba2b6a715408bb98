namespace IxreVia.ViewModels.Staff;

/// <summary>How a line of the staff league table is marked.</summary>
public enum StaffLeagueMark
{
    None,
    Own,
    Target,
    Candidate,
}
