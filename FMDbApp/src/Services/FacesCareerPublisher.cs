using FMPlayerDb;
using FMTools.Player;

namespace FMDbApp.Services;

/// <summary>
/// Hands the selected career to the faces app's tray folder and keeps a heartbeat going for as
/// long as the app runs, so the faces app knows which career and save this instance is showing.
/// </summary>
public sealed class FacesCareerPublisher(PlayerDatabaseService database, SaveWatchService saves) : IDisposable
{
	private static readonly TimeSpan GateWait = TimeSpan.FromMinutes(2);

	private readonly SemaphoreSlim _publishing = new(1, 1);
	private CancellationTokenSource? _loop;
	private int _checkedGeneration = -1;
	private volatile bool _handingOff;

	/// <summary>What the last publish did.</summary>
	public string Status { get; private set; } = "";

	public void Start()
	{
		if (_loop is not null)
			return;
		_loop = new CancellationTokenSource();
		var token = _loop.Token;
		saves.DatabaseUpdated += OnDatabaseUpdated;
		_ = Task.Run(() => RunAsync(token), token);
	}

	/// <summary>
	/// The database was rebuilt by an import: mark the hand-off in the heartbeat and publish the
	/// rebuilt career right away.
	/// </summary>
	private void OnDatabaseUpdated(IxreVia.Contracts.Import.BuildOutcome outcome)
	{
		var loop = _loop;
		if (loop is null)
			return;
		// Set before the beat so the heartbeat shows the hand-off before publishing starts;
		// PublishAsync clears it.
		_handingOff = true;
		Beat();
		_ = Task.Run(() => PublishAsync(force: true, loop.Token));
	}

	/// <summary>One pass per heartbeat period: stamps this instance's presence for the faces
	/// app and publishes the career whenever the database generation has changed.</summary>
	private async Task RunAsync(CancellationToken cancellationToken)
	{
		using var timer = new PeriodicTimer(FacesCareerHandoff.HeartbeatPeriod);
		try
		{
			do
			{
				Beat();
				if (database.Generation != _checkedGeneration)
				{
					// The generation is recorded before publishing, so a skipped or failed publish
					// is not retried until the generation changes again.
					_checkedGeneration = database.Generation;
					_ = PublishAsync(force: false, cancellationToken);
				}
			}
			while (await timer.WaitForNextTickAsync(cancellationToken));
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <summary>
	/// The presence pointer of this instance: the career it reads, its save date, whether
	/// saves are watched, whether an import is underway and whether a hand-off is running.
	/// Written only where the tray is installed; every write refreshes its clock.
	/// </summary>
	private void Beat()
	{
		if (!FacesCareerHandoff.TrayInstalled())
			return;
		var loaded = database.IsAvailable;
		FacesCareerHandoff.WriteWatching(new FacesCareerHandoff.Watching(
			loaded ? database.SaveCareerId : 0,
			loaded ? database.SaveGameDate : null,
			SaveWatchService.Enabled, saves.IsUpdating, DateTime.UtcNow, _handingOff));
	}

	/// <summary>
	/// Hands the loaded career to the tray folder. Non-forced passes skip while the published
	/// career already carries the current save date; a forced pass always publishes.
	/// </summary>
	private async Task PublishAsync(bool force, CancellationToken cancellationToken)
	{
		if (!FacesCareerHandoff.TrayInstalled())
			return;
		// A zero timeout means a pass never waits: if another publish holds the slot, this one is
		// dropped rather than queued, and the hand-off flag is cleared.
		if (!await _publishing.WaitAsync(0, cancellationToken))
		{
			_handingOff = false;
			return;
		}
		var gated = false;
		try
		{
			// Waits at most two minutes for a running import; on timeout nothing is published and
			// the finally block still frees the publish slot.
			gated = await SaveWatchService.ImportGate.WaitAsync(GateWait, cancellationToken);
			if (gated
				&& database.IsAvailable && database.SaveCareerId != 0 && database.SaveGameDate is { } gameDate
				&& database.DatabasePath is { Length: > 0 } path)
			{
				if (!force && FacesCareerHandoff.Read(database.SaveCareerId)
						is { } current && current.SaveGameDate >= gameDate)
					return;
				// With no save path or no file on disk, the save time falls back to
				// DateTime.MinValue.
				var saveWritten = database.SavePath is { Length: > 0 } save && File.Exists(save)
					? File.GetLastWriteTimeUtc(save) : DateTime.MinValue;
				var published = await Task.Run(
					() => FacesCareerHandoff.Publish(path, saveWritten), cancellationToken);
				Status = $"Handed {published.SaveName} ({published.SaveGameDate:d MMM yyyy}) to {FacesCareerHandoff.Folder}.";
				Beat();
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Status = "Could not hand the career to the faces app: " + ex.Message.Split('\n', 2)[0];
		}
		finally
		{
			// The import gate is released only when this pass acquired it.
			if (gated)
				SaveWatchService.ImportGate.Release();
			_publishing.Release();
			_handingOff = false;
			Beat();
		}
	}

	public void Dispose()
	{
		saves.DatabaseUpdated -= OnDatabaseUpdated;
		_loop?.Cancel();
		_loop?.Dispose();
		_loop = null;
		// Removes this instance's presence pointer so the faces app no longer sees it.
		FacesCareerHandoff.ClearWatching();
	}
}
