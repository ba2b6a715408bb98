using System;
using System.Collections.Generic;
using System.IO;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// Helpers for the local captured portrait cache.
    /// </summary>
    public static class FmCapturedPortraits
    {
        /// <summary>
        /// Captured PNGs and the manifest share this one folder. TrimToCapacity counts only the
        /// PNGs against the cap.
        /// </summary>
        public static string FolderPath => FmToolsFolders.CapturedPortraitsFolder;

        public static string ManifestPath => Path.Combine(FolderPath, "manifest.jsonl");

        /// <summary>
        /// The file name is the UID. TrimToCapacity reads the UID back from the file name to clean
        /// the manifest, so this naming must stay in step with it.
        /// </summary>
        public static string GetImagePath(string uniqueId)
            => Path.Combine(FolderPath, uniqueId + ".png");

        public static void EnsureFolderExists()
            => Directory.CreateDirectory(FolderPath);

        /// <summary>
        /// Evict the oldest captured PNGs, by last write time, until the folder is back under
        /// its cap. Returns how many were removed. Never throws.
        /// </summary>
        public static int TrimToCapacity()
            => TrimToCapacity(FolderPath, ManifestPath, FmToolsFolders.CapturedPortraitsCapBytes);

        /// <summary>
        /// Trim the given folder to the given cap and drop the evicted players from the given
        /// manifest. Returns how many images were removed. Never throws.
        /// </summary>
        public static int TrimToCapacity(string folderPath, string manifestPath, long capBytes)
        {
            try
            {
                var folder = new DirectoryInfo(folderPath);
                // A cap of zero or less trims nothing; it does not mean empty the folder.
                if (capBytes <= 0 || !folder.Exists)
                {
                    return 0;
                }

                // Only top-level PNGs count towards the cap. The manifest and any subfolders are
                // never measured or deleted.
                var images = new List<FileInfo>(folder.EnumerateFiles("*.png", SearchOption.TopDirectoryOnly));
                long total = 0;
                foreach (FileInfo image in images)
                {
                    total += image.Length;
                }

                if (total <= capBytes)
                {
                    return 0;
                }

                // Oldest last write first, so the most recently written portraits survive longest.
                images.Sort((left, right) => left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc));

                var evictedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FileInfo image in images)
                {
                    // Example: a cap of 100 MB and a total of 130 MB, with the oldest files at 20
                    // MB and 15 MB. Both go, the total drops to 95 MB and the loop stops.
                    if (total <= capBytes)
                    {
                        break;
                    }

                    try
                    {
                        // The size is read before deleting. The total only falls for a file that
                        // was actually removed, so a failed delete moves on to the next-oldest
                        // file.
                        long size = image.Length;
                        string uniqueId = Path.GetFileNameWithoutExtension(image.Name);
                        image.Delete();
                        total -= size;
                        evictedIds.Add(uniqueId);
                    }
                    catch
                    {
                        // A locked or read-only file stays. The next trim will take it.
                    }
                }

                // The manifest is only rewritten when something was deleted.
                if (evictedIds.Count > 0)
                {
                    CompactManifest(manifestPath, evictedIds);
                }

                return evictedIds.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Drop the manifest lines of every evicted player, so the manifest describes only
        /// images that are still on disk.
        /// </summary>
        private static void CompactManifest(string manifestPath, HashSet<string> evictedIds)
        {
            try
            {
                if (!File.Exists(manifestPath))
                {
                    return;
                }

                // Match the quoted value, not the bare number: UIDs are numeric, so a
                // substring of `12345` would also kill an unrelated `123456`.
                var markers = new List<string>(evictedIds.Count);
                foreach (string uniqueId in evictedIds)
                {
                    markers.Add("\"UniqueId\":\"" + uniqueId + "\"");
                }

                var kept = new List<string>();
                foreach (string line in File.ReadAllLines(manifestPath))
                {
                    bool evicted = false;
                    foreach (string marker in markers)
                    {
                        if (line.IndexOf(marker, StringComparison.Ordinal) >= 0)
                        {
                            evicted = true;
                            break;
                        }
                    }

                    // Blank lines are dropped as well, so the rewrite also compacts the file.
                    if (!evicted && line.Length > 0)
                    {
                        kept.Add(line);
                    }
                }

                File.WriteAllLines(manifestPath, kept);
            }
            catch
            {
                // Best effort.
            }
        }
    }
}
