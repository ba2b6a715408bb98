using IxreVia.Contracts.Import;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;
using FMDatabase;
using FMDatabase.Save;
using FMPlugin.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace FMPlayerDb;

/// <summary>
/// A save's shortlists, as they stand in the save file itself rather than as we recorded them.
/// </summary>
public sealed class SaveShortlists
{
    /// <summary>
    /// The container entry the person database is read from.
    /// </summary>
    private const string GameDbEntry = "game_db";

    private readonly System.Action<string, DateTime>? _onWritten;

    /// <summary>
    /// Guards the memo, the caches and every read-modify-write of the save.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// The values are lists or sets handed back to callers as the same instance on every hit until
    /// the memo is cleared.
    /// </summary>
    private readonly Dictionary<string, object> _answers = new(StringComparer.Ordinal);

    public SaveShortlists(string savePath, System.Action<string, DateTime>? onWritten = null)
    {
        // An empty or whitespace path is rejected here, so SavePath is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);
        SavePath = savePath;
        _onWritten = onWritten;
    }

    public string SavePath { get; }

    public string LastBackupPath { get; private set; } = "";

    public IReadOnlyList<ShortlistInfo> List()
    {
        using var _ = _gate.EnterScope();
        if (Remembered("names") is IReadOnlyList<ShortlistInfo> remembered)
        {
            return remembered;
        }

        // Every entry reports the same file write time, read once.
        var modified = File.GetLastWriteTimeUtc(SavePath);
        var answer = Named(SaveShortlistReader.Read(SavePath))
            .Select(l => new ShortlistInfo(l.Name, SavePath, l.Members.Count, modified))
            .ToList();
        _answers["names"] = answer;
        return answer;
    }

    /// <summary>
    /// This is not memoized; each call reads the save.
    /// </summary>
    public bool Exists(string name) { using var _ = _gate.EnterScope(); return Find(SaveShortlistReader.Read(SavePath), name) is not null; }
    public IReadOnlyList<uint> PlayerIds(string name)
    {
        using var _ = _gate.EnterScope();
        // The "list:" prefix keeps per-name keys apart from the "names" and "all" entries.
        var key = "list:" + name;
        if (Remembered(key) is IReadOnlyList<uint> remembered)
        {
            return remembered;
        }

        var image = SaveContainer.Open(SavePath);
        var list = Find(SaveShortlistReader.Read(image), name);
        // A missing list answers empty, and that empty answer is remembered like any other.
        IReadOnlyList<uint> answer = list is null
            ? Array.Empty<uint>()
            : SaveShortlistReader.Resolve(list, Index(image), out var _);
        _answers[key] = answer;
        return answer;
    }

    /// <summary>
    /// Every player on any shortlist in the save.
    /// </summary>
    public IReadOnlySet<uint> AllPlayerIds()
    {
        using var _ = _gate.EnterScope();
        if (Remembered("all") is IReadOnlySet<uint> remembered)
        {
            return remembered;
        }

        var image = SaveContainer.Open(SavePath);
        var index = Index(image);
        var answer = new HashSet<uint>();
        foreach (var list in Named(SaveShortlistReader.Read(image)))
        {
            answer.UnionWith(SaveShortlistReader.Resolve(list, index, out var _));
        }

        _answers["all"] = answer;
        return answer;
    }

    /// <summary>
    /// Callers hold the gate. A change in the save's write time or length drops every remembered
    /// answer before the lookup, so an answer is only ever served for the file version it was
    /// computed from.
    /// </summary>
    private object? Remembered(string key)
    {
        var file = new FileInfo(SavePath);
        var stamp = file.Exists
            ? (file.LastWriteTimeUtc, file.Length)
            : default;
        if (stamp != _answersStamp)
        {
            _answers.Clear();
            _answersStamp = stamp;
        }
        return _answers.GetValueOrDefault(key);
    }
    /// <summary>
    /// The result comes through PlayerIds, so it shares that memo.
    /// </summary>
    public bool Contains(string name, uint uid) => PlayerIds(name).Contains(uid);

    public ShortlistResult Add(string name, uint uid) => Edit(name, create: true, (list, index, date) =>
    {
        if (index.RowOf(uid) is not { } row)
        {
            throw new InvalidDataException($"player {uid} is not in this save");
        }
        // An id the save has no row for throws inside the edit, which Edit turns into an Error
        // result with nothing written.
        var added = list.Add(row, date, SaveShortlistMember.PlayerKind);
        return added ? ShortlistChange.Added : ShortlistChange.AlreadyPresent;
    });

    public ShortlistResult Remove(string name, uint uid) => Edit(name, create: false, (list, index, _) =>
    {
        if (index.RowOf(uid) is { } row && list.Remove(row))
        {
            return ShortlistChange.Removed;
        }
        return ShortlistChange.NotFound;
    });

    /// <summary>
    /// Every uid in <paramref name="uids"/> onto the list called <paramref name="name"/> -
    /// creating it when it is not there. Ids that are not in this save are counted rather than
    /// forced into a PersonRowIndex that would name somebody else.
    /// </summary>
    public MergeResult Merge(string name, IReadOnlyList<uint> uids)
    {
        ArgumentNullException.ThrowIfNull(uids);
        var added = 0;
        var notInSave = 0;
        var result = Edit(name, create: true, (list, index, date) =>
        {
            // Duplicates are collapsed so an id is counted once. Ids with no row are counted, not
            // added.
            foreach (var uid in uids.Distinct())
            {
                if (index.RowOf(uid) is not { } row)
                {
                    notInSave++;
                    continue;
                }
                if (list.Add(row, date, SaveShortlistMember.PlayerKind))
                {
                    added++;
                }
            }
            // Added whenever at least one id went on, so the save is written; otherwise nothing is
            // written.
            return added > 0 ? ShortlistChange.Added : ShortlistChange.AlreadyPresent;
        });
        return new MergeResult(result, added, notInSave);
    }

    /// <summary>
    /// The save's shortlists as people, for the instruction an agent edits.
    ///
    /// Taken under the gate, out of the save itself - the list names and what is on them.
    /// </summary>
    public SaveShortlistSnapshotDto Snapshot()
    {
        using var _ = _gate.EnterScope();
        var image = SaveContainer.Open(SavePath);
        return Snapshot(image, Index(image));
    }

    /// <summary>
    /// <see cref="Snapshot()"/> against an index the caller already has.
    /// </summary>
    public SaveShortlistSnapshotDto Snapshot(PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(index);
        using var _ = _gate.EnterScope();
        return Snapshot(SaveContainer.Open(SavePath), index);
    }

    /// <summary>
    /// <see cref="Snapshot(PersonIndexTable)"/> against the tables a reader prepared first, with
    /// the save's live rows folded in.
    /// </summary>
    public SaveShortlistSnapshotDto Snapshot(DecompressedSave decompressed)
    {
        ArgumentNullException.ThrowIfNull(decompressed);
        using var _ = _gate.EnterScope();
        // The live rows are folded in on every call, and the result is not cached.
        return Snapshot(SaveContainer.Open(SavePath), WithLiveRows(decompressed.File, decompressed.Index));
    }

    /// <summary>
    /// The header is read from the path separately from the image. When it cannot be read, the
    /// career id is 0 and the game date is null.
    /// </summary>
    private SaveShortlistSnapshotDto Snapshot(SaveContainer.Image image, PersonIndexTable index)
    {
        var header = SaveHeaderReader.TryRead(SavePath);
        var lists = new List<SaveShortlistDto>();
        foreach (var list in Named(SaveShortlistReader.Read(image)))
        {
            var uids = SaveShortlistReader.Resolve(list, index, out var unresolved);
            lists.Add(new SaveShortlistDto(list.Name, uids.Select(id => (long)id).ToList(), unresolved));
        }

        return new SaveShortlistSnapshotDto(
            header?.CareerId ?? 0u,
            Path.GetFileNameWithoutExtension(SavePath),
            File.GetLastWriteTimeUtc(SavePath),
            header?.GameDate,
            lists);
    }

    /// <summary>
    /// Changes the save's own lists say to make, resolving each player id against the save's
    /// people. What is already done is skipped rather than done a second time.
    /// </summary>
    public (bool Changed, IReadOnlyList<string> Messages) Apply(IReadOnlyList<ShortlistChangeDto> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        using var _ = _gate.EnterScope();
        var image = SaveContainer.Open(SavePath);
        var document = SaveShortlistReader.Read(image);

        var messages = new List<string>();
        var changed = false;
        PersonIndexTable? index = null;

        // Every change is applied to one in-memory document, so a later change sees the names an
        // earlier one created, renamed or deleted. The save is written once, after the loop, and
        // only if something changed. Skipped changes become messages, not exceptions.
        foreach (var change in changes)
        {
            var name = change.Name.Trim();
            switch (change.Kind)
            {
                case ShortlistChangeKind.Create:
                    if (ValidateName(name) is { } createProblem)
                    {
                        messages.Add($"\"{name}\" was not created: {createProblem}");
                    }
                    else if (Find(document, name) is not null)
                    {
                        messages.Add($"\"{name}\" was already in the save.");
                    }
                    else
                    {
                        document.CreatePlayerList(name);
                        changed = true;
                    }
                    break;

                case ShortlistChangeKind.Rename:
                    var to = (change.NewName ?? "").Trim();
                    if (ValidateName(to) is { } renameProblem)
                    {
                        messages.Add($"\"{name}\" was not renamed: {renameProblem}");
                        break;
                    }
                    if (Find(document, name) is not { } renamed)
                    {
                        messages.Add($"\"{name}\" was not in the save to rename.");
                        break;
                    }
                    if (Find(document, to) is not null)
                    {
                        messages.Add($"\"{name}\" was not renamed: \"{to}\" is already in the save.");
                        break;
                    }
                    renamed.Name = to;
                    changed = true;
                    break;

                case ShortlistChangeKind.Delete:
                    if (document.DeletePlayerList(name))
                    {
                        changed = true;
                    }
                    else
                    {
                        messages.Add($"\"{name}\" was not in the save to delete.");
                    }
                    break;

                case ShortlistChangeKind.Add:
                case ShortlistChangeKind.Remove:
                    // This rejects a missing id, zero, negatives, and anything past uint range
                    // such as 4294967296 before the cast below.
                    if (change.Uid is not > 0 or > uint.MaxValue)
                    {
                        messages.Add($"{change.Uid} is not a player id.");
                        break;
                    }
                    // The person index is built at most once per call, and only when a change
                    // needs it.
                    index ??= Index(image);
                    if (index.RowOf((uint)change.Uid!.Value) is not { } row)
                    {
                        messages.Add($"Player {change.Uid} is not in this save, so was not {(change.Kind == ShortlistChangeKind.Add ? "added to" : "removed from")} \"{name}\".");
                        break;
                    }

                    var shortlist = Find(document, name);
                    if (change.Kind == ShortlistChangeKind.Add)
                    {
                        if (shortlist is null)
                        {
                            if (ValidateName(name) is { } problem)
                            {
                                messages.Add($"\"{name}\" was not created: {problem}");
                                break;
                            }
                            shortlist = document.CreatePlayerList(name);
                            changed = true;
                        }
                        changed |= shortlist.Add(row, GameDate(), SaveShortlistMember.PlayerKind);
                    }
                    else if (shortlist is not null)
                    {
                        // Removing from a list that is not there changes nothing and adds no
                        // message.
                        changed |= shortlist.Remove(row);
                    }
                    break;

                case ShortlistChangeKind.Replace:
                    // Ids outside 1..uint.MaxValue are dropped silently here, and duplicates
                    // collapse. Neither is counted in the message below.
                    var wanted = (change.Uids ?? [])
                        .Where(uid => uid is > 0 and <= uint.MaxValue)
                        .Select(uid => (uint)uid)
                        .Distinct()
                        .ToList();
                    var sl = Find(document, name);
                    if (sl is null)
                    {
                        if (ValidateName(name) is { } problem)
                        {
                            messages.Add($"\"{name}\" was not created: {problem}");
                            break;
                        }
                        sl = document.CreatePlayerList(name);
                        changed = true;
                    }
                    index ??= Index(image);
                    var wantedSet = wanted.ToHashSet();
                    // Members are copied first because the list is edited while iterating. Only
                    // rows that resolve to an unwanted uid are removed; rows that resolve to
                    // nobody stay.
                    foreach (var stale in sl.PersonRows.ToList())
                    {
                        if (index.ResolveRow(stale) is { } uid && !wantedSet.Contains(uid))
                        {
                            changed |= sl.Remove(stale);
                        }
                    }
                    var notInSave = 0;
                    foreach (var uid in wanted)
                    {
                        if (index.RowOf(uid) is { } memberRow)
                        {
                            changed |= sl.Add(memberRow, GameDate(), SaveShortlistMember.PlayerKind);
                        }
                        else
                        {
                            notInSave++;
                        }
                    }
                    if (notInSave > 0)
                    {
                        messages.Add(
                            $"{notInSave} of the {wanted.Count} on \"{name}\" are not in this save, " +
                            "so they were not written to it.");
                    }
                    break;

                default:
                    messages.Add($"Change kind {change.Kind} is not one this version knows.");
                    break;
            }
        }

        if (changed)
        {
            Write(image, document, SaveWrite.Shortlists);
        }
        return (changed, messages);
    }

    /// <summary>
    /// New and empty. Returns a message the reply says back, or null.
    /// </summary>
    public string? Create(string name)
    {
        var trimmed = name.Trim();
        // Validation happens before the gate, so a bad name never opens the file.
        if (ValidateName(trimmed) is { } problem) return problem;
        using var _ = _gate.EnterScope();
        try
        {
            var image = SaveContainer.Open(SavePath);
            var document = SaveShortlistReader.Read(image);
            if (Find(document, trimmed) is not null)
            {
                return $"\"{trimmed}\" is already in the save.";
            }
            document.CreatePlayerList(trimmed);
            Write(image, document);
            return null;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// One list's name. Returns a message the reply says back, or null.
    /// </summary>
    public string? Rename(string oldName, string newName)
    {
        var to = newName.Trim();
        // Validation happens before the gate, so a bad name never opens the file.
        if (ValidateName(to) is { } problem) return problem;
        // The trimmed new name is compared with the old name as given. Equal means there is
        // nothing to do and the save is not opened.
        if (string.Equals(to, oldName, StringComparison.Ordinal)) return null;
        using var _ = _gate.EnterScope();
        try
        {
            var image = SaveContainer.Open(SavePath);
            var document = SaveShortlistReader.Read(image);
            if (Find(document, oldName) is not { } list)
            {
                return $"\"{oldName}\" is not in the save any more.";
            }
            if (Find(document, to) is not null)
            {
                return $"\"{to}\" is already in the save.";
            }
            list.Name = to;
            Write(image, document);
            return null;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// The list, by name. Returns a message the reply says back, or null.
    /// </summary>
    public string? Delete(string name)
    {
        using var _ = _gate.EnterScope();
        try
        {
            var image = SaveContainer.Open(SavePath);
            var document = SaveShortlistReader.Read(image);
            if (!document.DeletePlayerList(name))
            {
                return $"\"{name}\" is not in the save any more.";
            }
            Write(image, document);
            return null;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return exception.Message;
        }
    }

    public static string? ValidateName(string name)
    {
        return ShortlistNames.Validate(name);
    }

    // ---- staff shortlists ----

    /// <summary>
    /// Whether the staff shortlist may be written to this save.
    /// </summary>
    public bool CanWriteStaff => SaveWriteGuard.CanWrite(SavePath, SaveWrite.StaffShortlist);

    /// <summary>
    /// The stamp of each staff shortlist member. A row in the list that no staff record maps
    /// to names nobody and is left out.
    /// </summary>
    public IReadOnlyList<uint> StaffIds()
    {
        using var _ = _gate.EnterScope();
        var image = SaveContainer.Open(SavePath);
        var staff = SaveShortlistReader.Read(image).StaffList;
        if (staff is null)
        {
            return Array.Empty<uint>();
        }
        // A member reference that two records claim is claimed by neither of them.
        var stampByRef = StaffRefs(image).ToDictionary(p => p.Value, p => p.Key);
        // A member whose row no stamp claims maps to 0 here and is filtered out.
        return staff.Members
            .Select(m => stampByRef.TryGetValue(m.PersonRow, out var stamp) ? stamp : 0u)
            .Where(s => s != 0)
            .ToList();
    }

    /// <summary>
    /// The staff shortlist's members: each one's staff stamp where the save maps its row to one,
    /// otherwise the person id its row resolves to, and always its row.
    /// </summary>
    public IReadOnlyList<(uint? Uid, uint? PersonId, uint Row)> StaffListPeople()
    {
        using var _ = _gate.EnterScope();
        var image = SaveContainer.Open(SavePath);
        var staff = SaveShortlistReader.Read(image).StaffList;
        if (staff is null)
        {
            return Array.Empty<(uint?, uint?, uint)>();
        }
        var stampByRef = StaffRefs(image).ToDictionary(p => p.Value, p => p.Key);
        var index = Index(image);
        // Each tuple carries either a stamp or a resolved person id, never both. The person id is
        // null when the row resolves to nobody.
        return staff.Members
            .Select(m => stampByRef.TryGetValue(m.PersonRow, out var stamp)
                ? (stamp, null, m.PersonRow)
                : ((uint?)null, index.ResolveRow(m.PersonRow), m.PersonRow))
            .ToList();
    }

    /// <summary>
    /// Moves the save's staff shortlist onto the people the instruction names, and back off the
    /// ones it no longer does.
    /// </summary>
    public MergeResult ChangeStaff(IReadOnlyCollection<uint> add, IReadOnlyCollection<uint> remove)
    {
        ArgumentNullException.ThrowIfNull(add);
        ArgumentNullException.ThrowIfNull(remove);
        using var _ = _gate.EnterScope();
        try
        {
            var image = SaveContainer.Open(SavePath);
            var document = SaveShortlistReader.Read(image);
            if (document.StaffList is not { } staff)
            {
                throw new InvalidDataException("this save has no staff shortlist");
            }

            var refByUid = StaffRefs(image);
            var today = GameDate();
            var added = 0;
            var removed = 0;
            var notInSave = 0;

            // Removals run before additions, so an id in both collections ends up on the list.
            foreach (var uid in remove.Distinct())
            {
                if (refByUid.TryGetValue(uid, out var stamp) && staff.Remove(stamp))
                {
                    removed++;
                }
            }
            foreach (var uid in add.Distinct())
            {
                // An id the save names no player for stays off the list rather than resolving
                // to somebody else.
                if (!refByUid.TryGetValue(uid, out var stamp))
                {
                    notInSave++;
                    continue;
                }
                // The staff list's members are the plus-one references from StaffRefs, not stamps
                // or person ids.
                if (staff.Add(stamp, today, SaveShortlistMember.StaffKind))
                {
                    added++;
                }
            }

            // The save is written only when something actually moved. The result reports Added
            // over Removed over AlreadyPresent.
            if (added + removed > 0)
            {
                Write(image, document, SaveWrite.StaffShortlist);
            }
            return new MergeResult(
                new ShortlistResult(
                    added > 0 ? ShortlistChange.Added : removed > 0 ? ShortlistChange.Removed : ShortlistChange.AlreadyPresent,
                    staff.Members.Count,
                    false,
                    null),
                added,
                notInSave);
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return new MergeResult(
                new ShortlistResult(ShortlistChange.Error, 0, false, exception.Message),
                0,
                0);
        }
    }

    /// <summary>
    /// Expected IO and data errors, including one thrown by the edit delegate, become an Error
    /// result and nothing is written. Any other exception propagates.
    /// </summary>
    private ShortlistResult Edit(string name, bool create, Func<SaveShortlist, PersonIndexTable, DateOnly, ShortlistChange> edit)
    {
        using var _ = _gate.EnterScope();
        try
        {
            var image = SaveContainer.Open(SavePath);
            var document = SaveShortlistReader.Read(image);
            var list = Find(document, name);
            if (list is null)
            {
                if (!create)
                {
                    return new ShortlistResult(ShortlistChange.NotFound, 0, false, null);
                }
                if (ValidateName(name) is { } problem)
                {
                    return new ShortlistResult(ShortlistChange.Error, 0, false, problem);
                }
                // The list is created only in the in-memory document. It reaches the save only if
                // the edit reports Added or Removed.
                list = document.CreatePlayerList(name.Trim());
            }

            var change = edit(list, Index(image), GameDate());
            // AlreadyPresent and NotFound leave the file untouched.
            if (change is ShortlistChange.Added or ShortlistChange.Removed)
            {
                Write(image, document, SaveWrite.Shortlists);
            }
            return new ShortlistResult(change, list.Members.Count, false, null);
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            return new ShortlistResult(ShortlistChange.Error, 0, false, exception.Message);
        }
    }

    /// <summary>
    /// Writes the rewritten save to a staging file beside it, reads that back, and only then
    /// puts it in place of the save, keeping a backup.
    /// </summary>
    private void Write(SaveContainer.Image image, SaveShortlistDocument document, SaveWrite kind = SaveWrite.Shortlists)
    {
        // Every write goes to this staging file beside the save first. The finally block below
        // deletes it whether the write succeeds or fails, so a staging file never outlives the
        // call.
        var stage = SavePath + ".shortlist-partial";
        try
        {
            SaveShortlistReader.Write(image, document, stage, kind);

            // Read it back before it ever reaches the game's file - a save that does not read
            // back is discarded, not declared complete.
            var after = SaveShortlistReader.Read(stage);
            // Only the list count is compared. A staging file that reads back at all but with a
            // different number of player lists throws before the save is replaced, and the save
            // stays as it was.
            if (after.Lists.Count != document.Lists.Count)
            {
                throw new InvalidDataException("the rewritten save does not read back the lists just written");
            }

            // The save is replaced only here, after the read-back. The returned backup path is
            // kept for callers. An exception before this line leaves the save and LastBackupPath
            // untouched.
            LastBackupPath = SaveBackup.ReplaceKeepingFmVersion(SavePath, stage);
        }
        finally
        {
            if (File.Exists(stage))
            {
                File.Delete(stage);
            }
        }

        // Every read this object has answered. The cache is a memo over the files, and the
        // files just changed.
        _answers.Clear();
        _lastOwnWriteUtc = File.GetLastWriteTimeUtc(SavePath);
        // The callback runs while the gate is still held, with the save's new write time.
        _onWritten?.Invoke(SavePath, _lastOwnWriteUtc.Value);
    }

    private static IEnumerable<SaveShortlist> Named(SaveShortlistDocument document)
    {
        // Lists with an empty name are left out of listing, lookup and every id answer.
        return document.PlayerLists.Where(l => l.Name.Length > 0);
    }

    private static SaveShortlist? Find(SaveShortlistDocument document, string name)
    {
        // The match is ordinal and case-sensitive, and the first named match wins.
        return Named(document).FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// When this object last wrote the save.
    /// </summary>
    private DateTime? _lastOwnWriteUtc;

    /// <summary>
    /// The memo's key: the file's stamp and size.
    /// </summary>
    private (DateTime, long) _answersStamp;

    private PersonIndexTable? _index;
    private (ulong, ulong, ulong)? _indexKey;

    /// <summary>
    /// The staff reader's keys mapped to their member references plus one; a reference that two
    /// records claim is left out.
    /// </summary>
    private IReadOnlyDictionary<uint, uint>? _staffRefs;
    private (ulong Offset, ulong Compressed, ulong Decompressed)? _staffRefsKey;

    private DateOnly GameDate()
    {
        // Members join on the save's own game date, or today when the header cannot be read.
        return SaveHeaderReader.TryRead(SavePath)?.GameDate ?? DateOnly.FromDateTime(DateTime.Today);
    }

    /// <summary>
    /// The mapping of the decompressed database lives only while the table is built and the live
    /// rows are folded in.
    /// </summary>
    private PersonIndexTable Index(SaveContainer.Image image)
    {
        var entry = SaveContainer.Find(image, GameDbEntry);
        var key = (entry.Offset, entry.CompressedLength, entry.DecompressedLength);
        // The table is a function of the database entry's offset and lengths: unchanged, it is
        // not built again.
        if (_index is not null && _indexKey == key)
        {
            return _index;
        }
        using var mapped = new MappedFile(ZstdContainer.EnsureDecompressed(SavePath, SaveGameLoadService.SaveCachePath(SavePath)));
        // Live rows the built table does not see are added alongside.
        _index = WithLiveRows(mapped, PersonIndexTable.Build(mapped));
        _indexKey = key;
        return _index;
    }

    // Folds in the live records whose uid the index does not know yet.
    private static PersonIndexTable WithLiveRows(MappedFile mapped, PersonIndexTable index)
    {
        var rows = LiveRecordReader.Read(mapped, index)
            .Where(record => record.Uid is { } uid && index.RowOf(uid) is null)
            .Select(record => ((int)(record.RecIndex + 1u), record.Uid!.Value));
        return index.WithRows(rows);
    }

    private IReadOnlyDictionary<uint, uint> StaffRefs(SaveContainer.Image image)
    {
        var entry = SaveContainer.Find(image, GameDbEntry);
        var key = (entry.Offset, entry.CompressedLength, entry.DecompressedLength);
        if (_staffRefs is not null && _staffRefsKey == key)
        {
            return _staffRefs;
        }

        using var mapped = new MappedFile(ZstdContainer.EnsureDecompressed(SavePath, SaveGameLoadService.SaveCachePath(SavePath)));
        // The reader yields stamp-to-reference pairs. Grouping by reference and keeping only
        // single claims means that if stamps 7 and 9 both point at reference 12, neither is
        // mapped. A lone stamp 5 at reference 3 maps to 4, the same plus-one numbering the index
        // uses for rows.
        _staffRefs = SaveStaffReader.RowsByStamp(mapped)
            .GroupBy(p => p.Value)
            // A member reference that two records claim names neither of them.
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.First().Key, g => g.Key + 1u);
        _staffRefsKey = key;
        return _staffRefs;
    }

    /// <summary>
    /// Only these exception types become messages or Error results; anything else reaches the
    /// caller.
    /// </summary>
    private static bool IsExpected(Exception exception) => exception
        is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException;
}
