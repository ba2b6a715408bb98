using FMDatabase.Save;

namespace FMPlayerDb.Pages;

/// <summary>
/// A whole <see cref="SaveManagerProfile"/>, handed to the Manager page to <i>change</i> rather than to read.
/// </summary>
public sealed record ManagerPageDocument(
    SaveManagerProfile Profile,
    bool CanWrite,
    string? Problem,
    int Edition);
