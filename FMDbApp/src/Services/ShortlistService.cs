using IxreVia.Contracts.Import;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;
using FMDatabase.Save;
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMPlugin.Contracts;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace FMDbApp.Services
{
	/// <summary>
	/// Shortlist management, available from any page.
	/// 
	/// A shortlist is either a *.fmf file in the shortlists folder or a list that belongs to the loaded
	/// save, so every operation first works out which of the two it's aimed at; the rest of this file is
	/// the same vocabulary for both (Add, Remove, Rename, Delete, Export, Import, Contains). Edits to the
	/// save's lists are queued as pending changes.
	/// </summary>
	public sealed class ShortlistService
	{
		public const string DefaultName = "Backroom";

		const string CurrentNameKey      = "shortlists.current";
		const string CurrentSourceKey    = "shortlists.current.source";
		const string TargetsName         = "Backroom Targets";
		const string FiledDocument       = "shortlists/v1";

		readonly CurrentSaveResolver current;
		readonly PlayerDatabaseService database;
		readonly SaveWatchService watcher;
		readonly PendingSaveChanges pending;
		readonly ShortlistCatalog catalog;
		readonly object gate = new();
		ShortlistStore store;
		ShortlistSource source;
		SaveShortlists save;
		FiledSaveShortlists filed;
		int targetsVersion;
		string lastTargets;

		public ShortlistService(
			CurrentSaveResolver current,
			PlayerDatabaseService database,
			SaveWatchService watcher,
			PendingSaveChanges pending)
		{
			this.current = current;
			this.database = database;
			this.watcher = watcher;
			this.pending = pending;

			Folder = Path.Combine(FmToolsFolders.FmUserDataFolder, "shortlists");
			catalog = new ShortlistCatalog(Folder, Author());
			store = catalog.Store(SavedName());
			source = SavedSource();
		}

		public string Folder { get; }

		/// <summary>The folder's shortlists.</summary>
		public ShortlistCatalog Catalog => catalog;

		/// <summary>The current save's .fm file, or "" when there isn't one.</summary>
		public string SavePath => current.ResolveCurrentSavePath() ?? "";

		public bool HasSave => SavePath.Length > 0;

		public string SaveName => Path.GetFileNameWithoutExtension(SavePath);

		public ShortlistSource CurrentSource { get { lock (gate) return source; } }

		public string CurrentName { get { lock (gate) return store.Name; } }

		public string CurrentLabel =>
			CurrentSource == ShortlistSource.Save ? $"{CurrentName} (in save)" : $"{CurrentName} (shortlists folder)";

		/// <summary>The *.fmf file of the current shortlist.</summary>
		public string FilePath { get { lock (gate) return store.ArchivePath; } }

		public void Select(ShortlistSource source, string name)
		{
			lock (gate)
			{
				// Reselecting the current list writes no preferences.
				if (source == this.source && string.Equals(name, store.Name, StringComparison.Ordinal)) return;

				store = catalog.Store(name);
				this.source = source;

				Preferences.Default.Set(CurrentNameKey, name);
				Preferences.Default.Set(CurrentSourceKey, source == ShortlistSource.Save ? "save" : "folder");
			}
		}

		public bool IsCurrent(ShortlistSource source, string name) =>
			CurrentSource == source && string.Equals(name, CurrentName, StringComparison.Ordinal);

		/// <summary>Why the save side couldn't be read, when it couldn't; null otherwise.</summary>
		public string SaveProblem { get; private set; }

		/// <summary>
		/// Every shortlist this source holds. For the save side that is the .fm file's shortlists
		/// *overlaid with* the pending list edits, so pages that edit them and pages that read them agree
		/// without caring whether anything has been written into the save yet.
		/// </summary>
		public IReadOnlyList<ShortlistInfo> List(ShortlistSource source)
		{
			if (source == ShortlistSource.Folder) return catalog.List();

			if (!HasSave)
			{
				SaveProblem = "No save is loaded. Import a save on the home page and its shortlists appear here.";
				return [];
			}

			var data = Filed();

			if (!data.Read)
			{
				SaveProblem = $"The shortlists in {SaveName}.fm have not been read yet. They appear once the save has been imported.";
				return [];
			}

			try
			{
				var raw = data.List();
				var queued = pending.Shortlists();

				// Cleared only on a successful read. The folder branch never touches it, so it
				// keeps the last save-side result.
				SaveProblem = null;

				// With no pending list edits the filed lists are exactly the working state.
				if (queued.Players.Count == 0) return raw;

				// Keyed by name; if the save holds two lists with one name, the first one's count
				// is used.
				var counts = raw.GroupBy(info => info.Name, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
				var modified = data.SavedUtc;

				// A list's count is the save's stored count for its origin name, minus its
				// OriginalIds and plus its current PlayerIds. If origin "A" stored 10 players and
				// the overlay turns 3 original ids into 4, the count is 10 - 3 + 4 = 11. A list
				// created in the pending edits has no origin, so it starts from 0.
				return Overlaid(data, queued, raw).Select(list => new ShortlistInfo(
					list.Name,
					data.SavePath,
					(list.Origin is { } origin && counts.TryGetValue(origin, out var info) ? info.PlayerCount ?? 0 : 0) - list.OriginalIds.Count + list.PlayerIds.Count,
					modified)).ToList();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				SaveProblem = $"The shortlists in {SaveName}.fm could not be shown: {ex.Message}";
				return [];
			}
		}

		public bool Exists(ShortlistSource source, string name)
		{
			if (source == ShortlistSource.Folder) return catalog.Exists(name);

			return List(ShortlistSource.Save).Any(info => string.Equals(info.Name, name, StringComparison.Ordinal));
		}

		/// <summary>
		/// Why <paramref name="name"/> can't be a shortlist name, or null if it can.
		/// </summary>
		public static string ValidateName(string name) => ShortlistCatalog.ValidateName(name);

		/// <summary>
		/// Creates a shortlist, either as a file or queued into the save.
		/// </summary>
		public string Create(ShortlistSource source, string name)
		{
			if (source == ShortlistSource.Folder) return catalog.Create(name);

			var trimmed = name.Trim();
			var problem = ValidateName(trimmed);
			if (problem is not null) return problem;
			if (!HasSave) return NoSave;
			if (Exists(ShortlistSource.Save, trimmed)) return $"\"{trimmed}\" is already in the save.";

			pending.QueuePlayerChange(new ShortlistChangeDto(ShortlistChangeKind.Create, trimmed));
			return null;
		}

		public string Delete(ShortlistSource source, string name)
		{
			if (source == ShortlistSource.Folder) return catalog.Delete(name);

			if (!HasSave) return NoSave;
			if (!Exists(ShortlistSource.Save, name)) return $"\"{name}\" is not in the save any more.";

			pending.QueuePlayerChange(new ShortlistChangeDto(ShortlistChangeKind.Delete, name));
			return null;
		}

		public string Rename(ShortlistSource source, string oldName, string newName)
		{
			lock (gate)
			{
				// Worked out before renaming, because afterwards oldName no longer matches.
				var current = IsCurrent(source, oldName);
				var result = source == ShortlistSource.Folder ? catalog.Rename(oldName, newName) : RenameInSave(oldName, newName);

				// Keep the current list current under its new name.
				if (result is null && current)
				{
					// Both rename paths trim the new name, so the stored name is trimmed too.
					store = catalog.Store(newName.Trim());
					Preferences.Default.Set(CurrentNameKey, newName.Trim());
				}

				return result;
			}
		}

		string RenameInSave(string oldName, string newName)
		{
			var trimmed = newName.Trim();
			var problem = ValidateName(trimmed);
			if (problem is not null) return problem;
			// Renaming to the same name succeeds without queuing anything, even with no save
			// loaded.
			if (string.Equals(trimmed, oldName, StringComparison.Ordinal)) return null;
			if (!HasSave) return NoSave;

			var lists = List(ShortlistSource.Save);
			if (!lists.Any(info => string.Equals(info.Name, oldName, StringComparison.Ordinal))) return $"\"{oldName}\" is not in the save any more.";
			if (lists.Any(info => string.Equals(info.Name, trimmed, StringComparison.Ordinal))) return $"\"{trimmed}\" is already in the save.";

			pending.QueuePlayerChange(new ShortlistChangeDto(ShortlistChangeKind.Rename, oldName, NewName: trimmed));
			return null;
		}

		public ShortlistResult Export(string name)
		{
			if (!HasSave) return new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, NoSave);

			try
			{
				// The file with this name is replaced by the save copy's players, including
				// pending edits.
				return catalog.Store(name).Replace(SavePlayerIds(name));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				return new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, ex.Message);
			}
		}

		MergeResult FailedImport(string error) =>
			new(new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, error), 0, 0);

		/// <summary>
		/// Imports a named *.fmf shortlist into the save's copy with the same name, queuing the players
		/// that copy doesn't hold yet.
		/// </summary>
		public MergeResult Import(string name)
		{
			if (!HasSave) return FailedImport(NoSave);

			var contents = PlayerShortlist.TryRead(Path.Combine(Folder, name + ".fmf"));
			if (contents is null) return FailedImport($"\"{name}.fmf\" could not be read.");

			try
			{
				var already = SavePlayerIds(name).ToHashSet();
				var added = 0;

				// Distinct keeps a player listed twice in the file from being queued twice.
				foreach (var id in contents.PlayerIds.Distinct().Where(id => !already.Contains(id)))
				{
					pending.QueuePlayerChange(new ShortlistChangeDto(ShortlistChangeKind.Add, name, id));
					added++;
				}

				// The new count is the save copy's players plus those queued here.
				var count = already.Count + added;
				return new MergeResult(new ShortlistResult(added > 0 ? ShortlistChange.Added : ShortlistChange.Unchanged, count, ReplacedFmFile: false, Error: null), added, 0);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				return FailedImport(ex.Message);
			}
		}

		/// <summary>
		/// Every player on any shortlist: the folder's *.fmf files when <paramref name="includeFolder"/>
		/// is set, and the loaded save's lists with their pending edits.
		/// </summary>
		public IReadOnlySet<uint> AllPlayerIds(bool includeFolder = true)
		{
			var ids = new HashSet<uint>();

			// Folder files are read only when asked; otherwise only the save side counts.
			foreach (var info in includeFolder ? catalog.List() : [])
			{
				try
				{
					ids.UnionWith(catalog.Store(info.Name).CurrentPlayerIds());
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
				{
					// A file that won't read contributes nothing.
				}
			}

			if (HasSave)
			{
				try
				{
					var data = Filed();
					var queued = pending.Shortlists();

					// Without a pending list change, all of these ids are in the working state already.
					if (queued.Players.Count == 0) ids.UnionWith(data.AllPlayerIds());
					else foreach (var list in Overlaid(data, queued, data.List(), loadAll: true))
							ids.UnionWith(list.PlayerIds.Select(id => (uint)id));
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
				{
					// A read or overlay failure just leaves the in-save ids absent.
				}
			}

			return ids;
		}

		// ====================================================================
		// The current shortlist, as a player list rather than raw ids.
		// ====================================================================

		/// <summary>The current shortlist's players, in list order. Wherever it lives: the *.fmf file, or the save's copy of it.</summary>
		public IReadOnlyList<uint> CurrentPlayerIds()
		{
			var (source, list) = Current();

			if (source == ShortlistSource.Folder) return list.CurrentPlayerIds();

			try
			{
				return HasSave ? SavePlayerIds(list.Name) : [];
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				return [];
			}
		}

		/// <summary>Whether <paramref name="playerId"/> is on the current shortlist. False for ids that can't be players at all.</summary>
		public bool Contains(long playerId) =>
			playerId is > 0 and <= uint.MaxValue && CurrentPlayerIds().Contains((uint)playerId);

		/// <summary>Adds a player to the current shortlist, queued into the save when that's where it lives.</summary>
		public ShortlistResult Add(long playerId)
		{
			// Ids outside 1..uint.MaxValue fail without touching either source.
			if (playerId is <= 0 or > uint.MaxValue) return NotAPlayer(playerId);

			var (source, list) = Current();

			return source == ShortlistSource.Folder ? list.Add((uint)playerId) : QueueMember(list.Name, playerId, ShortlistChangeKind.Add);
		}

		/// <summary>Removes a player from the current shortlist; a no-op when they aren't on it.</summary>
		public ShortlistResult Remove(long playerId)
		{
			if (playerId is <= 0 or > uint.MaxValue) return NotAPlayer(playerId);

			var (source, list) = Current();

			return source == ShortlistSource.Folder ? list.Remove((uint)playerId) : QueueMember(list.Name, playerId, ShortlistChangeKind.Remove);
		}

		/// <summary>Brings the save's targets list in line with <paramref name="targets"/>.</summary>
		public void KeepTargets(IReadOnlyList<long> targets, Func<long, string> describe)
		{
			var plan = Compare(targets);
			if (plan is not null) Apply(plan, describe);
		}

		/// <summary>
		/// As <see cref="KeepTargets"/>, comparing off the UI thread; only the latest call is applied.
		/// </summary>
		public void KeepTargetsInBackground(IReadOnlyList<long> targets, Func<long, string> describe)
		{
			var version = Interlocked.Increment(ref targetsVersion);
			// Copied so the caller may change its list while the background comparison runs.
			var copy = targets.ToList();

			Task.Run(() =>
			{
				// Checked twice: a newer call skips the comparison here, and a call superseded
				// while comparing is dropped on the main thread before Apply.
				if (version != Volatile.Read(ref targetsVersion)) return;

				var plan = Compare(copy);
				if (plan is null) return;

				MainThread.BeginInvokeOnMainThread(() =>
				{
					if (version == Volatile.Read(ref targetsVersion)) Apply(plan, describe);
				});
			});
		}

		TargetsPlan Compare(IReadOnlyList<long> targets)
		{
			var data = Filed();
			// With no save, or nothing filed yet, there is no plan and Apply is never reached.
			if (!HasSave || !data.Read) return null;

			try
			{
				var exists = data.List().Any(info => string.Equals(info.Name, TargetsName, StringComparison.Ordinal));
				var inSave = data.PlayerIds(TargetsName).Select(id => (long)id).ToHashSet();
				// Ids that can't be players are dropped and duplicates removed, keeping the first
				// occurrence's order.
				var wanted = targets.Where(id => id is > 0 and <= uint.MaxValue).Distinct().ToList();
				var wantedSet = wanted.ToHashSet();

				return new TargetsPlan(
					wanted,
					wanted.Where(id => !inSave.Contains(id)).ToList(),
					inSave.Where(id => !wantedSet.Contains(id)).ToList(),
					exists);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				return null;
			}
		}

		void Apply(TargetsPlan plan, Func<long, string> describe)
		{
			// Nothing to add or remove, and either the targets list exists or nothing is wanted.
			// In that case no targets are queued at all.
			var unchanged = plan.Added.Count == 0 && plan.Removed.Count == 0 && (plan.Exists || plan.Wanted.Count == 0);
			// The key includes the database path, so the same plan against another database is
			// applied again. The wanted ids are left out when unchanged, so every unchanged plan
			// for one database yields the same key.
			var key = database.DatabasePath + "#" + (unchanged ? "" : string.Join(',', plan.Wanted)) + "|" + string.Join(',', plan.Added) + "|" + string.Join(',', plan.Removed);

			// A plan identical to the last one applied leaves the pending targets alone.
			if (key == lastTargets) return;
			lastTargets = key;

			// Null withdraws any queued targets change.
			pending.SetTargets(unchanged ? null : new PendingTargetList
			{
				Uids = plan.Wanted,
				Added = plan.Added.Select(describe).ToList(),
				Removed = plan.Removed.Select(describe).ToList(),
			});
		}

		ShortlistResult QueueMember(string list, long playerId, ShortlistChangeKind kind)
		{
			if (!HasSave) return new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, NoSave);

			try
			{
				var existing = SavePlayerIds(list);
				var present = existing.Contains((uint)playerId);

				// Adding a player who is already there queues nothing.
				if (kind == ShortlistChangeKind.Add && present) return new ShortlistResult(ShortlistChange.Unchanged, existing.Count, ReplacedFmFile: false, Error: null);
				// Removing a player who isn't there queues nothing either.
				if (kind == ShortlistChangeKind.Remove && !present) return new ShortlistResult(ShortlistChange.NotFound, existing.Count, ReplacedFmFile: false, Error: null);

				// An add to an empty list may create it, so its name has to be valid.
				if (kind == ShortlistChangeKind.Add && existing.Count == 0)
				{
					var problem = ValidateName(list.Trim());
					if (problem is not null) return new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, problem);
				}

				pending.QueuePlayerChange(new ShortlistChangeDto(kind, list, playerId));

				// The count is predicted from the working state plus this one queued change.
				return new ShortlistResult(kind == ShortlistChangeKind.Add ? ShortlistChange.Added : ShortlistChange.Removed, existing.Count + (kind == ShortlistChangeKind.Add ? 1 : -1), ReplacedFmFile: false, Error: null);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				return new ShortlistResult(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, ex.Message);
			}
		}

		IReadOnlyList<uint> SavePlayerIds(string name)
		{
			var data = Filed();
			var queued = pending.Shortlists();

			if (queued.Players.Count == 0) return data.PlayerIds(name);

			// The first working list with exactly this name wins.
			var list = Overlaid(data, queued, data.List()).FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.Ordinal));

			if (list is null) return [];

			// A new or edited list only exists in the overlay; an untouched one is read from the
			// snapshot under its original name.
			if (list.Origin is null || Touched(queued).Contains(list.Origin)) return [.. list.PlayerIds.Select(id => (uint)id)];

			// Untouched, so its members come from the snapshot under the origin name.
			return data.PlayerIds(list.Origin);
		}

		static List<WorkingShortlist> Overlaid(FiledSaveShortlists save, PendingSaveShortlists pending, IReadOnlyList<ShortlistInfo> raw, bool loadAll = false)
		{
			var touched = Touched(pending);
			var lists = raw.Select(info =>
			{
				// Only touched lists load their ids from the snapshot. Untouched ones start empty
				// to avoid reading every list, so their members must be read under the origin name
				// instead (see SavePlayerIds). loadAll forces every list to load.
				var ids = loadAll || touched.Contains(info.Name) ? save.PlayerIds(info.Name).Select(id => (long)id) : [];
				return new WorkingShortlist(info.Name, ids, info.Name);
			}).ToList();
			pending.Overlay(lists, ValidateName);
			return lists;
		}

		static HashSet<string> Touched(PendingSaveShortlists pending)
		{
			// These names always count as touched, so their ids are always loaded.
			var names = new HashSet<string>(ShortlistChangeApplier.Names);

			foreach (var change in pending.Players)
			{
				// Names are trimmed so that a change naming " A " matches list "A".
				names.Add(change.Name.Trim());
				if (change.NewName is not null) names.Add(change.NewName.Trim());
			}

			return names;
		}

		public bool CanWriteStaff => Save()?.CanWriteStaff ?? false;

		internal (bool FiledAny, IReadOnlyList<string> Skipped) WritePlayerChanges(IReadOnlyList<ShortlistChangeDto> changes)
		{
			var save = Save() ?? throw new InvalidOperationException(NoSave);
			(bool FiledAny, IReadOnlyList<string> Skipped) result = save.Apply(changes);

			// The snapshot is refiled only when the write filed something.
			if (result.FiledAny) FileFrom(save);

			return result;
		}

		/// <summary>
		/// Files a snapshot of the save's shortlists in the player database and drops the cached copy,
		/// so the next read sees it.
		/// </summary>
		void FileFrom(SaveShortlists save)
		{
			var database = this.database.DatabasePath;
			if (database.Length == 0) return;

			SavePagePreparation.FileShortlists(database, save.SavePath, SavePageDocuments.SaveStamp(save.SavePath), save.Snapshot());

			// Dropping the cache under the gate makes the next Filed call read the snapshot just
			// filed.
			lock (gate) filed = null;
		}

		/// <summary>Adds and removes staff in the save's shortlists.</summary>
		internal MergeResult WriteStaff(IReadOnlyCollection<uint> add, IReadOnlyCollection<uint> remove) =>
			Save()?.ChangeStaff(add, remove) ?? new MergeResult(new ShortlistResult(ShortlistChange.Failed, 0, false, NoSave), 0, 0);

		(ShortlistSource source, ShortlistStore list) Current()
		{
			lock (gate) return (source, store);
		}

		SaveShortlists Save()
		{
			lock (gate)
			{
				var path = SavePath;
				// With no save loaded the cached instance is dropped as well.
				if (path.Length == 0) return save = null;
				// Save paths are compared case-insensitively. Another save gets a new
				// SaveShortlists, which replaces the one cached for the old path.
				if (save is null || !string.Equals(save.SavePath, path, StringComparison.OrdinalIgnoreCase)) save = new SaveShortlists(path, watcher.ExpectOwnWrite);

				return save;
			}
		}

		FiledSaveShortlists Filed()
		{
			var database = this.database.DatabasePath;
			// The stamp is read outside the lock; the cache is reused only while database path and
			// stamp both match. A null stamp means nothing is filed, and the result then holds no
			// document.
			var stamp = SavePageDocuments.FiledStamp(database, FiledDocument);
			lock (gate) if (filed is FiledSaveShortlists cached && cached.DatabasePath == database && cached.Stamp == stamp) return cached;
			var document = stamp is null ? null : SavePageDocuments.ReadFiled<SaveShortlistSnapshotDto>(database, FiledDocument);
			var result = new FiledSaveShortlists(database, document?.Stamp, document?.SavePath ?? "", document?.Document);
			lock (gate) filed = result;
			return result;
		}

		static ShortlistResult NotAPlayer(long playerId) =>
			new(ShortlistChange.Failed, PlayerCount: 0, ReplacedFmFile: false, $"{playerId} is not a player id");

		const string NoSave =
			"No save is loaded, so there is no in-save shortlist to write to.";

		static string SavedName()
		{
			var name = Preferences.Default.Get(CurrentNameKey, DefaultName);
			// A blank stored name falls back to the default list.
			return string.IsNullOrWhiteSpace(name) ? DefaultName : name;
		}

		static ShortlistSource SavedSource()
		{
			var source = Preferences.Default.Get(CurrentSourceKey, "save");
			// Any stored value other than "folder" means the save, which is also the default.
			return string.Equals(source, "folder", StringComparison.OrdinalIgnoreCase) ? ShortlistSource.Folder : ShortlistSource.Save;
		}

		static string Author()
		{
			// Used as the author for shortlist files created in the folder.
			if (!string.IsNullOrWhiteSpace(Environment.UserName)) return Environment.UserName;

			return "IxreVia";
		}

		/// <summary>
		/// Added are wanted ids not yet in the save's targets list, Removed are ids in it that are
		/// no longer wanted, and Exists says whether that list is in the save.
		/// </summary>
		sealed record TargetsPlan(List<long> Wanted, List<long> Added, List<long> Removed, bool Exists);
	}

	/// <summary>
	/// Save is the default when nothing is stored in preferences.
	/// </summary>
	public enum ShortlistSource
	{
		Save,
		Folder
	}

}
