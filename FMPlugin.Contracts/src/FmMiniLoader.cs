/*
 * Sets where the mini loader's files sit inside a game install and the text form of its status
 * heartbeat. Each path helper joins onto the given game root: the proxy sits directly in it, while
 * the payload, status, logs, disabled marker and reload request sit in the FolderName subfolder.
 * FormatStatus writes a status as key=value lines, and ParseStatus turns such text back into an
 * FmMiniLoaderStatus. ReadStatus reads the status file through ParseStatus, and IsFresh judges the
 * result against HeartbeatInterval.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// The contract between the headless Newgen portrait loader and FM Tools.
    /// The mini loader is a native version.dll proxy plus a managed payload;
    /// FM Tools manages its staging and reads its heartbeat.
    /// </summary>
    public static class FmMiniLoader
    {
        public const string ProxyName = "version.dll";
        public const string FolderName = "IxreVia.MiniLoader";
        public const string PayloadName = "IxreVia.MiniLoader.dll";
        public const string LicenseName = "MinHook.LICENSE.txt";
        public const string ProductName = "IxreVia mini loader";
        public const string BepInExPluginFolder = "BepInEx\\plugins\\FM26Tools";

        public static string FolderPath(string gameRoot) => Path.Combine(gameRoot, FolderName);
        public static string ProxyPath(string gameRoot) => Path.Combine(gameRoot, ProxyName);
        public static string PayloadPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), PayloadName);
        public static string StatusPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), "status.txt");
        public static string LogPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), "loader.log");
        public static string BootstrapLogPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), "bootstrap.log");
        public static string DisabledPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), "disabled");
        public static string ReloadRequestPath(string gameRoot) => Path.Combine(FolderPath(gameRoot), "reload.request");

        /// <summary>
        /// Each value goes on its own LF-ended line with no spaces around '='. The utc value is
        /// converted to UTC and written in the invariant round-trip form, which ParseStatus reads
        /// back with RoundtripKind.
        /// </summary>
        public static string FormatStatus(FmMiniLoaderStatus status)
            => "phase=" + status.Phase
               + "\nutc=" + status.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
               + "\n"
               + $"pid={status.ProcessId}\nunity-thread={status.UnityThread}\nportraits={status.Portraits}\n"
               + $"served={status.Served}\nfallback={status.Fallback}\nerrors={status.Errors}\n";

        /// <summary>
        /// Returns null for a missing file, an IO or permission error, or text with no non-empty
        /// phase, so callers get one answer for all of these cases.
        /// </summary>
        public static FmMiniLoaderStatus ReadStatus(string gameRoot)
        {
            try
            {
                string path = StatusPath(gameRoot);
                return File.Exists(path) ? ParseStatus(File.ReadAllText(path)) : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static FmMiniLoaderStatus ParseStatus(string text)
        {
            var status = new FmMiniLoaderStatus();
            bool hasPhase = false;

            foreach (string raw in text.Split('\n'))
            {
                // Trimming drops a trailing '\r', so CRLF files parse the same as LF ones.
                string line = raw.Trim();
                int equalAt = line.IndexOf('=');
                // Skips lines without '=' and lines whose key is empty, such as "=5".
                if (equalAt <= 0) continue;

                string key = line.Substring(0, equalAt);
                // Keeps everything after the first '=', so a value may itself contain '='.
                string value = line.Substring(equalAt + 1);
                switch (key)
                {
                    case "phase":
                        status.Phase = value;
                        // A later phase line overrides an earlier one, and an empty phase line
                        // clears hasPhase again.
                        hasPhase = value.Length > 0;
                        break;
                    case "utc":
                        // If parsing fails, UpdatedUtc stays at DateTime.MinValue, so IsFresh
                        // reports the status as stale.
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out DateTime updated))
                        {
                            status.UpdatedUtc = updated.ToUniversalTime();
                        }
                        break;
                    // Missing or malformed counters read as 0, and unknown keys are ignored.
                    case "pid": status.ProcessId = ParseLong(value); break;
                    case "unity-thread": status.UnityThread = ParseLong(value); break;
                    case "portraits": status.Portraits = ParseLong(value); break;
                    case "served": status.Served = ParseLong(value); break;
                    case "fallback": status.Fallback = ParseLong(value); break;
                    case "errors": status.Errors = ParseLong(value); break;
                }
            }

            // A status without a phase is treated the same as no status at all.
            return hasPhase ? status : null;
        }

        /// <summary>
        /// Read the managed bootstrap log as UTF-16LE. A missing or unreadable file
        /// returns an empty string.
        /// </summary>
        public static string ReadBootstrapLog(string gameRoot)
        {
            try
            {
                string path = BootstrapLogPath(gameRoot);
                return File.Exists(path) ? File.ReadAllText(path, Encoding.Unicode) : "";
            }
            catch (IOException)
            {
                return "";
            }
            catch (UnauthorizedAccessException)
            {
                return "";
            }
        }

        /// <summary>
        /// Uses the invariant culture, so counters parse the same under any machine locale; a value
        /// outside the long range also gives 0.
        /// </summary>
        private static long ParseLong(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
                ? number : 0;
        }

        public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2);
    }

    public sealed class FmMiniLoaderStatus
    {
        public string Phase { get; set; } = "";
        public DateTime UpdatedUtc { get; set; }
        public long ProcessId { get; set; }
        public long UnityThread { get; set; }
        public long Portraits { get; set; }
        public long Served { get; set; }
        public long Fallback { get; set; }
        public long Errors { get; set; }

        /// <summary>
        /// A status stays fresh for three heartbeat intervals. With a 2 s heartbeat and UpdatedUtc
        /// at 10:00:00, a check at 10:00:05 is fresh and one at 10:00:06 is not. A timestamp ahead
        /// of nowUtc gives a negative gap and counts as fresh.
        /// </summary>
        public bool IsFresh(DateTime nowUtc)
            => nowUtc - UpdatedUtc < TimeSpan.FromTicks(FmMiniLoader.HeartbeatInterval.Ticks * 3);
    }
}
