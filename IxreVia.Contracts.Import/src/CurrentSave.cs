using FMPlugin.Contracts;
using System.Linq;

namespace IxreVia.Contracts.Import;

/// <summary>
/// Resolves which save file FM currently has open — not the newest file in
/// the folder. With several saves of one career, autosaves and switching
/// between files mean the newest file is not the loaded one.
/// <see cref="Resolve(uint, string?, IEnumerable{string}, Func{string, uint?})"/>
/// accepts the recorded path when its header carries the career's id, then
/// falls back to the newest file with that id.
/// </summary>
public static class CurrentSave
{
    /// <summary>
    /// How many files, newest first, have their headers probed — bounded so
    /// a career saved by many files is not re-read in full on every poll.
    /// </summary>
    public const int HeaderProbeLimit = 25;

    /// <summary>
    /// Backup saves are FM's own rotations — never resolved to.
    /// </summary>
    public static bool IsBackup(string path) => SaveBackup.IsBackup(path);

    /// <summary>
    /// <paramref name="recordedSavePath"/> is returned if it exists and
    /// carries <paramref name="careerId"/> (or no career id is given).
    /// Otherwise the first non-backup file among
    /// <paramref name="savesNewestFirst"/> whose header carries it, probing
    /// at most <see cref="HeaderProbeLimit"/> files; with no career id, the
    /// newest non-backup file. Null when nothing matches.
    /// </summary>
    public static string? Resolve(
        uint careerId,
        string? recordedSavePath,
        IEnumerable<string> savesNewestFirst,
        Func<string, uint?> careerIdOf)
        => Resolve(careerId, recordedSavePath, savesNewestFirst, careerIdOf, gameDateOf: null);

    /// <summary>
    /// With <paramref name="gameDateOf"/> (the game date stored inside a
    /// save), a switch is followed: a file of the same career written after
    /// the recorded one and carrying a game date not older than the
    /// recorded one's is returned instead.
    /// </summary>
    public static string? Resolve(
        uint careerId,
        string? recordedSavePath,
        IEnumerable<string> savesNewestFirst,
        Func<string, uint?> careerIdOf,
        Func<string, DateOnly?>? gameDateOf)
    {
        // Following a switch needs all of these: a date reader, a career id, and a recorded file
        // of that career whose game date can be read. If any is missing, the plain rules below
        // apply.
        if (gameDateOf != null && careerId != 0 &&
            recordedSavePath is { Length: > 0 } recorded && File.Exists(recorded) &&
            careerIdOf(recorded) == careerId &&
            gameDateOf(recorded) is { } recordedDate)
        {
            // Only files written after the recorded one are candidates; the
            // walk stops at the first older file or at the recorded file itself.
            var recordedWritten = File.GetLastWriteTimeUtc(recorded);

            foreach (var newer in savesNewestFirst
                .Where(path => !IsBackup(path))
                .Take(HeaderProbeLimit))
            {
                // This break relies on the list really being newest first, because no file after
                // the first one not written later can be.
                if (File.GetLastWriteTimeUtc(newer) <= recordedWritten) break;
                // Full paths compared ignoring case, so the recorded file ends the walk however
                // its path is spelled.
                if (string.Equals(
                        Path.GetFullPath(newer),
                        Path.GetFullPath(recorded),
                        StringComparison.OrdinalIgnoreCase))
                    break;
                // Other careers' files still use up the probe limit, since Take runs before this
                // check.
                if (careerIdOf(newer) != careerId) continue;

                // A file with no readable game date, or an earlier one, is passed over.
                if (gameDateOf(newer) is { } newerDate && newerDate >= recordedDate)
                    return newer;
            }

            return recorded;
        }

        // With no career id, the recorded file is trusted without reading its header.
        if (recordedSavePath is { Length: > 0 } trusted &&
            File.Exists(trusted) &&
            (careerId == 0 || careerIdOf(trusted) == careerId))
            return trusted;

        // Backups are dropped before the limit is taken, so they never use up probes.
        var saves = savesNewestFirst.Where(path => !IsBackup(path)).ToList();

        return careerId == 0
            ? saves.FirstOrDefault()
            : saves.Take(HeaderProbeLimit).FirstOrDefault(path => careerIdOf(path) == careerId);
    }
}
