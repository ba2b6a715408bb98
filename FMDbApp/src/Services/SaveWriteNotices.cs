/*
 * Turns each stage of a write to the save into a SaveWriteNotice, titled with the save name, and
 * raises it through Noticed.
 */
using System;

namespace FMDbApp.Services;

/// <summary>
/// Tells the user what writing back to the save did.
/// </summary>
public sealed class SaveWriteNotices
{
    public const string ReloadHint = "Reload the save in FM to see it.";

    /// <summary>
    /// With no subscribers, the three methods raise nothing and drop the notice.
    /// </summary>
    public event Action<SaveWriteNotice>? Noticed;

    public void Started(string saveName, string detail)
        => Noticed?.Invoke(new(SaveUpdateStage.Started, $"Saving to {saveName}", detail));

    public void Finished(string saveName, string detail)
        => Noticed?.Invoke(new(SaveUpdateStage.Finished, $"Saved to {saveName}", detail));

    public void Failed(string saveName, string detail)
        => Noticed?.Invoke(new(SaveUpdateStage.Failed, $"Could not save to {saveName}", detail));
}
