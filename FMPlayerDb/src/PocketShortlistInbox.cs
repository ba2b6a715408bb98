using System.Text.Json;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;
using FMDatabase.Save;

namespace FMPlayerDb;

/// <summary>
/// Earns the <c>SendShortlists</c> action for phone connections: the FM phone holds shortlists as
/// files of its own, and the backroom must reconcile and return them. A catalog slot keys on the
/// shortlist NAME with no notion of a career, while the phone folder is keyed by career — so the
/// bridge between the two lives here: a JSON file (app data, like the bookmarks file) that remembers,
/// per career key, which catalog shortlists belong to it.
/// </summary>
/// <remarks>
/// Thread-safe and self-contained: it does its own <see cref="ShortlistCatalog"/> I/O, so the host
/// needs no pointers into the plugin. Known fringe leaks, all cosmetic — it never loses data.
/// · A name that existed already but belonged to another career is kept there; the snapshot gets a
/// numbered twin. · Two phones sharing a catalog both see it (and may simultaneously claim the same
/// unknown catalog shortlist). · A linked shortlist deleted or renamed on the PC simply stops
/// appearing in snapshots — the link heals on that career's next sync.
/// </remarks>
public sealed class PocketShortlistInbox
{
    private readonly ShortlistCatalog _catalog;
    private readonly string _linksPath;
    private readonly Lock _gate = new();

    public PocketShortlistInbox(ShortlistCatalog catalog, string linksPath)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(linksPath);
        _catalog = catalog;
        _linksPath = linksPath;
    }

    /// <summary>A career's shortlists, exactly as last reconciled with its phone folder.</summary>
    public PocketShortlistSyncReply Read(string careerKey)
        => Apply(new PocketShortlistSyncRequest(careerKey, string.Empty, Array.Empty<ShortlistChangeDto>()));

    /// <summary>
    /// Replays the phone's changes onto the career's shortlists — the same vocabulary and the same
    /// applier the PC uses for agent-driven shortlist building — and returns the new state plus any
    /// notes to surface through the phone app's own error banner.
    /// </summary>
    public PocketShortlistSyncReply Apply(PocketShortlistSyncRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CareerKey);

        // The lock spans load, apply and write, so two phones cannot interleave read-modify-write
        // cycles on the link file or the catalog.
        using var _ = _gate.EnterScope();

        var links = LoadLinks();
        var comparer = ShortlistChangeApplier.Names;
        // Everything claimed by OTHER careers: unclaimed fresh names must never land on one of them.
        var claimedElsewhere = links
            .Where(l => l.Key != request.CareerKey)
            .SelectMany(l => l.Value)
            .ToHashSet(comparer);

        var lists = new List<WorkingShortlist>();
        // Links whose shortlist vanished on the PC are skipped, which heals the link on this
        // write. Duplicate names in the link file load only once.
        foreach (var name in links.GetValueOrDefault(request.CareerKey) ?? [])
            if (_catalog.Exists(name) && ShortlistChangeApplier.Find(lists, name) is null)
                lists.Add(new WorkingShortlist(name, ReadIds(name), origin: name));

        // The phone's folders are local aliases; resolve through them silently, sibling by sibling —
        // no app folder mirrors another, and an alias standing for nothing yet shows its own name.
        var aliases = new Dictionary<string, string>(comparer);
        string Folder(string phoneName) => aliases.GetValueOrDefault(phoneName.Trim(), phoneName.Trim());

        var notes = new List<string>();
        foreach (var change in request.Changes)
        {
            // The folder's name is what the phone file itself carries; only the catalog entry that
            // backs it may come out regenerated.
            var phoneName = Folder(change.Name);
            var wire = change with { Name = phoneName };
            if (change.Kind is ShortlistChangeKind.Create or ShortlistChangeKind.EnsureFolder or ShortlistChangeKind.SaveSnapshot
                && ShortlistChangeApplier.Find(lists, phoneName) is null)
            {
                // A folder with no list behind it — the app shows it read-only the same way. An
                // existing catalog shortlist under that exact name may claim it: that pairing is how a
                // shortlist moves between careers. Anything new is regenerated free of the PC's state.
                var name = Claim(lists, change.Name.Trim(), request.ClubName, claimedElsewhere);
                // Keyed by the phone's trimmed folder name, so later changes in the same batch
                // reach the regenerated catalog name.
                aliases[change.Name.Trim()] = name;
                wire = wire with { Name = name };
            }
            else if (change.Kind == ShortlistChangeKind.Rename)
            {
                // The alias map lasts for the whole batch, so later changes to the renamed folder
                // reach the catalog name it was given here.
                var target = (change.NewName ?? string.Empty).Trim();
                // A target that already names one of this career's lists passes through unchanged,
                // leaving that clash to the applier. Otherwise a free name is derived.
                var name = ShortlistChangeApplier.Find(lists, target) is not null
                    ? target
                    : FreeName(lists, target, request.ClubName, claimedElsewhere);
                aliases[target] = name;
                wire = wire with { NewName = name };
            }

            // A change the applier rejects yields a note and the batch carries on. The remaining
            // changes still apply and are saved.
            var note = ShortlistChangeApplier.Apply(lists, wire, ShortlistCatalog.ValidateName);
            if (note is not null)
                notes.Add(note);
        }

        // Runs even when notes were collected, so a partly failed batch is still committed.
        Write(request.CareerKey, links, lists, notes);

        return new PocketShortlistSyncReply(
            lists.Select(l => new PocketShortlistDto(l.Name, [.. l.PlayerIds])).ToList(),
            notes);
    }

    /// <summary>
    /// The phone folder's backing shortlist: the catalog shortlist of that exact name if no other
    /// career has claimed it (an unclaimed name is very often carrying someone else's results),
    /// otherwise a free name derived from it.
    /// </summary>
    private string Claim(List<WorkingShortlist> lists, string name, string? club, HashSet<string> claimedElsewhere)
    {
        // Empty or invalid names are returned untouched so no catalog lookup or claim happens for
        // them.
        if (name.Length == 0 || ShortlistCatalog.ValidateName(name) is not null)
            return name; // Let the applier reject it with the catalog's own message.
        if (_catalog.Exists(name) && !claimedElsewhere.Contains(name))
        {
            lists.Add(new WorkingShortlist(name, ReadIds(name), origin: name));
            return name;
        }
        return FreeName(lists, name, club, claimedElsewhere);
    }

    /// <summary>
    /// A catalog name nothing else in this registry knows about: the requested name, then the club
    /// suffix the pocket uses for sibling-name collisions ("Recon (Sunderland AFC)"), then numbered.
    /// </summary>
    private string FreeName(List<WorkingShortlist> lists, string name, string? club, HashSet<string> claimedElsewhere)
    {
        bool Free(string candidate) => !_catalog.Exists(candidate)
                                       && !claimedElsewhere.Contains(candidate)
                                       && ShortlistChangeApplier.Find(lists, candidate) is null;

        if (name.Length == 0 || Free(name))
            return name;

        var suffixed = string.IsNullOrWhiteSpace(club) ? name : name + " (" + club.Trim() + ")";
        // With club "Sunderland AFC", a taken "Recon" becomes "Recon (Sunderland AFC)". If that is
        // over 60 characters or invalid, numbering starts from the bare name instead.
        if (suffixed.Length > 60
            || ShortlistCatalog.ValidateName(suffixed) is not null)
            suffixed = name; // No room, or the club's name carries characters the catalog rejects.
        if (Free(suffixed))
            return suffixed;
        // The first number tried is 2, e.g. "Recon (Sunderland AFC) 2", then 3, and so on until a
        // name is free.
        for (var i = 2; ; i++)
        {
            var candidate = $"{suffixed} {i}";
            if (Free(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Makes the catalog and the link file tell the resolved snapshot's story.
    /// </summary>
    private void Write(string careerKey, Dictionary<string, List<string>> links,
        List<WorkingShortlist> lists, List<string> notes)
    {
        var comparer = ShortlistChangeApplier.Names;
        var previous = links.GetValueOrDefault(careerKey) ?? [];
        // Origin is the catalog name a list was loaded under. A previously linked name with no
        // list originating from it was deleted by the phone during this batch.
        var kept = lists.Where(l => l.Origin is not null)
            .Select(l => l.Origin!)
            .ToHashSet(comparer);

        // A link the snapshot no longer carries means the phone deleted that shortlist: remove it
        // from the catalog too.
        foreach (var name in previous.Where(n => !kept.Contains(n) && _catalog.Exists(n)))
        {
            var failure = _catalog.Delete(name);
            if (failure is not null)
                notes.Add($"\"{name}\" was not deleted on the PC: {failure}");
        }

        // Renames first, under their final names, so the store follows and nothing collides when a
        // folder took over the very name it just left behind.
        foreach (var list in lists.Where(l => l.IsRenamed))
        {
            var failure = _catalog.Rename(list.Origin!, list.Name);
            if (failure is not null)
            {
                notes.Add($"\"{list.Origin}\" was not renamed to \"{list.Name}\" on the PC: {failure}");
                // Rolling back the name keeps the link file written below, which records
                // list.Name, pointing at a shortlist that actually exists on the PC.
                list.Name = list.Origin!; // Keep phone and PC seeing the same (unchanged) name.
            }
        }

        // A null Origin means the list was never stored, so it is written in full. Unchanged,
        // already-stored lists are not rewritten.
        foreach (var list in lists.Where(l => l.Origin is null || l.PlayersChanged))
        {
            var stored = _catalog.Store(list.Name);
            // The catalog stores uint ids, so zero, negatives and anything above uint.MaxValue are
            // dropped silently: an upload of [-5, 0, 42, 4294967296] stores only [42].
            var ids = list.PlayerIds.Where(id => id is > 0 and <= uint.MaxValue).Select(id => (uint)id).ToList();
            var result = stored.Replace(ids);
            if (result.Outcome is ShortlistChange.Failed)
                notes.Add($"\"{list.Name}\" was not saved on the PC: {result.Error}");
        }

        // Written from the final names, after any rename rollback, so the next sync reloads
        // exactly what the catalog now holds.
        links[careerKey] = lists.Select(l => l.Name).ToList();
        SaveLinks(links);
    }

    private IReadOnlyList<long> ReadIds(string name)
    {
        try
        {
            var ids = new List<long>();
            // Enumerated inside the try, so a failure while reading ids is caught here rather than
            // later by a caller.
            ids.AddRange(_catalog.Store(name).CurrentPlayerIds().Select(id => (long)id));
            return ids;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A corrupt catalog file is not the phone's problem: the list shows empty and the next
            // upload (which rewrites the file) heals it.
            return [];
        }
    }

    private Dictionary<string, List<string>> LoadLinks()
    {
        try
        {
            if (File.Exists(_linksPath))
                return JsonSerializer.Deserialize(File.ReadAllText(_linksPath), PocketShortlistLinksJson.Default.DictionaryStringListString)
                       ?? new Dictionary<string, List<string>>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A torn write (crash mid-save) must not brick the inbox forever — start the
            // same way a first ever connection does. Catalog shortlists stay where they are; the
            // phone's folders will rebind through Claim.
        }
        // A missing or unreadable file both start from an empty registry.
        return [];
    }

    private void SaveLinks(Dictionary<string, List<string>> links)
    {
        var dir = Path.GetDirectoryName(_linksPath);
        // GetDirectoryName returns empty for a bare file name, and there is no directory to create
        // then.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var temp = _linksPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(links, PocketShortlistLinksJson.Default.DictionaryStringListString));
        // The temp file is moved over the real one only after it is fully written, so a crash
        // mid-write leaves the previous link file in place rather than a half-written one.
        File.Move(temp, _linksPath, overwrite: true);
    }
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, List<string>>))]
internal sealed partial class PocketShortlistLinksJson : System.Text.Json.Serialization.JsonSerializerContext;
