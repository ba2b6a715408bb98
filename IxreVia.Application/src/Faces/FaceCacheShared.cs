/*
 * Reads and writes the face cache settings as JSON in a per-user local application data folder.
 * Reading falls back to the defaults when the file is missing, empty, unreadable or malformed.
 * Writing goes to a temporary file that is then moved over the real one, so a reader never sees a
 * partly written file. ChangingLooks keeps its flag for about two seconds behind a lock, so
 * frequent callers do not reread the file every time.
 */
namespace IxreVia.Application.Faces;

using System.Text.Json;

public static class FaceCacheShared
{
    const string SettingsFile = "cache-settings.json";

    public sealed record Settings(bool KeepOffline, int OfflineGb, bool ChangingLooks = true)
    {
        public static Settings Default { get; } = new(false, FaceCacheStore.DefaultOfflineGb, ChangingLooks: true);
        /// <summary>
        /// With KeepOffline on, OfflineGb is clamped to the store's 1 to 5 GB range and converted
        /// to bytes, so 8 gives 5 × 1024³ = 5368709120. With it off, the fixed 500 MB rolling limit
        /// applies and OfflineGb is ignored.
        /// </summary>
        public long LimitBytes => KeepOffline
            ? Math.Clamp(OfflineGb, FaceCacheStore.MinOfflineGb, FaceCacheStore.MaxOfflineGb) * 1024L * 1024 * 1024
            : FaceCacheStore.RollingLimitBytes;
    }

    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVia", "faces");

    public static Settings Read()
    {
        try
        {
            var path = Path.Combine(Root, SettingsFile);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? Settings.Default
                : Settings.Default;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return Settings.Default;
        }
    }

    public static void Write(Settings settings)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, SettingsFile);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Rereads the settings file on every call, with no caching.
    /// </summary>
    public static long LimitBytes() => Read().LimitBytes;

    static readonly object LooksGate = new();
    static (bool Value, long At) _looks = (true, long.MinValue);

    public static bool ChangingLooks()
    {
        lock (LooksGate)
        {
            var now = Environment.TickCount64;
            // An At of long.MinValue means the flag has never been read. TickCount64 counts
            // milliseconds, so the file is read again once more than 2000 ms have passed since the
            // last read.
            if (_looks.At == long.MinValue || now - _looks.At > 2000) _looks = (Read().ChangingLooks, now);
            return _looks.Value;
        }
    }
}
