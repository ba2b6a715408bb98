/*
 * Immutable positional record with value equality, holding one staff entry's place, club, name,
 * RoleCa, mark and title.
 */
namespace IxreVia.ViewModels.Staff;

public sealed record StaffLeagueLine(
    string Place,
    string Club,
    string Name,
    int RoleCa,
    StaffLeagueMark Mark,
    string Title);
