using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using FMDatabase.Save;
using FMPlayerDb.DuckDb;
using FMPlayerDb.Ingest;

namespace FMPlayerDb.Pages;

/// <summary>
/// Prepares every page and function that reads the current save, in a single pass over
/// the save that has already been decompressed to the work image, and files the results
/// in FmPlayerDb.duckdb. The database is then what the viewer reads (PRINCIPLES #14, #17).
///
/// <para>
/// The caller decompresses the save once, ahead of the work image, and every reader here
/// reports against that image: the save is opened once per import, never once per page.
/// </para>
///
/// <para>
/// A page whose preparation fails is left out, and the import says which pages were
/// prepared. That is the honest degradation PRINCIPLE #2 asks for — nothing is filed that
/// is not true of this save.
/// </para>
///
/// <para>
/// The viewer still reads FmPlayerDb.duckdb and never the save: what is read from the save
/// is read here, while the import runs (PRINCIPLES #14 and #17).
/// </para>
/// </summary>
public static class SavePagePreparation
{
    /// <summary>The document kind the intake page is filed under.</summary>
    public const string IntakeKind = "intake/v1";
    /// <summary>The document kind the Holiday View is filed under.</summary>
    public const string HolidayKind = "holiday/v1";
    /// <summary>The document kind the shortlists are filed under.</summary>
    public const string ShortlistsKind = "shortlists/v1";
    /// <summary>The document kind the Manager Editor is filed under.</summary>
    public const string ManagerKind = "manager/v1";

    /// <summary>
    /// Prepares, in one pass over the decompressed save, every page the import can prepare
    /// from it, and files them in the database.
    /// </summary>
    public static Result Prepare(
        string databasePath,
        string savePath,
        string image,
        uint managedClubId,
        YouthIntakeService youth,
        IntakeSaveReader intake,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The youth service reads from what the caller has already decompressed to the
        // work image, so every page below is read from one open of the save.
        youth.UseDecompressed(savePath, image);

        var prepared = new List<string>();
        var failed = new List<string>();

        // Disposed only when Prepare returns, after every page below has used it; Holiday,
        // Shortlists and Tactics all read this one instance.
        using var decompressed = new DecompressedSave(image);

        // Each page is read in turn from the same decompressed save; a page that fails
        // is listed as not prepared rather than stopping the ones after it.
        Page("Holiday View", () =>
        {
            // Each page takes its own stamp of the save before reading, so a page is filed against
            // the save it was read from.
            var stamp = SavePageDocuments.SaveStamp(savePath);
            SavePageDocuments.Write(
                databasePath, HolidayKind, savePath, stamp,
                HolidaySaveReader.Read(databasePath, savePath, decompressed));
        });
        Page("Youth Intake", () =>
        {
            var stamp = SavePageDocuments.SaveStamp(savePath);
            var reading = intake.ReadSave(savePath, managedClubId);
            // The page only gets filed when the intake reader could read the save.
            if (reading.Snapshot.Stage != IxreVia.Contracts.Import.SaveIntakeStage.NoSaves)
            {
                // A reading without a Reference is filed with club nation 0.
                SavePageDocuments.Write(
                    databasePath, IntakeKind, savePath, stamp,
                    new IntakePageDocument(reading.Snapshot, reading.Page, reading.Resolution, reading.Reference?.ClubNationId ?? 0));
            }
        });
        Page("Shortlists", () =>
        {
            var stamp = SavePageDocuments.SaveStamp(savePath);
            // No notices exist here: the viewer's immediate read is what carries
            // replace/preserve notices to the screen (PRINCIPLE #14).
            FileShortlists(databasePath, savePath, stamp, new SaveShortlists(savePath).Snapshot(decompressed));
        });
        Page("Tactics", () =>
        {
            // Reads the managed squad's saved tactics from the decompressed save
            // and files them (PRINCIPLE #14).
            SaveTacticRefresh.Refresh(databasePath, decompressed);
        });
        Page("Manager Editor", () =>
        {
            var stamp = SavePageDocuments.SaveStamp(savePath);
            var writable = ManagerProfiles.CanWrite(savePath);
            // When the save's game cannot be identified, the page is filed with edition 26.
            var edition = SaveWriteGuard.GameOf(savePath)?.Edition ?? 26;
            // A save whose manager cannot be read is filed as a page to say so,
            // not as a missing page (PRINCIPLE #14).
            ManagerPageDocument document;
            // Only InvalidDataException becomes a filed "cannot read" page. Any other exception
            // reaches Page and lists Manager Editor as not prepared.
            try
            {
                document = new ManagerPageDocument(
                    ManagerProfiles.OpenFromImage(savePath, image), writable, Problem: null, edition);
            }
            catch (InvalidDataException failure)
            {
                // A manager that could not be read is never offered as writable, whatever CanWrite
                // said.
                document = new ManagerPageDocument(
                    null, false, $"Could not read your manager: {failure.Message}", edition);
            }
            SavePageDocuments.Write(databasePath, ManagerKind, savePath, stamp, document);
        });

        return new Result(prepared, failed);

        // Runs one page and records the outcome. A failed page is listed as "page (message)", for
        // example "Shortlists (message)", and the pages after it still run.
        void Page(string page, Action read)
        {
            // Checked before each page, so a cancel between pages stops at the next one instead of
            // reading it.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                progress?.Report($"Reading the save for {page}");
                read();
                // This is recorded once the page has been read and filed, so
                // "prepared" means the save's facts are in the database (PRINCIPLE #17).
                prepared.Add(page);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception failure) { failed.Add($"{page} ({failure.Message})"); }
        }
    }

    /// <summary>
    /// Files Holiday for the save: read by the helper when one is given, and read here
    /// from the work image otherwise. The page is filed unless one is already filed
    /// for a later game date.
    /// </summary>
    public static async Task<HolidayFiling> FileHolidayAsync(
        string databasePath,
        string savePath,
        DateOnly gameDate,
        string workImage,
        BuildHelperClient helper,
        CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        var stamp = SavePageDocuments.SaveStamp(savePath);
        var career = HolidaySaveReader.ReadCareer(databasePath);

        // The helper reads Holiday View out of the work image in the current culture's
        // language; when it cannot, the page is read here from the same image.
        string? json = null;
        string? helperFailure = null;
        // A null helper means the page is always read here from the work image.
        if (helper is not null)
        {
            try
            {
                json = await helper.ReadHolidayAsync(
                    new HolidayHelperJob(
                        savePath, workImage, career,
                        CultureInfo.CurrentCulture.Name),
                    cancellationToken);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // Any helper failure other than cancellation falls back to reading here;
                // cancellation propagates to the caller.
                helperFailure = failure.Message;
            }
        }

        HolidayView? view = null;
        if (json is null)
        {
            // Opened over the work image only for the fallback read, and disposed before anything
            // is filed.
            using var decompressed = DecompressedSave.Open(savePath, workImage);
            view = HolidaySaveReader.Read(career, savePath, decompressed);
        }

        // A newer save from the same play-through, opened later, may already have filed
        // its own page of Holiday for a later game date; that page is kept.
        var filing = false;
        var filed = FiledHolidayDate(databasePath);
        // Files when nothing is filed yet, or when the filed date is on or before this save's
        // date. A page filed for an equal date is replaced; one for a later date is kept.
        if (filed is not { } recorded || recorded <= gameDate)
        {
            if (json is not null)
            {
                // The helper's JSON is filed exactly as given, without deserialising it.
                SavePageDocuments.WriteSerialized(databasePath, HolidayKind, savePath, stamp, json);
            }
            else
            {
                // view is set here, because json being null is exactly the case the fallback read
                // handled.
                SavePageDocuments.Write(databasePath, HolidayKind, savePath, stamp, view!);
            }
            filing = true;
        }

        // ByHelper is true only when a helper was given and did not throw.
        return new HolidayFiling(filing, helper is not null && helperFailure is null, helperFailure, clock.Elapsed);
    }

    /// <summary>
    /// The game date a page of Holiday was filed under, or null when none has been.
    /// Read with a reader over the document rather than a deserialisation, because
    /// only the date is wanted here.
    /// </summary>
    public static DateOnly? FiledHolidayDate(string databasePath)
    {
        var json = SavePageDocuments.FiledJson(databasePath, HolidayKind);
        // A null or empty document counts as nothing filed.
        if (string.IsNullOrEmpty(json)) { return null; }

        try
        {
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json));
            while (reader.Read())
            {
                // Depth 1 means a property of the root object, so a GameDate nested further down
                // is never taken.
                if (reader.CurrentDepth == 1
                    && reader.TokenType == JsonTokenType.PropertyName
                    && reader.ValueTextEquals("GameDate"))
                {
                    // Moves from the property name to its value.
                    reader.Read();
                    // The first top-level GameDate decides. A value that is not a "yyyy-MM-dd"
                    // string gives null without searching further.
                    return reader.TokenType == JsonTokenType.String
                           && DateOnly.TryParseExact(
                               reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                               DateTimeStyles.None, out var date)
                               ? date
                               : null;
                }
                if (reader.CurrentDepth == 1
                    && reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                {
                    // Skips the whole nested object or array so its contents are not walked. This
                    // works because the reader holds the complete document.
                    reader.Skip();
                }
            }
        }
        catch (JsonException) { }

        // Reached when no top-level GameDate exists or the JSON is malformed.
        return null;
    }

    /// <summary>
    /// What was decided about Holiday filing, and what it cost.
    /// </summary>
    public sealed record HolidayFiling(
        bool Filed,
        bool ByHelper,
        string? HelperFailure,
        TimeSpan Elapsed);

    /// <summary>Files the save's shortlists.</summary>
    public static void FileShortlists(
        string databasePath,
        string savePath,
        string stamp,
        IxreVia.Contracts.Shortlists.SaveShortlistSnapshotDto snapshot)
        => SavePageDocuments.Write(databasePath, ShortlistsKind, savePath, stamp, snapshot);

    /// <summary>The managed club in this database's own data, or 0.</summary>
    public static uint ManagedClub(string databasePath)
    {
        var meta = DesktopCareerFiles.ReadMeta(databasePath);
        // A missing key, or a value that does not parse as a uint, gives 0.
        return meta.TryGetValue("SaveManagedClubId", out var value)
               && uint.TryParse(value, out var club)
            ? club
            : 0;
    }

    /// <summary>What the import's caller is told, and the log keeps in full.</summary>
    public static string Summary(IEnumerable<string> prepared, IEnumerable<string> failed)
    {
        // Materialised once, so the count and the join enumerate it only once. With no failures,
        // the text is just "pages prepared: Holiday View, Tactics".
        var missed = failed.ToList();
        return missed.Count == 0
            ? $"pages prepared: {string.Join(", ", prepared)}"
            // The full list, on its own, because "pages not prepared" is what decides
            // whether a limited page is explicable (PRINCIPLE #2).
            : $"pages prepared: {string.Join(", ", prepared)}; not prepared: {string.Join(", ", missed)}";
    }

    /// <summary>What one pass did, in the words the import log repeats.</summary>
    public sealed record Result(IReadOnlyList<string> Prepared, IReadOnlyList<string> Failed);
}
