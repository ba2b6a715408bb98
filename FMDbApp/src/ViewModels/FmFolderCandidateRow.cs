namespace FMDbApp.ViewModels;

/// <summary>
/// One auto-detected FM data folder the user could point the app at. The caller builds
/// <see cref="UseCommand"/> and hands it in; the row itself is plain data.
/// </summary>
public sealed class FmFolderCandidateRow
{
    public FmFolderCandidateRow(string folder, string note,
        CommunityToolkit.Mvvm.Input.IRelayCommand useCommand)
    {
        // Arguments are stored exactly as given, with no null checks, so callers must supply every
        // value themselves.
        Folder = folder;
        Note = note;
        UseCommand = useCommand;
    }

    public string Folder { get; }
    public string Note { get; }
    public CommunityToolkit.Mvvm.Input.IRelayCommand UseCommand { get; }
}
