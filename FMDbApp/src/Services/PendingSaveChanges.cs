using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using IxreVia.Contracts.Shortlists;
using FMDatabase.Save;
using FMPlugin.Contracts;

namespace FMDbApp.Services;

/// <summary>
/// The changes made to the open save's own data that have not been written into the file yet.
/// <para>
/// Writing the file means quitting Football Manager, so every change is remembered here first -
/// Squad Planner's lists, a player or staff shortlist moved out of the main window, or an edit of
/// the manager - and the strip in the footer shows the count. "Save changes" writes them all, and
/// "Discard" forgets them, throwing the changed copies away rather than ever reading them back.
/// </para>
/// <para>
/// Everything is kept per career, and the lists are stored in <c>pending-save-changes/</c>, so a
/// second save waits behind the first instead of writing to it, and a list change is still there
/// after the app is closed.
/// </para>
/// </summary>
public sealed class PendingSaveChanges
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly PlayerDatabaseService _database;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Career> _careers = new(StringComparer.Ordinal);

    public PendingSaveChanges(PlayerDatabaseService database)
    {
        _database = database;
    }

    /// <summary>Raised whenever something is added, removed or written.</summary>
    public event Action? Changed;

    /// <summary>Raised with the part a discard actually threw away - Squad Planner undoes its in-memory side.</summary>
    public event Action<PendingSavePart>? Discarded;

    public static string Folder => Path.Combine(FmToolsFolders.RootFolder, "pending-save-changes");

    /// <summary>A shortlist row toggled in the main window.</summary>
    public void QueuePlayerChange(IxreVia.Contracts.Instructions.ShortlistChangeDto change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Update(career => career.Lists.QueuePlayer(change), persist: true);
    }

    /// <summary>Squad Planner's targets, replacing what was there: a pending list is Squad Planner's own copy, so it is always a whole new set.</summary>
    public void SetTargets(PendingTargetList targets)
    {
        Update(career => career.Lists.Targets = targets, persist: true);
    }

    /// <summary>Staff Squad's add and remove buttons: the set of staff, rather than the way they got there.</summary>
    public void QueueStaff(IReadOnlyCollection<long> added, IReadOnlyCollection<long> removed)
    {
        // An empty change returns early so it neither fires Changed nor rewrites the file.
        if (added.Count == 0 && removed.Count == 0)
        {
            return;
        }
        Update(career => career.Lists.QueueStaff(added, removed), persist: true);
    }

    /// <summary>The manager's edits, held as a copy so they can be discarded without anything having been read back.</summary>
    public void SetManager(ManagerProfileDraft draft)
    {
        // A copy is kept so later edits to the draft don't change what is pending, and a draft
        // without changes clears the entry. The manager is never persisted, so it does not survive
        // the app closing.
        Update(career => career.Manager = draft is { HasChanges: true } ? draft.Copy() : null, persist: false);
    }

    /// <summary>The lists alone - the copy the save is written from, and the form the in-app lists screens read the pending changes in.</summary>
    public PendingSaveShortlists Shortlists()
    {
        lock (_gate)
        {
            // A copy is returned so callers can't change pending state outside the gate.
            return Current()?.Lists.Copy() ?? new PendingSaveShortlists();
        }
    }

    public ManagerProfileDraft? Manager
    {
        // This hands out the stored copy itself, not a new one, because ManagerWritten matches on
        // that reference.
        get { lock (_gate) { return Current()?.Manager; } }
    }

    /// <summary>The number shown on the strip, left of "Save changes".</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                var career = Current();
                // The manager adds one, however many values were edited.
                return career == null ? 0 : career.Lists.Count + (career.Manager == null ? 0 : 1);
            }
        }
    }

    /// <summary>Every pending change, for the pop-over the strip opens. One entry per part, so the discard buttons line up.</summary>
    public IReadOnlyList<PendingSaveGroup> Describe()
    {
        var groups = new List<PendingSaveGroup>();
        lock (_gate)
        {
            var career = Current();
            if (career == null)
            {
                return groups;
            }

            var players = career.Lists.DescribePlayers();
            if (players is { Count: > 0 })
            {
                groups.Add(new PendingSaveGroup(PendingSavePart.PlayerShortlists, "Player shortlists", players, ""));
            }

            var targets = career.Lists.Targets;
            if (targets != null)
            {
                groups.Add(new PendingSaveGroup(
                    PendingSavePart.Targets,
                    "Targets changes",
                    targets.Describe() is { Count: > 0 } described ? described : new[] { "The list is made with your targets in it" },
                    "Your Squad Planner targets, kept in the save's “Backroom Targets” shortlist."));
            }

            var staff = career.Lists.DescribeStaff();
            if (staff is { Count: > 0 })
            {
                groups.Add(new PendingSaveGroup(PendingSavePart.StaffShortlist, "Staff shortlist", staff, ""));
            }

            if (career.Manager is { } manager)
            {
                var count = manager.Edits().Count;
                groups.Add(new PendingSaveGroup(
                    PendingSavePart.Manager,
                    "Your manager",
                    new[] { $"{manager.Profile.Name}: attributes, personality or reputation changed ({count} {(count == 1 ? "value" : "values")})" },
                    ""));
            }
        }
        return groups;
    }

    /// <summary>Forget one kind of change without writing anything - raised, too, for the parts Save changes finds there is nothing to do for.</summary>
    public void Discard(PendingSavePart part)
    {
        DiscardFrom(part);
        // This is raised even when nothing was pending or no save is open, so listeners undo their
        // side regardless.
        Discarded?.Invoke(part);
    }

    private void DiscardFrom(PendingSavePart part)
    {
        Update(career =>
        {
            switch (part)
            {
                case PendingSavePart.PlayerShortlists:
                    career.Lists.Players.Clear();
                    break;
                case PendingSavePart.Targets:
                    career.Lists.Targets = null;
                    break;
                case PendingSavePart.StaffShortlist:
                    career.Lists.StaffAdded.Clear();
                    career.Lists.StaffRemoved.Clear();
                    break;
                case PendingSavePart.Manager:
                    career.Manager = null;
                    break;
            }
        }, persist: true);
    }

    /// <summary>The write succeeded: take away exactly what it carried, leaving anything the user changed while it ran waiting for the next one.</summary>
    internal void ShortlistsWritten(PendingSaveShortlists written)
    {
        Update(career => career.Lists.Forget(written), persist: true);
    }

    internal void ManagerWritten(ManagerProfileDraft written)
    {
        // Only the very copy the write carried is cleared. If the user edited the manager while
        // the write ran, SetManager stored a new copy, and that one stays pending.
        Update(career => career.Manager = ReferenceEquals(career.Manager, written) ? null : career.Manager, persist: false);
    }

    private void Update(Action<Career> change, bool persist)
    {
        lock (_gate)
        {
            var career = Current();
            if (career == null)
            {
                return;
            }
            change(career);
            if (persist)
            {
                Persist(career);
            }
        }
        // This is raised outside the gate so handlers that read Count or Describe don't hold it.
        // It is not raised when no save is open, because Update has already returned.
        Changed?.Invoke();
    }

    /// <summary>The open save's bucket, loading it once. A save with no id yet is keyed by its file.</summary>
    private Career? Current()
    {
        var key = CareerKey();
        if (key == null)
        {
            return null;
        }
        if (!_careers.TryGetValue(key, out var career))
        {
            // The file is read only the first time a career is reached in a run; after that the
            // in-memory bucket is authoritative.
            career = new Career(key) { Lists = Load(key) };
            _careers[key] = career;
        }
        return career;
    }

    private string? CareerKey()
    {
        if (!_database.IsAvailable)
        {
            return null;
        }
        // A career id of zero means the save has not been read yet, so the path stands in for it.
        if (_database.SaveCareerId != 0)
        {
            return $"career_{_database.SaveCareerId}";
        }
        if (_database.SavePath.Length == 0)
        {
            return null;
        }
        // The path is what names the save before it has been read.
        var bytes = Encoding.UTF8.GetBytes(_database.SavePath.ToUpperInvariant());
        // Upper-casing makes paths that differ only in letter case map to the same key. The 40 hex
        // characters of the SHA-1 are cut to 16, giving a file-name-safe key such as "save_" plus
        // 16 characters.
        return "save_" + Convert.ToHexString(SHA1.HashData(bytes))[..16];
    }

    private static string PathFor(string key) => Path.Combine(Folder, key + ".json");

    private static PendingSaveShortlists Load(string key)
    {
        try
        {
            var path = PathFor(key);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PendingSaveShortlists>(File.ReadAllText(path), Json) ?? new PendingSaveShortlists()
                : new PendingSaveShortlists();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException)
        {
            return new PendingSaveShortlists();
        }
    }

    /// <summary>Nothing left pending means no file at all, so a finished career leaves nothing behind.</summary>
    private static void Persist(Career career)
    {
        try
        {
            var path = PathFor(career.Key);
            // Deleting the file, rather than writing an empty list, keeps the folder limited to
            // careers with work pending.
            if (career.Lists.IsEmpty)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            Directory.CreateDirectory(Folder);
            // Writing to a side file and then moving it over the real one means a failed write
            // leaves the previous list intact.
            var temp = path + ".partial";
            File.WriteAllText(temp, JsonSerializer.Serialize(career.Lists, Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // The changes are still in memory and get written again on the next change.
        }
    }

    private sealed class Career
    {
        public Career(string key)
        {
            Key = key;
            Lists = new PendingSaveShortlists();
        }

        public string Key { get; }
        public PendingSaveShortlists Lists { get; set; }
        public ManagerProfileDraft? Manager { get; set; }
    }
}
