using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>
/// Opens a save, reads the <c>scout_man</c> slot, and resolves each member's game-file
/// row index to its <em>cross-build stable UID</em> through a
/// <see cref="PersonIndexTable"/>. The resolution is what makes a save written against
/// one game build resolve against another.
/// </summary>
public static class SaveShortlistReader
{
    /// <summary>The slot's entry name in the save container.</summary>
    public const string EntryName = "scout_man";

    // --- read ---------------------------------------------------------------

    /// <summary>Opens <paramref name="savePath"/> and returns its <c>scout_man</c> document.</summary>
    public static SaveShortlistDocument Read(string savePath)
        => Read(SaveContainer.Open(savePath));

    /// <summary>Returns the <c>scout_man</c> document of an already-opened save.</summary>
    public static SaveShortlistDocument Read(SaveContainer.Image image)
        => SaveShortlistDocument.Parse(SaveContainer.ReadEntry(image, EntryName));

    /// <summary>
    /// Resolves <paramref name="list"/> through <paramref name="index"/> into the
    /// current build's row indices, in list order. Members whose UID has no row in
    /// this build — a player the build does not carry — are dropped;
    /// <paramref name="unresolved"/> counts them.
    /// </summary>
    public static IReadOnlyList<uint> Resolve(SaveShortlist list, PersonIndexTable index, out int unresolved)
    {
        // Capacity assumes every member resolves. The result is shorter by exactly the number of
        // unresolved members.
        var resolved = new List<uint>(list.Members.Count);
        unresolved = 0;
        foreach (var member in list.Members)
        {
            // PersonRow is the save's own row index. ResolveRow goes through the stable UID, so
            // the returned row belongs to the current build.
            var row = index.ResolveRow(member.PersonRow);
            if (row is null)
            {
                unresolved++;
                continue;
            }
            resolved.Add(row.Value);
        }

        return resolved;
    }

    // --- edit ----------------------------------------------------------------

    /// <summary>
    /// Adds a member for <paramref name="uid"/>, if the build has a row for it. Returns
    /// <c>false</c> if the UID does not resolve here.
    /// </summary>
    public static bool AddByUid(SaveShortlist list, PersonIndexTable index, uint uid, DateOnly added)
    {
        // The list stores build row indices, so the UID must map to a row first. When it does not,
        // the list is never touched.
        var row = index.RowOf(uid);
        return row is not null && list.Add(row.Value, added);
    }

    /// <summary>Removes the member for <paramref name="uid"/>. Returns <c>true</c> if one was removed.</summary>
    public static bool RemoveByUid(SaveShortlist list, PersonIndexTable index, uint uid)
    {
        var row = index.RowOf(uid);
        // A UID with no row in this build returns false without calling Remove, even if the list
        // holds an entry for it.
        return row is not null && list.Remove(row.Value);
    }

    // --- write ---------------------------------------------------------------

    /// <summary>
    /// Encodes <paramref name="document"/> and writes it as the <c>scout_man</c> slot
    /// to <paramref name="destinationPath"/>, using the given <paramref name="kind"/> of write.
    /// </summary>
    public static string Write(
        SaveContainer.Image image,
        SaveShortlistDocument document,
        string destinationPath,
        SaveWrite kind = SaveWrite.Shortlists)
        => SaveContainer.WriteEntry(image, EntryName, document.ToBytes(), destinationPath, kind);
}
