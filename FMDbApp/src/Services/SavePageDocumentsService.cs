using System.IO;
using System.Linq;
using IxreVia.Application.Legends;
using IxreVia.Contracts;
using FMDatabase;
using FMDatabase.Save;
using FMPlayerDb;
using FMPlayerDb.Pages;

namespace FMDbApp.Services;

/// <summary>
/// The Intake and Legends pages' saved copies, and the save preparation that writes them.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ISavePagePreparer"/> is the surface the watcher and the manual run both call, and every filing and reading
/// of an Intake or Legends copy goes through here.
/// </para>
/// <para>
/// What remains here is what the library has no business doing: where the Legends catalogue files and portraits live,
/// the default reputation limit, and FM Titans, which prepares last and wants its own notice.
/// </para>
/// </remarks>
public sealed class SavePageDocumentsService : ISavePagePreparer
{
    /// <summary>
    /// These kinds key the filed copies; changing one leaves copies filed under the old kind
    /// unread.
    /// </summary>
    private const string IntakeKind = "intake/v1";
    private const string LegendsKind = "legends/v1";
    private const string HolidayKind = "holiday/v1";

    /// <summary>
    /// Used for the FM Titans copy prepared here, which has no user-chosen limit.
    /// </summary>
    public const int DefaultReputationCap = 500;

    private readonly PlayerDatabaseService _database;
    private readonly YouthIntakeService _youth;
    private readonly IntakeSaveReader _intake;

    public SavePageDocumentsService(PlayerDatabaseService database, YouthIntakeService youth, IntakeSaveReader intake)
    {
        _database = database;
        _youth = youth;
        _intake = intake;
    }

    /// <summary>
    /// The one lock for the save-page caches, so a background prepare and a manual <see cref="PrepareAsync"/> cannot
    /// open the same database at once.
    /// </summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>Legend options for the reputation limit.</summary>
    public static LegendOptions LegendOptions(int reputationCap, string? graphicsFolder)
        => new(
            LegendCataloguePaths,
            LegendStore.PortraitFolder,
            graphicsFolder,
            reputationCap,
            21,
            95);

    /// <summary>
    /// Prepares the save's pages through the library, then the FM Titans copy when that feature is on, one run at a
    /// time under <see cref="Gate"/>.
    /// </summary>
    public async Task<string> PrepareAsync(
        string databasePath,
        string savePath,
        string gameDatabaseFolder,
        uint managedClubId,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try, so Release is never called for a lock
        // that was not taken.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() =>
            {
                // The library is handed both the original path and the decompressed copy in the
                // cache path.
                var decompressed = ZstdContainer.EnsureDecompressed(savePath, SaveGameLoadService.SaveCachePath(savePath));
                var result = SavePagePreparation.Prepare(
                    databasePath,
                    savePath,
                    decompressed,
                    managedClubId,
                    _youth,
                    _intake,
                    progress,
                    cancellationToken);
                var prepared = result.Prepared.ToList();
                var failed = result.Failed.ToList();

                // Runs after the library's pages; its failure joins the failed list instead of
                // ending the run, but cancellation still propagates.
                if (ReleaseFeatures.Titans)
                {
                    try
                    {
                        progress?.Report("Reading the save for FM Titans");
                        // LegendStamp rather than StampOf, so editing a catalogue file makes this
                        // copy stale even for the same save.
                        var stamp = LegendStamp(savePath);
                        SavePageDocuments.Write(
                            databasePath,
                            LegendsKind,
                            savePath,
                            stamp,
                            LegendFeature.Preview(OpenSave(savePath), databasePath, LegendOptions(DefaultReputationCap, null)));
                        prepared.Add("FM Titans");
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        failed.Add($"FM Titans ({error.Message})");
                    }
                }

                return SavePagePreparation.Summary(prepared, failed);
            }, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The stamp now in a slot's own files, which is what the badge works out whether the copy is current from.</summary>
    public string FiledStamp(PageDocument page)
        => SavePageDocuments.FiledStamp(_database.DatabasePath, page == PageDocument.Intake ? IntakeKind : LegendsKind);

    /// <summary>The Intake page's saved copy, as filed.</summary>
    public FiledPageDocument<IntakePageDocument> FiledIntake()
        => SavePageDocuments.ReadFiled<IntakePageDocument>(_database.DatabasePath, IntakeKind);

    /// <summary>The Legends page's saved copy, as filed.</summary>
    public FiledPageDocument<LegendPreview> FiledLegends()
        => SavePageDocuments.ReadFiled<LegendPreview>(_database.DatabasePath, LegendsKind);

    /// <summary>The Holiday page's saved copy, as filed.</summary>
    public static FiledPageDocument<HolidayView> FiledHoliday(string databasePath)
        => SavePageDocuments.ReadFiled<HolidayView>(databasePath, HolidayKind);

    /// <summary>The Holiday page's filed stamp, read without the document it is filed under: the badge's check.</summary>
    public static string FiledHolidayStamp(string databasePath)
        => SavePageDocuments.FiledStamp(databasePath, HolidayKind);

    /// <summary>Opens the current save.</summary>
    public YouthIntakeSave OpenSave(string savePath) => _youth.OpenCurrent(savePath, null);

    /// <summary>
    /// An opaque stamp of one save's identity, so a copy computed for a different save is filed against a different stamp.
    /// </summary>
    public static string StampOf(string savePath) => SavePageDocuments.SaveStamp(savePath);

    /// <summary>
    /// The save's stamp extended with the size and write time of each Legends catalogue file, so a catalogue change
    /// makes the Legends copy stale. Empty when the save's stamp cannot be read.
    /// </summary>
    public static string LegendStamp(string savePath)
    {
        var name = SavePageDocuments.SaveStamp(savePath);
        // With no save stamp, no catalogue part is appended, so the result stays empty.
        if (name.Length == 0)
        {
            return "";
        }

        var catalogues = string.Join(",", LegendCataloguePaths.Select(path =>
        {
            var file = new FileInfo(path);
            // A missing file becomes "-", so a catalogue appearing or disappearing also changes
            // the stamp.
            return file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : "-";
        }));
        // For example, the save stamp, then "|", then "1200:638512345678901234,-" when only the
        // first catalogue exists.
        return $"{name}|{catalogues}";
    }

    /// <summary>The catalogues the Legends preview is computed from, as files: the stamp's second half.</summary>
    public static IReadOnlyList<string> LegendCataloguePaths { get; } =
    [
        Path.Combine(AppContext.BaseDirectory, "data", "legends", "iconic_wonderkids.json"),
        Path.Combine(AppContext.BaseDirectory, "data", "legends", "iconic_wonderkids_tier3.json")
    ];
}
