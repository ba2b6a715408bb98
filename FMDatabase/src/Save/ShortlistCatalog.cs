using IxreVia.Contracts.Import;

namespace FMDatabase.Save;

/// <summary>
/// The folder of shortlist archives a user manages: list them with their player counts, and open one to read or edit.
/// </summary>
public sealed class ShortlistCatalog
{
    /// <summary>The longest name a shortlist may have.</summary>
    public const int MaxNameLength = 60;

    private readonly string _author;

    /// <param name="folder">The folder to manage.</param>
    public ShortlistCatalog(string folder, string author)
    {
        // Only the folder is checked here. The author is stored as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
        _author = author;
    }

    public string Folder { get; }

    /// <summary>Every archive in the folder, most recently changed first.</summary>
    /// <remarks>A shortlist that cannot be read is still listed, with no count.</remarks>
    public IReadOnlyList<ShortlistInfo> List()
    {
        // A missing folder lists as empty rather than throwing.
        if (!Directory.Exists(Folder)) return [];

        var found = new List<ShortlistInfo>();
        // An I/O or access error ends the listing early, and the shortlists found before it are
        // still returned.
        try
        {
            foreach (var path in Directory.EnumerateFiles(Folder, "*.fmf"))
            {
                // Only names ending in .fmf, ignoring case, are listed, whatever the search
                // pattern let through.
                if (!path.EndsWith(".fmf", StringComparison.OrdinalIgnoreCase)) continue;
                // An unreadable archive gives a null count but is still listed.
                var contents = PlayerShortlist.TryRead(path);
                found.Add(new ShortlistInfo(
                    Path.GetFileNameWithoutExtension(path),
                    path,
                    contents?.PlayerIds.Count,
                    File.GetLastWriteTimeUtc(path)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return found.OrderByDescending(static l => l.LastModifiedUtc).ToList();
    }

    public bool Exists(string name) => File.Exists(PathFor(name));

    /// <summary>Opens one shortlist for reading or editing.</summary>
    public ShortlistStore Store(string name) => new(PathFor(name), name, _author);

    /// <summary>Why <paramref name="name"/> cannot be a shortlist's name, or <c>null</c> when it can: <see cref="ShortlistNames.Validate"/>.</summary>
    public static string? ValidateName(string name) => ShortlistNames.Validate(name);

    /// <summary>Creates a shortlist with nobody on it, refusing a name that is already taken.</summary>
    /// <returns>Why the name is refused, or <c>null</c> when the shortlist now exists.</returns>
    public string? Create(string name)
    {
        var trimmed = name.Trim();
        // The trimmed name is the one validated, checked and stored.
        if (ValidateName(trimmed) is { } invalid) return invalid;
        if (Exists(trimmed)) return $"\"{trimmed}\" already exists.";
        var result = Store(trimmed).Create();
        // Only Failed is reported. AlreadyPresent from a list created in the meantime counts as
        // success.
        return result.Outcome == ShortlistChange.Failed ? result.Error! : null;
    }

    /// <summary>Removes a shortlist's archive.</summary>
    /// <returns>Why it could not be deleted, or <c>null</c> when the shortlist is gone.</returns>
    public string? Delete(string name)
    {
        try
        {
            var path = PathFor(name);
            // A missing file is reported as a message, not an exception.
            if (!File.Exists(path)) return $"\"{name}\" is not there any more.";
            File.Delete(path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
    }

    /// <summary>
    /// Renames a shortlist, without deleting it when the new name differs from the old one only in case.
    /// </summary>
    public string? Rename(string oldName, string newName)
    {
        var trimmed = newName.Trim();
        if (ValidateName(trimmed) is { } invalid) return invalid;
        // Renaming to the exact same name writes nothing.
        if (string.Equals(trimmed, oldName, StringComparison.Ordinal)) return null;
        // A name differing only in case is let through even when Exists finds the old file.
        if (Exists(trimmed) && !string.Equals(trimmed, oldName, StringComparison.OrdinalIgnoreCase))
            return $"\"{trimmed}\" already exists.";

        try
        {
            var source = PathFor(oldName);
            // A missing source is carried over as an empty list; an unreadable one is refused.
            var read = PlayerShortlist.TryRead(source);
            if (read is null && File.Exists(source)) return $"\"{oldName}\" could not be read.";
            var ids = read?.PlayerIds ?? [];
            // The new archive is written before the old one is deleted, so a failure here never
            // leaves neither file.
            PlayerShortlist.Write(PathFor(trimmed), trimmed, ids, _author);
            // On a case-only rename the source may be the very file just written, so it is kept.
            if (!string.Equals(trimmed, oldName, StringComparison.OrdinalIgnoreCase) && File.Exists(source))
                File.Delete(source);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return ex.Message;
        }
    }

    private string PathFor(string name) => Path.Combine(Folder, name + ".fmf");
}
