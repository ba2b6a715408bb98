namespace FMPlayerDb;

/// <summary>
/// The save a career query reads for: its name, its in-game date and the server's increment id.
/// Where given, these override the values stored in the career's meta.
/// </summary>
public sealed record SaveIdentity(string SaveName, DateOnly? SaveGameDate, long IncrementId);
