namespace FMDbApp.Services;

/// <summary>
/// Started is 0, so a default stage reads as Started.
/// </summary>
public enum SaveUpdateStage
{
    Started,
    Working,
    Finished,
    Failed,

    /// <summary>The names the toast uses for the two running stages.</summary>
    Preparing = Started,
    Running = Working,
}
