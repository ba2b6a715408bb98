using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// Shared paths and helpers for the file-based local faces handshake.
    /// </summary>
    public static class FmLocalFaces
    {
        /// <summary>
        /// Maximum number of UniqueIds written into the wanted handshake file.
        /// Prevents an unbounded file for users with enormous squads.
        /// </summary>
        public const int MaxWanted = 200;

        /// <summary>
        /// Environment variable that overrides the default LocalFaces folder.
        /// </summary>
        public const string FolderOverrideVariable = "FM26TOOLS_LOCAL_FACES_FOLDER";

        /// <summary>
        /// Handshake folder. Lives under the FM Tools-owned root (or the override).
        /// </summary>
        public static string FolderPath
        {
            get
            {
                // An empty variable counts as unset, the same as an absent one.
                string overridden = Environment.GetEnvironmentVariable(FolderOverrideVariable);
                return string.IsNullOrEmpty(overridden)
                    ? Path.Combine(FmToolsFolders.RootFolder, "LocalFaces")
                    : overridden;
            }
        }

        /// <summary>The UniqueIds awaiting faces, one per line.</summary>
        public static string WantedPath => Path.Combine(FolderPath, "wanted.txt");

        /// <summary>The plugin's own state: enabled flag and placeholder asset path.</summary>
        public static string StatePath => Path.Combine(FolderPath, "state.txt");

        public static void EnsureFolderExists()
            => Directory.CreateDirectory(FolderPath);

        /// <summary>
        /// Read the UniqueIds currently in the wanted file. Empty lines and
        /// surrounding whitespace are ignored. Returns an empty array when the
        /// file is absent or unreadable.
        /// </summary>
        public static IReadOnlyList<string> ReadWanted()
        {
            try
            {
                // Ids come back in file order, with no de-duplication and no UID check.
                return File.Exists(WantedPath)
                    ? File.ReadAllLines(WantedPath)
                          .Select(line => line.Trim())
                          .Where(line => line.Length > 0)
                          .ToArray()
                    : Array.Empty<string>();
            }
            catch (IOException)
            {
                return Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Overwrite the wanted file atomically: write to a sibling temp file
        /// first, then rename. Avoids a reader catching a partial write.
        /// </summary>
        public static void WriteWanted(IEnumerable<string> uniqueIds)
        {
            try
            {
                EnsureFolderExists();
                // Ids past 200 are dropped. The platform newline is absorbed by ReadWanted's trim.
                // An empty sequence writes an empty file, which reads back as no ids.
                WriteAtomic(WantedPath, string.Join(Environment.NewLine, uniqueIds.Take(MaxWanted)));
            }
            catch (IOException)
            {
                // Best effort.
            }
            catch (UnauthorizedAccessException)
            {
                // Same, for a folder that cannot be created or written.
            }
        }

        /// <summary>
        /// Read the plugin-owned state file. Returns (enabled: false, placeholder: "")
        /// when the file is absent.
        /// </summary>
        public static (bool Enabled, string Placeholder) ReadState()
        {
            try
            {
                // An absent or unreadable file both read as disabled with no placeholder.
                if (!File.Exists(StatePath))
                {
                    return (false, "");
                }

                bool enabled = false;
                string placeholder = "";

                foreach (string line in File.ReadAllLines(StatePath))
                {
                    int equalAt = line.IndexOf('=');
                    // Lines with no '=' or an empty key are skipped. A key that appears twice
                    // takes its last value.
                    if (equalAt <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, equalAt).Trim();
                    // Only the first '=' splits, so a placeholder path containing '=' is kept
                    // whole.
                    string value = line.Substring(equalAt + 1).Trim();

                    switch (key)
                    {
                        case "enabled":
                            // Only exactly "1" enables; any other value reads as disabled.
                            enabled = value == "1";
                            break;
                        case "placeholder":
                            placeholder = value;
                            break;
                    }
                }

                return (enabled, placeholder);
            }
            catch (IOException)
            {
                return (false, "");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "");
            }
        }

        /// <summary>Write the plugin-owned state file atomically.</summary>
        public static void WriteState(bool enabled, string placeholderPath)
        {
            // Unlike WriteWanted, I/O failures here reach the caller.
            EnsureFolderExists();
            WriteAtomic(StatePath,
                $"enabled={(enabled ? "1" : "0")}{Environment.NewLine}placeholder={placeholderPath}");
        }

        private static void WriteAtomic(string path, string text)
        {
            // The temp file sits beside the target so the swap stays on one volume. A stale .tmp
            // left by an earlier run is overwritten.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text);
            // File.Replace needs the target to exist and File.Move needs it to be absent, hence
            // the branch.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
