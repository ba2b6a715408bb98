using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Shortlists;
using FMDatabase.Save;
using FMPlayerDb;
using Microsoft.Extensions.Logging;

namespace FMDbApp.Services;

/// <summary>
/// Read the pending record and write all of it in one go.
/// </summary>
/// <remarks>
/// <para>
/// What is written is only what was pooled: the player shortlists (and the "Backroom Targets" list recorded among them),
/// the staff shortlist, and your manager.
/// </para>
/// </remarks>
public sealed class SaveChangeWriter
{
    private readonly PendingSaveChanges _pending;
    private readonly ShortlistService _shortlists;
    private readonly ManagerEditorService _manager;
    private readonly SavePageDocumentsService _pages;
    private readonly SaveWriteNotices _notices;
    private readonly SaveWatchService _saves;
    private readonly CurrentSaveResolver _current;
    private readonly ILogger<SaveChangeWriter> _logger;

    /// <summary>
    /// Allows one write at a time across all callers; IsWriting is true exactly while this is held.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);

    public SaveChangeWriter(
        PendingSaveChanges pending,
        ShortlistService shortlists,
        ManagerEditorService manager,
        SavePageDocumentsService pages,
        SaveWriteNotices notices,
        SaveWatchService saves,
        CurrentSaveResolver current,
        ILogger<SaveChangeWriter> logger)
    {
        _pending = pending;
        _shortlists = shortlists;
        _manager = manager;
        _pages = pages;
        _notices = notices;
        _saves = saves;
        _current = current;
        _logger = logger;
    }

    /// <summary>Raised when a write has run, with what it wrote and what failed.</summary>
    public event Action<SaveWriteReport>? Written;

    /// <summary>True while a write is running, from any caller.</summary>
    public bool IsWriting => _running.CurrentCount == 0;

    /// <summary>
    /// Write everything the user pooled into the last save on this machine.
    /// </summary>
    /// <remarks>
    /// It does nothing and says so when there is no save to write to, or when the save cannot be caught up with. Each
    /// part is written on its own; a part that fails stays pending and is tried again later.
    /// </remarks>
    public async Task<SaveWriteReport> WriteAsync(IProgress<string>? progress = null)
    {
        // Checked before taking the lock, so a call with no save returns at once even while
        // another write is running.
        if (!_shortlists.HasSave)
        {
            return new SaveWriteReport(_shortlists.SaveName, [new SaveWriteLine("Save", "No save is loaded, so nothing was written.", true)]);
        }

        await _running.WaitAsync();
        try
        {
            // A non-null result is the reason the save cannot be caught up with; the finally below
            // still releases the lock.
            var busy = await _saves.CatchUpAsync(progress);
            if (busy is not null)
            {
                return new SaveWriteReport(_shortlists.SaveName, [new SaveWriteLine("Save", $"Nothing was written: {busy}", true)]);
            }

            _current.Forget();
            var saveName = _shortlists.SaveName;
            _notices.Started(saveName, "Writing your pending changes…");

            // Same lock the page caches take, so a background prepare cannot be opening the save while this writes it.
            SaveWriteReport report;
            // Taken after _running and released before the notices and the event, so PrepareAsync,
            // which takes only Gate, waits just for the write itself.
            await _pages.Gate.WaitAsync();
            try
            {
                // Write is synchronous and touches the save file, so it runs off the caller's
                // thread.
                report = await Task.Run(() => Write(saveName, progress));
            }
            finally
            {
                _pages.Gate.Release();
            }

            if (report.AnyFailed)
            {
                _notices.Failed(saveName, string.Join(" ", report.Lines.Where(l => l.Failed).Select(l => $"{l.Part}: {l.Text}")));
            }
            else
            {
                _notices.Finished(saveName, "Your changes are in the save. Reload the save in FM to see it.");
            }

            // Raised while _running is still held, so handlers see IsWriting as true.
            Written?.Invoke(report);
            return report;
        }
        finally
        {
            _running.Release();
        }
    }

    private SaveWriteReport Write(string saveName, IProgress<string>? progress)
    {
        var savePath = _shortlists.SavePath;
        var lines = new List<SaveWriteLine>();
        string? backup = null;

        // Keeps the first backup any part reports; later parts' backups are not recorded.
        void RememberBackup(string? path)
        {
            if (backup is null && !string.IsNullOrEmpty(path))
            {
                backup = path;
            }
        }

        // One part at a time, so one that fails does not stop the rest — and a failure here is shown rather than thrown,
        // because a write from a button should not die in the middle of the others going in.
        void Step(string part, Func<SaveWriteLine> write)
        {
            try
            {
                lines.Add(write());
            }
            catch (Exception error)
            {
                _logger.LogError(error, "Writing {Part} into {Save} failed", part, saveName);
                lines.Add(new SaveWriteLine(part, $"Not written: {error.Message} It is still waiting.", true));
            }
        }

        // Read once; each part marks as written only the copy it was handed here.
        var lists = _pending.Shortlists();
        if (lists.Players.Count > 0)
        {
            Step("Player shortlists", () =>
            {
                progress?.Report("Writing your player shortlists…");
                var (changed, warnings) = _shortlists.WritePlayerChanges(lists.Players);
                // Marked written only after the write returns; if it throws, Step records the
                // failure and the lists stay pending.
                RememberBackup(SaveBackup.LastBackupFor(savePath));
                _pending.ShortlistsWritten(new PendingSaveShortlists { Players = [.. lists.Players] });
                var done = changed ? "Written." : "The save already had them.";
                return new SaveWriteLine("Player shortlists", warnings.Count == 0 ? done : $"{done} {string.Join(' ', warnings)}", false);
            });
        }

        var targets = lists.Targets;
        if (targets is not null)
        {
            Step("Targets", () =>
            {
                progress?.Report("Writing your targets…");
                // The targets go in as a single Replace change on the list named "Backroom
                // Targets".
                var (changed, warnings) = _shortlists.WritePlayerChanges(
                    [new ShortlistChangeDto(ShortlistChangeKind.Replace, "Backroom Targets", Uids: targets.Uids)]);
                RememberBackup(SaveBackup.LastBackupFor(savePath));
                _pending.ShortlistsWritten(new PendingSaveShortlists { Targets = targets });
                var done = changed ? "Written to “Backroom Targets”." : "The save already had them.";
                return new SaveWriteLine("Targets", warnings.Count == 0 ? done : $"{done} {string.Join(' ', warnings)}", false);
            });
        }

        if (lists.StaffAdded.Count + lists.StaffRemoved.Count > 0)
        {
            Step("Staff shortlist", () =>
            {
                // Returns a failed line without marking anything written, so the staff changes
                // stay pending.
                if (!_shortlists.CanWriteStaff)
                {
                    return new SaveWriteLine("Staff shortlist", "FM's staff shortlist is not written for this game yet; still waiting.", true);
                }

                progress?.Report("Writing your staff shortlist…");
                // Ids rejected by IsId are left out of the write, but the full lists are still
                // cleared below with the rest.
                uint[] adds = [.. lists.StaffAdded.Where(IsId).Select(id => (uint)id)];
                uint[] removes = [.. lists.StaffRemoved.Where(IsId).Select(id => (uint)id)];
                var merge = _shortlists.WriteStaff(adds, removes);
                // Returns before ShortlistsWritten, so on an error the staff changes stay pending.
                if (merge.Result.Error is { } error)
                {
                    return new SaveWriteLine("Staff shortlist", $"Not written: {error} It is still waiting.", true);
                }
                RememberBackup(SaveBackup.LastBackupFor(savePath));
                // Both lists, because they were written together.
                _pending.ShortlistsWritten(new PendingSaveShortlists { StaffAdded = [.. lists.StaffAdded], StaffRemoved = [.. lists.StaffRemoved] });
                var notFound = merge.NotInSave > 0 ? $" {merge.NotInSave} not found in this save." : "";
                return new SaveWriteLine("Staff shortlist", $"FM's staff shortlist now has {merge.Result.PlayerCount}.{notFound}", false);
            });
        }

        var draft = _pending.Manager;
        if (draft is not null)
        {
            Step("Your manager", () =>
            {
                progress?.Report($"Writing {draft.Profile.Name}…");
                // Non-null because WriteAsync returns early when no save is loaded.
                var result = _manager.WriteOver(draft, savePath!);
                // Cleared even when the save already held every value, since there is then nothing
                // left to write.
                _pending.ManagerWritten(draft);
                if (result is null)
                {
                    return new SaveWriteLine("Your manager", "The save already held every value.", false);
                }
                RememberBackup(result.BackupPath);
                return new SaveWriteLine("Your manager", $"{draft.Profile.Name}: {result.BytesChanged} values written.", false);
            });
        }

        // Only when no part had anything pending; a failed part still adds its own line.
        if (lines.Count == 0)
        {
            lines.Add(new SaveWriteLine("Save", "Nothing was waiting to be written.", false));
        }

        return new SaveWriteReport(saveName, lines, backup);
    }

    // The player grid hands over ids as signed longs; the merge service takes the 32-bit ids the table keys on.
    private static bool IsId(long id) => id > 0 && id <= uint.MaxValue;
}
