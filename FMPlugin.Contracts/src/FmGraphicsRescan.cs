/*
 * Asks for a graphics rescan by writing a request file in the FM Tools root that holds the current
 * UTC time in round-trip form.
 */
using System;
using System.IO;

namespace FMPlugin.Contracts
{
    public static class FmGraphicsRescan
    {
        public static string RequestPath
            => Path.Combine(FmToolsFolders.RootFolder, "graphics-rescan.request");

        public static void Request()
        {
            Directory.CreateDirectory(FmToolsFolders.RootFolder);
            File.WriteAllText(RequestPath, DateTime.UtcNow.ToString("O"));
        }
    }
}
