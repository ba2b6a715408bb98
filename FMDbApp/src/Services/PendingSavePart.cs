/*
 * Four parts numbered implicitly zero to three; PlayerShortlists is the default.
 */
namespace FMDbApp.Services;

public enum PendingSavePart
{
    PlayerShortlists,
    Targets,
    StaffShortlist,
    Manager,
}
