using System.IO;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// Helpers for the shared Custom Portraits override folder.
    /// </summary>
    public static class FmCustomPlayerImages
    {
        public static string FolderPath => FmToolsFolders.CustomPlayerImagesFolder;

        /// <summary>
        /// Same UID-as-file-name scheme as the captured cache, so one UID maps to one PNG in either
        /// folder.
        /// </summary>
        public static string GetImagePath(string uniqueId)
            => Path.Combine(FolderPath, uniqueId + ".png");

        public static void EnsureFolderExists()
            => Directory.CreateDirectory(FolderPath);
    }
}
