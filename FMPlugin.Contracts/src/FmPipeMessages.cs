/*
 * Defines the two messages of the pipe server protocol as plain property bags with no behaviour of
 * their own. Every string property starts as an empty string rather than null. Several numeric
 * properties start at non-zero values, so a message whose sender never sets a property still
 * carries that default. The request and its response share the Id and OutputPath properties.
 */
namespace FMPlugin.Contracts
{
    /// <summary>
    /// One request to the executable's pipe server, answered by one
    /// <see cref="FmPipeResponse"/>.
    /// </summary>
    public sealed class FmPipeRequest
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public string LeanChannelName { get; set; } = "";
        public string LeanListPropertyName { get; set; } = "";
        public string PersonUniqueId { get; set; } = "";
        public int InteropPlayerLimit { get; set; }
        public int SearchResultPlayerLimit { get; set; }
        public int SearchResultFieldLimit { get; set; }
        public uint LeanListPropertyId { get; set; }
        public long SaveFileRecordOffset { get; set; }
        public string SaveFileRecordPath { get; set; } = "";
        /// <summary>
        /// A request that leaves these unset gets 200 entries, a 256-byte search range and 15
        /// fields.
        /// </summary>
        public int SaveFileRecordMaxEntries { get; set; } = 200;
        public int SaveFileAlignmentSearchRangeBytes { get; set; } = 256;
        public int SaveFileAlignmentMinFieldCount { get; set; } = 15;
        public string AddressableKeyToQuery { get; set; } = "";
        public int SaveFileWalkTargetUniqueId { get; set; }
        public int SaveFileUnmanagedStartOffset { get; set; }
        /// <summary>
        /// Defaults to 1024 * 1024, that is 1,048,576, unless set.
        /// </summary>
        public int SaveFileUnmanagedSliceLength { get; set; } = 1024 * 1024;
        public int SaveFileNestedListMaxItemsToSample { get; set; } = 10;
        public string IndexSweepIndicesCsv { get; set; } = "";
        public string IndexSweepFieldsCsv { get; set; } = "";
        public string PlayerTypeProbeIndicesCsv { get; set; } = "";
        public string RecordFactorySweepNamesCsv { get; set; } = "";
        public string CustomImagePath { get; set; } = "";
        public string NativeClassName { get; set; } = "";
        public string NativeScanPatternHex { get; set; } = "";
        /// <summary>
        /// This is unsigned, so negative slack cannot be expressed; the default is 4096.
        /// </summary>
        public uint NativeScanSlack { get; set; } = 4096;
        public ulong NativeScanAddress { get; set; }
        public int NativeScanMaxHits { get; set; } = 64;
        public int NativeScanReadLength { get; set; } = 256;
        /// <summary>
        /// Both values are ulong, which is wide enough for any width up to 8 bytes;
        /// NativeWriteWidth starts at 4.
        /// </summary>
        public ulong NativeWriteExpected { get; set; }
        public ulong NativeWriteValue { get; set; }
        public int NativeWriteWidth { get; set; } = 4;
        public int NativeWatchLength { get; set; } = 8;
        public int NativeWatchIntervalMs { get; set; } = 500;
        public string NativeIdentifyAddresses { get; set; } = "";
        public string NativePeekSpec { get; set; } = "";
        public int NativeVtableSelector { get; set; }
        public int HeapHistogramTopN { get; set; } = 50;
        public string HeapHistogramNameFilter { get; set; } = "";
        public string HeapScanCandidateTypeNamesCsv { get; set; } = "";
        public string HeapScanExtractionTypeName { get; set; } = "";
        public int HeapScanExtractionMaxInstances { get; set; } = 10;
        public string HeapScanExtractionFieldNamesCsv { get; set; } = "";
        public string EventWatchReferenceTypeNamesCsv { get; set; } = "";
        public string NewgenRenderDescriptor { get; set; } = "";
        public string NewgenRenderGenerationDate { get; set; } = "";
        /// <summary>
        /// Unlike the other id-like properties, this one starts non-zero, so a request that never
        /// sets it still sends that value.
        /// </summary>
        public ulong NewgenOmitPropertyId { get; set; } = 1683378294;
        public string AppearanceHooksCsv { get; set; } = "";
        public string DescriptorHarvestSource { get; set; } = "";
        public string DescriptorHarvestChannel { get; set; } = "";
        /// <summary>
        /// The harvest limits start at 0 and the flag at false when they are not set.
        /// </summary>
        public int DescriptorHarvestLimit { get; set; }
        public int DescriptorHarvestBatchSize { get; set; }
        public int DescriptorHarvestSliceBudgetMilliseconds { get; set; }
        public bool DescriptorHarvestIncludeNonNewgen { get; set; }
    }

    public sealed class FmPipeResponse
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Stays false until it is set, so a response built without setting it reads as failed.
        /// </summary>
        public bool Ok { get; set; }
        /// <summary>
        /// Starts empty rather than null, like Error below.
        /// </summary>
        public string PayloadJson { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
