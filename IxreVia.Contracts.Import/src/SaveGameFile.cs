namespace IxreVia.Contracts.Import;

/// <summary>A save game on disk, dated, so a choice between several can be made on what was saved rather than its name.</summary>
public sealed record SaveGameFile(string Path, string Name, DateTime Modified)
{
    /// <summary>
    /// This uses the current culture, so month names follow the user's locale.
    /// </summary>
    public override string ToString() => $"{Name}  ·  {Modified:d MMM yyyy HH:mm}";
}
