namespace IxreVia.Contracts.Import;

/// <summary>
/// A save game file, read far enough to say which save it is: the career,
/// the in-game date, the manager and the club.
/// </summary>
public sealed record CareerSave(
    SaveGameFile File,
    uint CareerId,
    DateOnly? GameDate,
    string Manager,
    string Club)
{
    public string Path => File.Path;
    public string Name => File.Name;
    public DateTime Modified => File.Modified;

    public override string ToString()
    {
        // With no game date, the middle segment is dropped and only the name and save time show.
        var date = GameDate is { } d ? $"  ·  {d:d MMM yyyy}" : "";
        return $"{Name}{date}  ·  saved {Modified:d MMM yyyy HH:mm}";
    }
}
