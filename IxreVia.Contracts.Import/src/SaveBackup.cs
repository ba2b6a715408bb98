namespace IxreVia.Contracts.Import;

/// <summary>
/// Where we put the copy of a save before we change it.
/// </summary>
/// <remarks>
/// <para>
/// The copies are set aside in a folder of their own, out of the folder that
/// someone scans for saves, and pruned to a few.
/// </para>
/// <para>
/// The name is recognisable on purpose: <see cref="IsBackup"/> recognises the
/// marker, so a backup is not mistaken for a save.
/// </para>
/// </remarks>
public static class SaveBackup
{
    public const string Marker = "_backroom_bu_";
    /// <summary>
    /// TakenAt parses names with exactly this format, so changing it leaves older copies unparsed
    /// and Prune never deletes them.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd_HHmmss";
    /// <summary>
    /// The copy just made is never pruned, even if its stamp sorts below five others, so the folder
    /// can then hold six.
    /// </summary>
    public const int MaxKept = 5;

    /// The suffix earlier copies carried; <see cref="IsBackup"/> still
    /// recognises it.
    public const string LegacySuffix = ".fm-backup";

    /// <summary>
    /// Evaluated once; setting Folder later does not change it.
    /// </summary>
    public static string DefaultFolder { get; } =
        Path.Combine(
            FMPlugin.Contracts.FmPlatform.IsMac
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxreVia.Companion",
            "SaveBackups");

    /// <summary>
    /// Read on each call that passes no folder, so changing it redirects later copies and pruning
    /// but not copies already taken.
    /// </summary>
    public static string Folder { get; set; } = DefaultFolder;

    // A process-lifetime record of the saves this class last wrote, keyed on
    // the full path: the write's time and length, and the backup taken before
    // it. An entry that no longer matches the file is dropped when it is read.
    //
    // LastWriteTimeUtc and Length, not LastWriteTime: FAT and exFAT keep local
    // time, so a machine that moves between time zones would stop recognising
    // its own save.
    private static readonly System.Threading.Lock OwnWritesGate = new();
    /// <summary>
    /// Keys compare ignoring case, so on a case-sensitive file system two paths differing only in
    /// case share one entry.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Written, long Length, string Backup)> OwnWrites = new(StringComparer.OrdinalIgnoreCase);

    /// How long moving the work file into place keeps retrying while another
    /// program holds the save.
    public static readonly TimeSpan ReplaceRetryWindow = TimeSpan.FromSeconds(15);

    /// Where a copy of <paramref name="savePath"/> goes, made unique so two
    /// copies taken in the same second never collide.
    public static string PathFor(string savePath, DateTime? when = null, string? folder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);

        folder ??= Folder;
        var @base = Path.GetFileNameWithoutExtension(savePath);
        // Local time. For example, a copy of career.fm taken at 14:05:09 gets a name ending in
        // _140509.fm. A clock set back can give a later copy an earlier stamp.
        var stamp = (when ?? DateTime.Now).ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

        var path = Path.Combine(folder, $"{@base}{Marker}{stamp}.fm");
        // Numbering starts at 2 because TakenAt reads an unsuffixed name as sequence 1.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{@base}{Marker}{stamp}-{n}.fm");

        return path;
    }

    /// <summary>
    /// Copies <paramref name="savePath"/> into the set-aside folder, creating
    /// it if it is not there, and prunes the oldest above <see cref="MaxKept"/>.
    /// Returns where the copy went.
    /// </summary>
    /// <exception cref="IOException">
    /// The copy failed. Nothing has been changed yet at that point - the
    /// caller's contract is that the save is not touched unless this returned.
    /// </exception>
    public static string Copy(string savePath, DateTime? when = null, string? folder = null)
    {
        folder ??= Folder;
        Directory.CreateDirectory(folder);

        // File.Copy does not overwrite, so a name taken between the check in PathFor and the copy
        // throws IOException rather than replacing that file.
        var backup = PathFor(savePath, when, folder);

        // PathFor gives each backup a name nothing else has, so a plain copy
        // is enough.
        File.Copy(savePath, backup);

        // Pruning swallows its own IO failures, so a copy that succeeded is always returned.
        Prune(folder, backup);
        return backup;
    }

    /// <summary>
    /// Copies <paramref name="savePath"/> into the backup folder, then replaces
    /// the save with the file at <paramref name="temporaryPath"/> - one
    /// sequence, so the caller gets the path of the backup back.
    /// </summary>
    /// <remarks>
    /// <paramref name="temporaryPath"/> MUST be on the same volume as
    /// <paramref name="savePath"/>, or the replace is a copy and the rule that
    /// a save is never half-written is broken.
    /// </remarks>
    /// <exception cref="IOException">The copy or the replace failed.</exception>
    public static string Replace(
        string savePath,
        string temporaryPath,
        DateTime? when = null,
        string? folder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);

        // The copy comes first; if it throws, the save has not been touched.
        var backup = Copy(savePath, when, folder);
        // Passing the fresh backup lets a failed move delete it, since the save was not changed.
        MoveIntoPlace(savePath, temporaryPath, backup);
        return backup;
    }

    /// <summary>
    /// Replaces the save at <paramref name="savePath"/> with
    /// <paramref name="temporaryPath"/> - copying the live save into the
    /// backroom's own folder first, unless the last write to this file was the
    /// backroom's and the backup taken before it is still there, in which case
    /// that backup is the one to restore and no new copy is made.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The live save is the yardstick: the record is keyed on its full path
    /// and checked against its last-write time and length.
    /// </para>
    /// <para>
    /// <paramref name="temporaryPath"/> MUST be on the same volume, or the
    /// replace is a copy and the rule that a save is never half-written is
    /// broken.
    /// </para>
    /// </remarks>
    /// <exception cref="IOException">The copy or the replace failed.</exception>
    public static string ReplaceKeepingFmVersion(
        string savePath,
        string temporaryPath,
        string? folder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);

        // Normalising the path lets relative and absolute forms of one file hit the same entry.
        var key = Path.GetFullPath(savePath);
        string backup;

        if (OwnBackupOf(key) is { } tracked)
        {
            // The last write was ours, so the backup taken before it still
            // holds the save as it was before we touched it; another copy would
            // only set aside our own output.
            MoveIntoPlace(savePath, temporaryPath, null);
            backup = tracked;
        }
        else
        {
            // No tracked write: the live save is the one to copy.
            backup = Replace(savePath, temporaryPath, null, folder);
        }

        // Read after the move, so the record describes our own output. Any later write by another
        // program breaks the match and the next call takes a fresh copy.
        var after = new FileInfo(savePath);
        lock (OwnWritesGate)
            OwnWrites[key] = (after.LastWriteTimeUtc, after.Length, backup);

        return backup;
    }

    /// Whether the last write to <paramref name="savePath"/> was ours, as
    /// recorded by <see cref="ReplaceKeepingFmVersion"/>, and the file is
    /// unchanged since.
    public static bool IsOwnLastWrite(string savePath) => OwnBackupOf(Path.GetFullPath(savePath)) is not null;

    /// The copy set aside before our last write to <paramref name="savePath"/>,
    /// if that write is still the file's last.
    public static string? LastBackupFor(string savePath) => OwnBackupOf(Path.GetFullPath(savePath));

    /// <summary>
    /// An entry is used only while the save still exists with the recorded UTC time and length and
    /// the backup file is still there. Otherwise it is removed.
    /// </summary>
    private static string? OwnBackupOf(string key)
    {
        lock (OwnWritesGate)
        {
            if (!OwnWrites.TryGetValue(key, out var write))
                return null;

            var now = new FileInfo(key);
            if (now.Exists
                && now.LastWriteTimeUtc == write.Item1
                && now.Length == write.Item2
                && File.Exists(write.Item3))
                return write.Item3;

            OwnWrites.Remove(key);
            return null;
        }
    }

    // Moves the work file over the save, retrying with a growing pause while
    // another program holds the save, for up to ReplaceRetryWindow.
    private static void MoveIntoPlace(string savePath, string temporaryPath, string? backupToRemoveOnFailure)
    {
        // UtcNow, so a local clock change cannot stretch or cut the window.
        var deadline = DateTime.UtcNow + ReplaceRetryWindow;
        // Pauses run 250, 500, 1000 ms, then 2 s each. Within 15 s that is about ten attempts.
        var wait = TimeSpan.FromMilliseconds(250);

        while (true)
        {
            try
            {
                File.Move(temporaryPath, savePath, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is UnauthorizedAccessException or IOException)
                                       && File.Exists(temporaryPath))
            {
                // Retries only while the work file still exists; if it is gone, the original
                // exception propagates at once and the backup is kept.
                if (DateTime.UtcNow + wait < deadline)
                {
                    Thread.Sleep(wait);
                    wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, TimeSpan.FromSeconds(2).Ticks));
                    continue;
                }

                // The move did not happen, so the save is as it was; the
                // backup taken for this attempt is dropped.
                if (backupToRemoveOnFailure is not null)
                    TryDelete(backupToRemoveOnFailure);

                // The original exception is kept as the inner exception.
                throw new IOException(
                    $"{Path.GetFileName(savePath)} is open in another program - Football Manager, a virus scanner or cloud sync, or IxreVia still reading it - so it could not be replaced ({ex.Message}). Close whatever has it open and try again.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Keeps the <see cref="MaxKept"/> newest copies in <paramref name="folder"/>.
    /// Anything that is not ours is not touched, and neither is the copy just
    /// made.
    /// </summary>
    private static void Prune(string folder, string keep)
    {
        try
        {
            // Names TakenAt cannot parse, and copies with the legacy suffix, are never deleted.
            // Sorting compares the time first and then the sequence, so -3 counts as newer than
            // -2. ToList finishes enumerating before anything is deleted.
            foreach (var old in Directory.EnumerateFiles(folder, $"*{Marker}*.fm")
                         .Select(path => (path, Taken: TakenAt(path)))
                         .Where(backup => backup.Taken is not null)
                         .OrderByDescending(backup => backup.Taken)
                         .Skip(MaxKept)
                         .Where(backup => !string.Equals(backup.path, keep, StringComparison.OrdinalIgnoreCase))
                         .ToList())
                TryDelete(old.path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Pruning is tidiness, not safety. A copy left over is noise in a
            // folder somebody may look in; refusing the next edit because an old
            // one could not be deleted would be a much worse way to find out.
        }
    }

    /// <summary>
    /// When a copy of ours was taken, and which of any two taken that second it
    /// is. The stamp is read back out of the name and not off the filesystem on
    /// purpose: a copy keeps its source's last-write time, so a copy of an old
    /// save would sort as old.
    /// </summary>
    private static (DateTime When, int Sequence)? TakenAt(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // LastIndexOf, so a save whose own name contains the marker still parses from the last
        // occurrence.
        var at = name.LastIndexOf(Marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;

        var stamp = name[(at + Marker.Length)..];
        // The length check comes before slicing, so a short stamp returns null instead of
        // throwing.
        if (stamp.Length < DateFormat.Length
            || !DateTime.TryParseExact(stamp[..DateFormat.Length], DateFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var when))
            return null;

        // NumberStyles.None rejects signs and spaces, so a tail such as "--2" or "- 2" returns
        // null and the file is left alone.
        var tail = stamp[DateFormat.Length..];
        if (tail.Length == 0)
            return (when, 1);

        // "-2", "-3": the suffix PathFor adds for a second copy in the same
        // second.
        if (tail[0] != '-'
            || !int.TryParse(tail[1..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var sequence))
            return null;

        return (when, sequence);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // As above - a file left behind is not worth undoing an edit for.
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> is one of our copies rather than a save -
    /// either the current name or the one every earlier copy carries.
    /// </summary>
    public static bool IsBackup(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.EndsWith(LegacySuffix, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(path).Contains(Marker, StringComparison.OrdinalIgnoreCase));
}
