// Stand-in for the Mac Catalyst host's alerts and action sheets. MAUI hands a page's
// DisplayAlertAsync / DisplayActionSheetAsync to the delegates it finds in the window's services
// under its DisplayAlert / DisplayActionSheet keys; the host prints each with its title, message and
// buttons and answers it with the next line (of standard input, or queued by a caller in-process)
// that names one of its buttons. At the end of input it is cancelled, as closing it would.
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace MacCatalystHost;

static class HostDialogs
{
	static readonly Channel<string> answers = Channel.CreateUnbounded<string>();

	/// <summary>Queues a line for the next dialog that is shown or waiting.</summary>
	public static void Answer(string line) => answers.Writer.TryWrite(line);

	/// <summary>No more lines: every dialog waiting and to come is cancelled.</summary>
	public static void EndOfAnswers() => answers.Writer.TryComplete();

	public static async Task<bool> AlertAsync(Page page, AlertArguments alert)
	{
		var buttons = new[] { alert.Accept, alert.Cancel }.OfType<string>().ToArray();
		var answer = await AskAsync("Alert", alert.Title, alert.Message, buttons);
		return answer is not null && answer == alert.Accept;
	}

	public static async Task<string> ActionSheetAsync(Page page, ActionSheetArguments sheet)
	{
		var buttons = sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).OfType<string>().ToArray();
		return await AskAsync("Action sheet", sheet.Title, null, buttons) ?? sheet.Cancel;
	}

	static async Task<string?> AskAsync(string kind, string? title, string? message, string[] buttons)
	{
		Console.WriteLine($"{kind}: {title}");
		if (!string.IsNullOrEmpty(message))
			Console.WriteLine($"  {message}");
		Console.WriteLine($"  Buttons: {string.Join(" | ", buttons)}");
		while (await answers.Reader.WaitToReadAsync())
			while (answers.Reader.TryRead(out var line))
			{
				if (buttons.FirstOrDefault(b => string.Equals(b, line.Trim(), StringComparison.OrdinalIgnoreCase)) is { } button)
				{
					Console.WriteLine($"  Answered: {button}");
					return button;
				}
				Console.WriteLine($"  \"{line}\" names no button");
			}
		return null;
	}
}

/// <summary>The window's services, with the host's dialogs under the keys MAUI looks them up by.</summary>
sealed class HostDialogServices(IServiceProvider services) : IKeyedServiceProvider
{
	public object? GetService(Type serviceType) => services.GetService(serviceType);

	public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
	{
		"Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)HostDialogs.AlertAsync,
		"Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)HostDialogs.ActionSheetAsync,
		_ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
	};

	public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
		=> GetKeyedService(serviceType, serviceKey) ?? services.GetRequiredKeyedService(serviceType, serviceKey);
}
