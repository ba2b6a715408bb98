using System;
using System.Collections.Generic;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// One captured portrait and the path of its PNG.
    /// </summary>
    public sealed class FmCapturedPortraitEntry
    {
        public string UniqueId { get; set; } = "";
        public string ResourceId { get; set; } = "";
        public string AppearanceDescriptor { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public string ImagePath { get; set; } = "";
    }

    /// <summary>
    /// The counts described as per session start again at zero with each session, while FolderPath
    /// and CustomImagesFolderPath name two separate folders.
    /// </summary>
    public sealed class FmPortraitCaptureStatus
    {
        public bool Enabled { get; set; }
        public bool HookInstalled { get; set; }
        public bool ManagerResolved { get; set; }
        public int OverrideImageCount { get; set; }
        public string FolderPath { get; set; } = "";
        public string CustomImagesFolderPath { get; set; } = "";
        /// <summary>
        /// How the captured-portraits folder was resolved, one line per candidate folder.
        /// </summary>
        public List<string> FolderResolutionNotes { get; set; } = new List<string>();
        /// <summary>
        /// Pending, captured, skipped and abandoned are separate counters here, and nothing in this
        /// record ties them to one another.
        /// </summary>
        public int PendingCount { get; set; }
        public int CapturedThisSessionCount { get; set; }
        public int SkippedAlreadyOnDiskCount { get; set; }
        public int AbandonedCount { get; set; }
        /// <summary>PNGs removed by the size cap this session, oldest first.</summary>
        public int EvictedForCapCount { get; set; }
        /// <summary>Captures refused as stale this session.</summary>
        public int RefusedStaleCount { get; set; }
        /// <summary>
        /// Captures refused because they could not be verified this session.
        /// </summary>
        public int RefusedUnverifiedCount { get; set; }
        /// <summary>
        /// Captured portraits whose PNG differed from the disk copy and was rewritten
        /// this session.
        /// </summary>
        public int ReplacedOnDiskCount { get; set; }
        /// <summary>
        /// Portrait PNGs scheduled for writing but not yet on disk.
        /// </summary>
        public int QueuedForWriteCount { get; set; }
        /// <summary>
        /// All three lists start empty rather than null, so readers can walk them without a null
        /// check.
        /// </summary>
        public List<FmCapturedPortraitEntry> Recent { get; set; } = new List<FmCapturedPortraitEntry>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
