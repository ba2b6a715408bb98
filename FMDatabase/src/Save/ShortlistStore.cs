using IxreVia.Contracts.Import;

namespace FMDatabase.Save;

/// <summary>
/// One user-chosen shortlist: create it empty, add and remove one person, or replace its whole list.
/// </summary>
public sealed class ShortlistStore
{
    private readonly string _author;
    /// <summary>
    /// The lock guards this instance only. ShortlistCatalog.Store builds a new store on every call,
    /// so two stores for one path do not share it.
    /// </summary>
    private readonly Lock _gate = new();

    public ShortlistStore(string archivePath, string name, string author)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArchivePath = archivePath;
        Name = name;
        _author = author;
    }

    public string ArchivePath { get; }

    /// <summary>The shortlist's name, written into the archive.</summary>
    public string Name { get; }

    /// <summary>Where a replaced encrypted archive is copied to, next to the archive.</summary>
    public string BackupPath => ArchivePath + ".fm-backup";

    /// <summary>The ids on file, in file order; nothing when there is no archive yet or the one there cannot be read.</summary>
    public IReadOnlyList<uint> CurrentPlayerIds()
    {
        using var scope = _gate.EnterScope();
        return Current();
    }

    public bool Contains(uint playerId) => CurrentPlayerIds().Contains(playerId);

    /// <summary>Creates this list with nobody on it, or does nothing when it exists, so that "create" is never a way to empty one.</summary>
    public ShortlistResult Create()
    {
        using var scope = _gate.EnterScope();
        try
        {
            // An existing list is left as it is and its current count is returned.
            if (File.Exists(ArchivePath))
                return new ShortlistResult(ShortlistChange.AlreadyPresent, Current().Count, false);

            return Write(new List<uint>(), ShortlistChange.Added);
        }
        catch (Exception ex)
        {
            return new ShortlistResult(ShortlistChange.Failed, 0, false, ex.Message);
        }
    }

    public ShortlistResult Add(uint playerId)
    {
        using var scope = _gate.EnterScope();
        try
        {
            var ids = Current();
            // An id already on the list is not added twice.
            if (ids.Contains(playerId)) return new ShortlistResult(ShortlistChange.AlreadyPresent, ids.Count, false);

            ids.Add(playerId);
            return Write(ids, ShortlistChange.Added);
        }
        catch (Exception ex)
        {
            return new ShortlistResult(ShortlistChange.Failed, 0, false, ex.Message);
        }
    }

    public ShortlistResult Remove(uint playerId)
    {
        using var scope = _gate.EnterScope();
        try
        {
            var ids = Current();
            if (!ids.Contains(playerId)) return new ShortlistResult(ShortlistChange.NotPresent, ids.Count, false);

            // Every copy of the id is removed, in case the file holds duplicates.
            ids.RemoveAll(id => id == playerId);
            return Write(ids, ShortlistChange.Removed);
        }
        catch (Exception ex)
        {
            return new ShortlistResult(ShortlistChange.Failed, 0, false, ex.Message);
        }
    }

    /// <summary>Makes the shortlist exactly this list, in this order, writing nothing when it already is.</summary>
    public ShortlistResult Replace(IReadOnlyList<uint> playerIds)
    {
        ArgumentNullException.ThrowIfNull(playerIds);
        using var scope = _gate.EnterScope();
        try
        {
            // Distinct keeps the first occurrence in order, so [5, 3, 5] becomes [5, 3].
            var ids = playerIds.Distinct().ToList();
            // The Exists check matters because a missing archive reads as empty. Without it,
            // replacing with an empty list would create no file.
            if (File.Exists(ArchivePath) && Current().SequenceEqual(ids))
                return new ShortlistResult(ShortlistChange.AlreadyPresent, ids.Count, false);
            // Any replacement that writes reports Added.
            return Write(ids, ShortlistChange.Added);
        }
        catch (Exception ex)
        {
            return new ShortlistResult(ShortlistChange.Failed, 0, false, ex.Message);
        }
    }

    private ShortlistResult Write(List<uint> ids, ShortlistChange outcome)
    {
        // An encrypted archive is copied to the backup before it is replaced.
        var backedUp = File.Exists(ArchivePath) && FmfArchive.IsEncrypted(ArchivePath);
        if (backedUp) BackUpArchive();

        WriteArchive(ids);
        return new ShortlistResult(outcome, ids.Count, backedUp);
    }

    private List<uint> Current()
    {
        if (!File.Exists(ArchivePath)) return [];

        // An unreadable archive reads as empty rather than throwing.
        var archive = PlayerShortlist.TryRead(ArchivePath);
        // A fresh list is returned so that Add and Remove can change it freely.
        return archive is not null ? [.. archive.PlayerIds] : [];
    }

    private void BackUpArchive()
    {
        // Only one backup is kept, and an earlier one is replaced.
        if (File.Exists(BackupPath)) File.Delete(BackupPath);
        File.Copy(ArchivePath, BackupPath);
    }

    private void WriteArchive(IReadOnlyList<uint> ids)
    {
        var dir = Path.GetDirectoryName(ArchivePath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The temporary file sits next to the archive, and the overwriting Move at the end swaps
        // it in.
        var temp = ArchivePath + ".tmp";
        PlayerShortlist.Write(temp, Name, ids, _author);

        // Read it straight back before it replaces the real file: `InvalidDataException` on any mismatch leaves the existing file untouched.
        var check = PlayerShortlist.TryRead(temp) ?? throw new InvalidDataException("the shortlist just written could not be read back");
        if (check.PlayerIds.Count != ids.Count)
            throw new InvalidDataException($"round-trip lost players: wrote {ids.Count}, read {check.PlayerIds.Count}");

        File.Move(temp, ArchivePath, overwrite: true);
    }
}
