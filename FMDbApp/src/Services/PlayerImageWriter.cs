namespace FMDbApp.Services;

/// <summary>
/// The player page's writer of portrait files. The page is handed one and holds it; it calls nothing on it.
/// </summary>
public sealed class PlayerImageWriter;
