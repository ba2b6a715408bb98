using System.Xml;

namespace FMPlayerDb.Legends;

/// <summary>One artwork to publish. <paramref name="SourceFile"/> is relative to a source folder the caller owns.
/// <paramref name="HostUid"/> is the uid the face will be shown under.</summary>
public sealed record LegendPortrait(
    string LegendName,
    uint HostUid,
    string SourceFile);

/// <summary>What <see cref="LegendPortraitPack.Write"/> did, for the export confirmation screen.</summary>
public sealed record PortraitPackResult(
    string Folder,
    int Written,
    int Missing,
    IReadOnlyList<string> Notes);

/// <summary>
/// Publishes the legends' portraits as a graphics folder: one image per host uid plus a <c>config.xml</c>
/// mapping each uid to <c>graphics/pictures/person/&lt;uid&gt;/portrait</c>. Files are named
/// <c>&lt;uid&gt;&lt;ext&gt;</c>, keeping the source file's extension.
/// </summary>
public static class LegendPortraitPack
{
    public const string DefaultFolderName = "FM26Tools Legends";

    /// <summary>
    /// Writes one pack: a folder of <c>&lt;uid&gt;.&lt;ext&gt;</c> images plus a <c>config.xml</c> from/to
    /// mapping. Missing sources are skipped and reported rather than written as broken links.
    /// </summary>
    /// <param name="portraits">Every legend this pack may publish — the folder is regenerated in full, so an id
    /// that is not here is not in it.</param>
    /// <param name="sourceFolder">The folder <paramref name="portraits"/>' <c>SourceFile</c>s are read from.</param>
    /// <param name="graphicsFolder">The game's <c>graphics</c> folder; the pack folder is created in it.</param>
    /// <param name="folderName">The pack's folder name. Null means <see cref="DefaultFolderName"/>.</param>
    public static PortraitPackResult Write(
        IReadOnlyList<LegendPortrait> portraits,
        string sourceFolder,
        string graphicsFolder,
        string? folderName = null)
    {
        ArgumentNullException.ThrowIfNull(portraits);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(graphicsFolder);

        var folder = Path.Combine(graphicsFolder, folderName ?? DefaultFolderName);
        // Reusing an existing folder is expected, because later runs rely on the sweep below to
        // clear it.
        Directory.CreateDirectory(folder);

        var notes  = new List<string>();
        var mapped = new List<(uint Uid, string Name)>();
        // Holds the uids already published in this run.
        var taken  = new HashSet<uint>();

        foreach (var legend in portraits)
        {
            var src = Path.Combine(sourceFolder, legend.SourceFile);
            // The existence check runs before the uid is claimed, so a legend with missing art
            // does not block a later legend on the same uid.
            if (!File.Exists(src))
            {
                notes.Add($"{legend.LegendName}: '{legend.SourceFile}' not found in {sourceFolder}");
                continue;
            }

            // One uid maps to one face; a second legend on the same uid is skipped and reported.
            if (!taken.Add(legend.HostUid))
            {
                notes.Add($"{legend.LegendName}: uid {legend.HostUid} is already mapped — skipped");
                continue;
            }

            var ext = Path.GetExtension(legend.SourceFile);
            // A file from an earlier run with the same uid and extension is replaced.
            File.Copy(src, Path.Combine(folder, $"{legend.HostUid}{ext}"), overwrite: true);
            mapped.Add((legend.HostUid, legend.LegendName));
        }

        // The config goes in before the sweep and is skipped there by name, so it survives.
        WriteConfig(folder, mapped);

        // The folder is a managed bundle: an image whose uid this run did not publish belongs to a legend whose
        // host has since moved, and leaving it would put that face on whoever holds the uid now.
        var claimed = mapped.Select(m => m.Uid.ToString()).ToHashSet(StringComparer.Ordinal);
        var removed = 0;
        // Only top-level files are enumerated.
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var uid = Path.GetFileNameWithoutExtension(file);
            // A file is kept when its name, without the extension, equals a published uid,
            // whatever its extension.
            if (uid == "config" || claimed.Contains(uid)) continue;
            File.Delete(file);
            removed++;
        }
        if (removed > 0)
            notes.Add($"{removed} portrait(s) from a previous run removed — their legends moved host");

        notes.Add("FM caches graphics: reload the skin (or clear the cache) before the faces appear.");

        // Missing counts both absent sources and duplicate-uid skips. For example, 5 portraits
        // with 1 absent and 1 duplicate give Written 3 and Missing 2.
        return new PortraitPackResult(folder, mapped.Count, portraits.Count - mapped.Count, notes);
    }

    private static void WriteConfig(string folder, IReadOnlyList<(uint Uid, string Name)> mapped)
    {
        var settings = new XmlWriterSettings { Indent = true, IndentChars = "  " };
        using var xml = XmlWriter.Create(Path.Combine(folder, "config.xml"), settings);

        xml.WriteStartElement("record");
        xml.WriteComment(
            " Written by FM26Tools. Regenerated in full on every run - a hand edit will be lost, and a stale " +
            "entry would put a legend's face on whoever now holds that uid. ");

        xml.WriteStartElement("boolean");
        xml.WriteAttributeString("id", "preload");
        xml.WriteAttributeString("value", "false");
        xml.WriteEndElement();

        xml.WriteStartElement("boolean");
        xml.WriteAttributeString("id", "amap");
        xml.WriteAttributeString("value", "false");
        xml.WriteEndElement();

        // There is one record per published uid, in roster order. With nothing published the list
        // is still written, empty.
        xml.WriteStartElement("list");
        foreach (var (uid, name) in mapped)
        {
            xml.WriteComment($" {name} ");
            xml.WriteStartElement("record");
            xml.WriteAttributeString("from", uid.ToString());
            xml.WriteAttributeString("to", $"graphics/pictures/person/{uid}/portrait");
            xml.WriteEndElement();
        }
        xml.WriteEndElement();

        xml.WriteEndElement();
    }
}
