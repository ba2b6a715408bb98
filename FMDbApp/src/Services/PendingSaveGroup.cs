namespace FMDbApp.Services;

/// <summary>
/// One group of pending save changes: the part it belongs to, its title, its
/// lines and an optional note.
/// </summary>
public sealed record PendingSaveGroup(
    PendingSavePart Part,
    string Title,
    IReadOnlyList<string> Lines,
    string Note = "");
