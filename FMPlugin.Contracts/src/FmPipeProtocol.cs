/*
 * Holds the string constants that both ends of the local bridge share: the pipe name and one
 * identifier for each kind of request. Every identifier is a distinct, lower-case, dotted string,
 * and related requests share a prefix such as "fm.native-scan." or "fm.descriptor-harvest.".
 * Because these are const fields, C# compiles each value into every assembly that reads it.
 * Changing a value therefore only takes effect once both the plugin and the companion app are
 * rebuilt against the new one.
 */
namespace FMPlugin.Contracts;

/// <summary>
/// Shared local bridge protocol for the FM26 Tools client: the pipe name and the request types
/// both sides use.
/// </summary>
public static class FmPipeProtocol
{
    /// <summary>
    /// Both sides must use exactly this name to reach each other. If a rebuilt side carries a
    /// different value from the other, the two ends never meet.
    /// </summary>
    public const string PipeName = "FM26Tools.Bridge";

    /// <summary>
    /// The request identifiers start here. A new identifier must not reuse an existing value, or
    /// two kinds of request would be indistinguishable on the wire.
    /// </summary>
    public const string Health = "health";
    public const string Snapshot = "snapshot";
    public const string PlayerProfileSnapshot = "player.profile.snapshot";
    public const string PlayerSearchSnapshot = "player.search.snapshot";
    public const string SquadSnapshot = "squad.snapshot";
    public const string DebugUi = "debug.ui";
    public const string DebugUiRawText = "debug.ui.rawtext";
    public const string DebugUiFull = "debug.ui.full";
    public const string InspectFmData = "fm.data.inspect";
    public const string InspectFmDatabase = "fm.database.inspect";
    public const string InspectFmDatabaseRuntime = "fm.database.runtime.inspect";
    public const string InspectFmDatabaseInterop = "fm.database.interop.inspect";
    public const string InspectCurrentPlayerData = "fm.data.current-player.inspect";
    public const string InspectPlayerSearch = "player.search.inspect";
    public const string InspectUiImages = "ui.images.inspect";
    /// <summary>
    /// The value, not the constant's name, is what crosses the pipe. A constant can be renamed
    /// freely, but editing its string breaks agreement with any side still built with the old one.
    /// </summary>
    public const string ScreenshotToolSingle = "fm.screenshot-tool.single";
    public const string InspectCompetitionOverview = "competition.overview.inspect";
    public const string InspectSquad = "squad.inspect";
    public const string InspectFmDatabaseLean = "fm.database.lean.inspect";
    public const string InspectPersonImage = "fm.person-image.inspect";
    public const string InspectNewgenFaceImage = "fm.newgen-face-image.inspect";
    public const string PollNewgenFaceHooks = "fm.newgen-hooks.poll";
    public const string QueryAddressablesLocator = "fm.addressables-locator.query";
    public const string InspectLocalGraphics = "fm.local-graphics.inspect";
    public const string RescanLocalGraphics = "fm.local-graphics.rescan";
    public const string InspectNewgenRender = "fm.newgen-render.inspect";
    public const string RequestNewgenRender = "fm.newgen-render.request";
    /// <summary>
    /// These three identifiers share the "fm.newgen-encoder-hook." prefix. The third one's value
    /// ends in "omit" rather than echoing "Probe" from its name.
    /// </summary>
    public const string InstallNewgenEncoderHook = "fm.newgen-encoder-hook.install";
    public const string PollNewgenEncoderHook = "fm.newgen-encoder-hook.poll";
    public const string ProbeNewgenEncoderOmission = "fm.newgen-encoder-hook.omit";
    public const string InstallAppearanceHooks = "fm.appearance-hooks.install";
    public const string PollAppearanceHooks = "fm.appearance-hooks.poll";
    public const string StatusAppearanceHooks = "fm.appearance-hooks.status";
    /// <summary>
    /// Start, poll, status and stop all share the "fm.descriptor-harvest." prefix, differing only
    /// in the final segment.
    /// </summary>
    public const string StartDescriptorHarvest = "fm.descriptor-harvest.start";
    public const string PollDescriptorHarvest = "fm.descriptor-harvest.poll";
    public const string StatusDescriptorHarvest = "fm.descriptor-harvest.status";
    public const string StopDescriptorHarvest = "fm.descriptor-harvest.stop";
    public const string SampleDeterministicRng = "fm.deterministic-rng.sample";
    public const string SolveAppearanceRng = "fm.deterministic-rng.solve";
    public const string RefreshNewgenOverrideIndex = "fm.newgen-override-index.refresh";
    public const string PreloadNewgenOverride = "fm.newgen-override.preload";
    /// <summary>Enumerates the known native methods and their entry-point virtual addresses, with no installation and no prior attach needed.</summary>
    public const string NativeHooksDescribe = "fm.native-hooks.describe";
    /// <summary>
    /// These sit under "fm.native-hooks." with the describe request above, which needs no prior
    /// install or attach.
    /// </summary>
    public const string NativeHooksInstall = "fm.native-hooks.install";
    public const string NativeHooksUninstall = "fm.native-hooks.uninstall";
    public const string NativeHooksPoll = "fm.native-hooks.poll";
    /// <summary>
    /// The scan family shares "fm.native-scan.". NativePoolWalk's value ends in "pool-walk" and
    /// NativeFindRng's in "find-rng", so the names and segments do not line up word for word.
    /// </summary>
    public const string NativeScanInstances = "fm.native-scan.instances";
    public const string NativeScanBytes = "fm.native-scan.bytes";
    public const string NativeScanPointersTo = "fm.native-scan.pointers-to";
    public const string NativeScanRead = "fm.native-scan.read";
    public const string NativePoolWalk = "fm.native-scan.pool-walk";
    public const string NativeFindRng = "fm.native-scan.find-rng";
    public const string NativeWatchInstall = "fm.native-watch.install";
    public const string NativeWatchRefresh = "fm.native-watch.refresh";
    public const string NativeWatchUninstall = "fm.native-watch.uninstall";
    public const string NativeWatchPoll = "fm.native-watch.poll";
    /// <summary>
    /// The vector variants stay under the "fm.native-watch." prefix, using "vector-install" and
    /// "vector-uninstall" as their last segment.
    /// </summary>
    public const string NativeVectorWatchInstall = "fm.native-watch.vector-install";
    public const string NativeVectorWatchUninstall = "fm.native-watch.vector-uninstall";
    public const string NativeIdentifyVtables = "fm.native-rtti.identify";
    /// <summary>
    /// Among the native identifiers, this is the only one with the "fm.native-write." prefix.
    /// </summary>
    public const string NativeWriteScalar = "fm.native-write.scalar";
    /// <summary>
    /// From here on, most identifiers use the "fm.database." prefix with a final ".inspect"
    /// segment.
    /// </summary>
    public const string InspectIndexSweep = "fm.database.index-sweep.inspect";

    public const string InspectRecordFactoryLookup = "fm.database.record-factory-lookup.inspect";

    public const string InspectRecordFactorySweep = "fm.database.record-factory-sweep.inspect";

    public const string InspectRealPersonCombinedIndex = "fm.database.real-person-combined-index.inspect";

    public const string InspectPlayerTypeConstructionProbe = "fm.database.player-type-construction-probe.inspect";

    public const string InspectStreamedListSourceData = "fm.database.streamed-list-source-data.inspect";

    public const string InspectHumanPersonSearchBindingTrace = "fm.database.human-person-search-binding-trace.inspect";

    public const string InspectMaterializeDynamicReference = "fm.database.materialize-dynamic-reference.inspect";

    /// <summary>
    /// The value shortens the name's "FromRealPlayer" to "-real", so searching for the value by the
    /// constant's wording will not find it.
    /// </summary>
    public const string InspectMaterializeDynamicReferenceFromRealPlayer = "fm.database.materialize-dynamic-reference-real.inspect";

    public const string InspectStreamedListBindingKeys = "fm.database.streamed-list-binding-keys.inspect";

    public const string InspectReadRecordFromFile = "fm.database.read-record-from-file.inspect";

    public const string InspectWalkRecordsFromFile = "fm.database.walk-records-from-file.inspect";

    public const string InspectFindRecordAlignment = "fm.database.find-record-alignment.inspect";

    public const string InspectWalkRecordsFromUnmanagedMemory = "fm.database.walk-records-unmanaged.inspect";

    public const string InspectNestedListFromUnmanagedMemory = "fm.database.nested-list-unmanaged.inspect";

    /// <summary>
    /// This install identifier uses its own "fm.newgen-face-replacement." prefix instead of joining
    /// the other hook families.
    /// </summary>
    public const string InstallNewgenFaceReplacementHook = "fm.newgen-face-replacement.install";

    /// <summary>
    /// The heap identifiers each use a separate "fm.heap-…" prefix rather than sharing one, so a
    /// prefix match on "fm.heap-scan" catches three of these but not the histogram.
    /// </summary>
    public const string InspectHeapClassHistogram = "fm.heap-class-histogram.inspect";

    public const string InspectHeapScanFieldExtraction = "fm.heap-scan-field-extraction.inspect";

    public const string InspectHeapScanPlayerRecords = "fm.heap-scan-player-records.inspect";

    public const string InspectHeapScanRecordFields = "fm.heap-scan-record-fields.inspect";

    public const string InspectRecordEntriesRaw = "fm.record-entries-raw.inspect";

    /// <summary>
    /// This is the only value under "fm.event-watch.". It still ends in ".inspect" like the
    /// identifiers above it.
    /// </summary>
    public const string InspectReferencePropertyCatalogue = "fm.event-watch.reference-property-catalogue.inspect";
}
