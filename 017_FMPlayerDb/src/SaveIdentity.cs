namespace FMPlayerDb;

/// <summary>
/// Which save a career database is read for: the server increment it came from, the save's name and
/// its in-game date. <see cref="PlayerQuery.ReadMeta"/> lets these override the stored meta.
/// </summary>
public sealed record SaveIdentity(Guid IncrementId, string SaveName, DateOnly? SaveGameDate);
