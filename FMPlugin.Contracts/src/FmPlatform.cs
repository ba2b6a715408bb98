using System.Runtime.InteropServices;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// Whether the current process runs on macOS.
    /// </summary>
    public static class FmPlatform
    {
        /// <summary>
        /// Mac Catalyst is created by name because .NET Standard 2.0 has no OSPlatform member for
        /// it.
        /// </summary>
        public static bool IsMac { get; } =
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            || RuntimeInformation.IsOSPlatform(OSPlatform.Create("MACCATALYST"));
    }
}
