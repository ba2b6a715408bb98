namespace FMDbApp.Services;

/// <summary>
/// Save is 0 and therefore the default source.
/// </summary>
public enum ShortlistSource
{
    Save,
    Folder,
}
