// Stand-in for the Mac Catalyst host's UIKit.UIApplication. UIApplication.Main does the host's part
// and no more: it gives MAUI's Essentials what the platform would, creates the app delegate, has it
// build the MauiApp, opens the App's window through IApplication.CreateWindow, prints the window's
// title and page, and runs the main thread's loop until the process is stopped (Ctrl-C or end of
// standard input). Lines of standard input answer the app's alerts and action sheets. No screen is
// drawn.
using MacCatalystHost;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace UIKit;

public class UIApplication
{
	static HostDispatcher? running;
	static TaskCompletionSource<Window> started = new(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>
	/// Where the host keeps the app's preferences, secure storage, data and caches: the
	/// MAUI_HOST_DATA variable, or a folder named after the app in the user's local data folder.
	/// </summary>
	public static string DataFolder { get; set; } =
		Environment.GetEnvironmentVariable("MAUI_HOST_DATA") is { Length: > 0 } folder
			? folder
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				AppDomain.CurrentDomain.FriendlyName);

	/// <summary>
	/// Whether standard input is read, its lines answering alerts and its end stopping the app (a
	/// caller that keeps no input open turns it off and queues answers with <see cref="Answer"/>).
	/// </summary>
	public static bool StopAtEndOfInput { get; set; } = true;

	/// <summary>The app built by the last Main.</summary>
	public static MauiApp? MauiApp { get; private set; }

	/// <summary>Completes with the window once Main has opened it (for a caller running Main on its own thread).</summary>
	public static Task<Window> Started => started.Task;

	/// <summary>The platform's entry: runs the app on the calling thread until it is stopped.</summary>
	public static void Main(string[]? args, string? principalClassName, Type delegateClass)
	{
		var main = new HostDispatcher();
		var previousContext = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(main.Context);
		running = main;
		var opened = started;
		try
		{
			HostEssentials.Install(DataFolder, main);

			var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateClass)!;
			MauiApp = appDelegate.FinishedLaunching();
			appDelegate.Application.Handler = new HostHandler(new MauiContext(MauiApp.Services));

			var sceneDelegate = (MauiUISceneDelegate)Activator.CreateInstance(
				delegateClass.Assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(MauiUISceneDelegate)) && !t.IsAbstract)
				?? typeof(MauiUISceneDelegate))!;
			var window = (Window)sceneDelegate.OpenWindow(appDelegate.Application, MauiApp.Services);

			Console.WriteLine($"Window: {((IWindow)window).Title}");
			Console.WriteLine($"Page: {Describe(window.Page)}");
			opened.TrySetResult(window);

			Console.CancelKeyPress += OnCancelKeyPress;
			if (StopAtEndOfInput)
				new Thread(() =>
				{
					while (Console.In.ReadLine() is { } line)
						HostDialogs.Answer(line);
					HostDialogs.EndOfAnswers();
					main.Stop();
				}) { IsBackground = true, Name = "host input" }.Start();

			main.Run();
		}
		catch (Exception e)
		{
			opened.TrySetException(e);
			throw;
		}
		finally
		{
			Console.CancelKeyPress -= OnCancelKeyPress;
			main.Stop();
			running = null;
			started = new(TaskCreationOptions.RunContinuationsAsynchronously);
			SynchronizationContext.SetSynchronizationContext(previousContext);
		}

		void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
		{
			e.Cancel = true;
			main.Stop();
		}
	}

	/// <summary>Queues the answer (a button's text) for the next alert or action sheet, as a line of standard input would.</summary>
	public static void Answer(string button) => HostDialogs.Answer(button);

	/// <summary>Stops the running app's loop, as Ctrl-C does; Main then returns.</summary>
	public static void Stop() => running?.Stop();

	static string Describe(Page? page) => page switch
	{
		null => "(none)",
		Shell shell => $"{Describe(shell.CurrentPage)} (route {shell.CurrentState?.Location})",
		NavigationPage navigation => Describe(navigation.CurrentPage),
		_ => string.IsNullOrEmpty(page.Title) ? page.GetType().FullName! : $"{page.GetType().FullName} \"{page.Title}\"",
	};
}
