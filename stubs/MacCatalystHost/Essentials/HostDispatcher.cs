// Stand-in for the Mac Catalyst host's main thread: a dispatcher loop on the thread that called
// UIApplication.Main, handed to MAUI through DispatcherProvider.SetCurrent, with a
// SynchronizationContext so awaits on that thread come back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MacCatalystHost;

/// <summary>The main thread's queue of work; Run drains it until Stop.</summary>
sealed class HostDispatcher : IDispatcher
{
	readonly BlockingCollection<Action> queue = new();

	public HostDispatcher()
	{
		Thread = Thread.CurrentThread;
		Context = new HostSynchronizationContext(this);
	}

	public Thread Thread { get; }

	public SynchronizationContext Context { get; }

	public bool IsDispatchRequired => Thread.CurrentThread != Thread;

	public bool Dispatch(Action action)
	{
		ArgumentNullException.ThrowIfNull(action);
		try { return queue.TryAdd(action); }
		catch (InvalidOperationException) { return false; } // stopped: later work is refused
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		ArgumentNullException.ThrowIfNull(action);
		if (queue.IsAddingCompleted)
			return false;
		_ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
		return true;
	}

	public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

	/// <summary>Runs queued work on the calling (main) thread until <see cref="Stop"/>.</summary>
	public void Run()
	{
		foreach (var action in queue.GetConsumingEnumerable())
			action();
	}

	/// <summary>Ends the loop once the work already queued has run; later work is refused.</summary>
	public void Stop() => queue.CompleteAdding();

	sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

		public override void Send(SendOrPostCallback d, object? state)
		{
			if (!dispatcher.IsDispatchRequired)
			{
				d(state);
				return;
			}
			using var done = new ManualResetEventSlim();
			Exception? error = null;
			if (!dispatcher.Dispatch(() =>
			{
				try { d(state); }
				catch (Exception e) { error = e; }
				finally { done.Set(); }
			}))
				throw new InvalidOperationException("The main loop has stopped.");
			done.Wait();
			if (error is not null)
				throw error;
		}

		public override SynchronizationContext CreateCopy() => this;
	}
}

/// <summary>A timer whose ticks run on the main thread.</summary>
sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
{
	Timer? timer;

	public TimeSpan Interval { get; set; }

	public bool IsRepeating { get; set; } = true;

	public bool IsRunning => timer is not null;

	public event EventHandler? Tick;

	public void Start()
	{
		Stop();
		timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
	}

	public void Stop()
	{
		timer?.Dispose();
		timer = null;
	}

	void OnTick()
	{
		if (timer is null)
			return;
		if (!IsRepeating)
			Stop();
		Tick?.Invoke(this, EventArgs.Empty);
	}
}

/// <summary>Hands MAUI the main thread's dispatcher on the main thread, and none elsewhere.</summary>
sealed class HostDispatcherProvider : IDispatcherProvider
{
	public static readonly HostDispatcherProvider Instance = new();

	public HostDispatcher? Main { get; set; }

	public IDispatcher? GetForCurrentThread() => Main is { IsDispatchRequired: false } main ? main : null;
}
