// Stand-in for CommunityToolkit.Maui: FolderPicker, the platform's folder dialog. This host has no
// screen and no one to answer a dialog, so the default picker reports every pick as cancelled; a
// caller that plays the user (a test) hands in its own picker through SetDefault.
namespace CommunityToolkit.Maui.Storage;

public interface IFolderPicker
{
	Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default);
}

public static class FolderPicker
{
	static IFolderPicker? defaultPicker;

	public static IFolderPicker Default => defaultPicker ??= new NoDialogFolderPicker();

	public static void SetDefault(IFolderPicker? picker) => defaultPicker = picker;

	sealed class NoDialogFolderPicker : IFolderPicker
	{
		public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
			=> Task.FromResult(new FolderPickerResult(null, new OperationCanceledException("No folder dialog on this host.")));
	}
}

/// <summary>A picked folder.</summary>
public record Folder(string Path, string Name);

/// <summary>The outcome of a pick: the folder, or the exception that ended it.</summary>
public record FolderPickerResult(Folder? Folder, Exception? Exception)
{
	public bool IsSuccessful => Exception is null;
}
