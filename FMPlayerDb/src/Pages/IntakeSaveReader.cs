using IxreVia.Contracts.Import;
using IxreVia.Contracts.Intake;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FMPlayerDb.Pages;

/// <summary>
/// Reads a save and reports the intake pool together with the catalogue that explains it. The pool itself is
/// <see cref="SaveIntakeService.Read"/>'s business; the catalogue comes from the same service, and the current
/// youth setting from <see cref="YouthIntakeService"/>.
/// </summary>
public sealed class IntakeSaveReader(SaveIntakeService intake, YouthIntakeService youth)
{
    /// <summary>
    /// Reads a save. The catalogue is built only once the save has been read as an intake, and at most once per read.
    ///
    /// When the intake is yet to happen, the identity captured for this career earlier is used to find the pool
    /// in the save, and the snapshot it resolves to replaces the first one.
    /// </summary>
    public Reading ReadSave(string savePath, uint club, IProgress<string>? progress = null)
    {
        SaveIntakeSnapshot snapshot = intake.Read(savePath, club, progress);
        if (snapshot.Stage == SaveIntakeStage.NoSaves || savePath is null)
        {
            // Nothing is mapped while the save awaits its source.
            return new Reading(snapshot, null, null, null, null);
        }

        IntakeReferenceData? reference = null;

        IntakePoolResolution? resolution = null;
        IReadOnlyDictionary<uint, int>? slots = null;
        string? captureNote = null;

        if (snapshot.Stage is SaveIntakeStage.Pool or SaveIntakeStage.Announced)
        {
            // Reference() runs before the capture, so the catalogue is built whenever a built pool
            // is captured.
            captureNote = TryCapture(savePath, club, Reference());
        }

        // No pool in the save yet: look for this career's intake by the identity captured before.
        if (snapshot.Stage == SaveIntakeStage.InactiveSave)
        {
            IntakePoolCapture? pending = ReadCapture(snapshot.CareerId);
            if (pending is not null)
            {
                progress?.Report("No pool in the save - looking for this year's intake by its captured identity…");
                SaveIntakeResolved resolved = intake.Resolve(savePath, club, pending, progress);
                // Only a fully built resolution replaces the first snapshot; any other outcome
                // keeps it, and resolution and slots stay null.
                if (resolved.Snapshot.Stage == SaveIntakeStage.Announced)
                {
                    snapshot = resolved.Snapshot;
                    resolution = resolved.Resolution;
                    // Matches without a Uid are left out; ToDictionary throws if two matches share
                    // a Uid.
                    slots = resolved.Resolution.Matches
                        .Where(m => m.Uid is not null)
                        .ToDictionary(m => m.Uid!.Value, m => m.Slot);
                }
            }
        }
        SaveIntakeSnapshot snap = snapshot;
        var dto = IntakeSnapshotMapper.ToDto(
            snap,
            snap.Stage is SaveIntakeStage.Pool or SaveIntakeStage.Announced or SaveIntakeStage.Unsigned
                ? Reference() : null,
            youth.Current,
            slots);

        return new Reading(snapshot, dto, reference, resolution, captureNote);

        // Memoised through the captured local, so the catalogue is built at most once per call,
        // shared by the capture and the mapping, and returned in Reading only when something asked
        // for it.
        IntakeReferenceData Reference() => reference ??= intake.Reference(club);
    }

    /// <summary>
    /// Captures the pool's identity while it is in a save, and files one capture per (career, intake). A second look
    /// at the <i>same</i> intake writes nothing, so an identity already on disk is never replaced. Failure is a note,
    /// no more — the save is already read.
    /// </summary>
    private string? TryCapture(string savePath, uint club, IntakeReferenceData reference)
    {
        try
        {
            IntakePoolCapture? capture = intake.Capture(savePath, club);
            if (capture is null)
            {
                return null;
            }

            var path = IntakeCaptures.PathFor(capture.CareerId, capture.IntakeYear);
            // A file for this career and intake year means the identity is already on disk, so it
            // is never overwritten.
            if (File.Exists(path))
            {
                return null;
            }

            Directory.CreateDirectory(IntakeCaptures.Folder);

            File.WriteAllText(path, JsonSerializer.Serialize(IntakePoolCaptureMapper.ToDto(capture, reference), CaptureJson));

            return $"Captured the identity of {capture.Candidates.Count} candidate(s) for the {capture.IntakeYear} intake, "
                + "so they can be found again once Football Manager has built them.";
        }
        catch (Exception ex)
        {
            // Any exception becomes a note, so a failed capture never fails a read that has
            // already succeeded.
            return "The intake pool's identity could not be captured: " + ex.Message;
        }
    }

    /// <summary>
    /// The newest captured identity of this career's intake for the season of <paramref name="gameDate"/>, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// The season is the one <see cref="SeasonOf"/> gives; a capture with no candidates does not count.
    /// </remarks>
    public static IntakePoolCaptureDto? CaptureFor(uint careerId, DateOnly? gameDate)
    {
        // A July date in year Y and a June date in year Y+1 both give season Y+1.
        int? season = SeasonOf(gameDate);
        // A career id of 0 counts as no career, and a missing folder means nothing has been
        // captured yet.
        if (careerId == 0 || season is null || !Directory.Exists(IntakeCaptures.Folder))
        {
            return null;
        }

        try
        {
            // One locked or unreadable file is skipped, not a failed request.
            return Directory.EnumerateFiles(IntakeCaptures.Folder, $"{careerId}-*.json")
                .OrderByDescending(path => path, StringComparer.Ordinal)
                .Select(TryReadCapture)
                .FirstOrDefault(c => c is not null && c.CareerId == careerId
                    && SeasonOf(c.GameDate) == season && c.Candidates.Count > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>One capture, or <c>null</c>: a locked file is not a failed request.</summary>
    private static IntakePoolCaptureDto? TryReadCapture(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<IntakePoolCaptureDto>(File.ReadAllText(path), CaptureJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The career's newest captured identity, or null.</summary>
    private static IntakePoolCapture? ReadCapture(uint careerId)
    {
        // A career id of 0 never looks for a capture file.
        var newest = careerId is 0 ? null : IntakeCaptures.NewestFor(careerId);
        if (newest is null)
        {
            return null;
        }

        try
        {
            var dto = JsonSerializer.Deserialize<IntakePoolCaptureDto>(File.ReadAllText(newest), CaptureJson);
            return dto is null ? null : IntakePoolCaptureMapper.FromDto(dto);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both the writer and the readers use these options, so files round-trip. Web defaults give
    /// camelCase names and case-insensitive reading, and null members are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions CaptureJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The season an intake belongs to: a date from July on counts toward the following year, so a season that
    /// runs across New Year's Day is not split.
    /// </summary>
    public static int? SeasonOf(DateOnly? gameDate)
        => gameDate is not { } d ? null : d.Month >= 7 ? d.Year + 1 : d.Year;

    /// <summary>
    /// Everything the page's intake section is built from: the snapshot, the page's view of it, the catalogue, the
    /// resolution that found a pool by its captured identity, and the note a capture left.
    /// </summary>
    /// <remarks>
    /// <see cref="Resolution"/> is null wherever no resolution ran.
    /// </remarks>
    public sealed record Reading(
        SaveIntakeSnapshot Snapshot,
        IntakeSnapshotDto? Page,
        IntakeReferenceData? Reference,
        IntakePoolResolution? Resolution,
        string? CaptureNote);
}
