using System;
using System.Collections.Generic;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// Status written by the optional BepInEx newgen plugin.
    /// </summary>
    public sealed class FmNewgenPluginStatus
    {
        /// <summary>True once the plugin's hook was installed.</summary>
        public bool HookInstalled { get; set; }

        /// <summary>How many overrides the plugin accepted on the last scan.</summary>
        public int OverrideImageCount { get; set; }

        /// <summary>Successful graphics rescans this session.</summary>
        public int GraphicsRescanCount { get; set; }

        /// <summary>UTC time of the last successful graphics rescan, if any.</summary>
        public DateTime? LastGraphicsRescanUtc { get; set; }

        /// <summary>True when the UI requested one rescan that the game has not handled yet.</summary>
        public bool GraphicsRescanPending { get; set; }

        /// <summary>
        /// Folder the plugin reads custom images from.
        /// </summary>
        public string CustomImagesFolderPath { get; set; } = "";

        /// <summary>
        /// Notes on how the plugin resolved its folders at startup.
        /// </summary>
        public List<string> FolderResolutionNotes { get; set; } = new List<string>();

        /// <summary>Folder used by the most recent rescan, for diagnostics.</summary>
        public string LastGraphicsRescanFolder { get; set; } = "";

        /// <summary>
        /// Both lists start empty rather than null, so readers can walk them without a null check.
        /// </summary>
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
