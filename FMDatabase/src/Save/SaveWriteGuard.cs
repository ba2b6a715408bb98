using IxreVia.Contracts.Import;
using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>
/// The one place that answers whether a save may be written.
/// </summary>
public static class SaveWriteGuard
{
    /// <summary>The game a save is for, from its own header; an unrecognised build has no game and therefore no verified writes.</summary>
    public static FmGame? GameOf(string savePath) => FmGame.FromBuild(SaveHeaderReader.TryRead(savePath)?.Build);

    /// <summary>True when a write of <paramref name="write"/> to this save has been checked against the game that made it.</summary>
    public static bool CanWrite(string savePath, SaveWrite write) => GameOf(savePath)?.IsSaveWriteVerified(write) ?? false;

    /// <summary>Throws <see cref="NotSupportedException"/> unless <paramref name="savePath"/> is a save of a game this write has been verified on.</summary>
    public static void EnsureWritable(string savePath, SaveWrite write)
    {
        var header = SaveHeaderReader.TryRead(savePath);
        var game = FmGame.FromBuild(header?.Build);
        // An unrecognised build never passes, even with the override set. A known game passes when
        // the write is verified or the override is on.
        if (game != null && (game.IsSaveWriteVerified(write) || UnverifiedAllowedForCheck.Value)) return;

        // The message names which check failed: an unreadable header, an unknown build, or a known
        // game without this write verified.
        var what = header == null
            ? "a save whose header could not be read"
            : game == null
                ? $"a save from build {header.Build}, which is not a game this version knows"
                : $"a {game.Name} save (build {header.Build})";
        throw new NotSupportedException(
            $"Refusing to write to {Path.GetFileName(savePath)}: it is {what}. " +
            $"{Describe(write)} is only enabled for games where it has been checked in the game itself, " +
            "and a write at a moved offset would damage the save without any error.");
    }

    /// <summary>
    /// Any write not listed here falls to the generic wording.
    /// </summary>
    private static string Describe(SaveWrite write) => write switch
    {
        SaveWrite.YouthIntake => "Editing players (youth intake)",
        SaveWrite.Takeover => "Starting a takeover",
        SaveWrite.Shortlists => "Editing shortlists",
        SaveWrite.ManagerProfile => "Editing your manager",
        SaveWrite.StaffShortlist => "Editing FM's staff shortlist",
        SaveWrite.SetUnsackable => "Setting Become Unsackable",
        SaveWrite.PlayerSwap => "Swapping players between clubs",
        _ => "Writing to saves",
    };

    /// <summary>
    /// AsyncLocal scopes the value to the current async flow, so setting it does not reach other
    /// flows. It is false by default.
    /// </summary>
    private static readonly AsyncLocal<bool> UnverifiedAllowedForCheck = new();
}
