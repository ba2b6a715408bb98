/*
 * Carries one message from ImportCore as a record: a Type string plus optional payloads, each
 * defaulting to null, so a sender sets only the ones that message needs. The constants are the
 * Type values; nothing in the record ties a Type to the payload that is filled, so writers and
 * readers must agree on that pairing.
 */
using IxreVia.Contracts.Shortlists;

namespace IxreVia.Contracts.Import;

/// <summary>
/// Envelope emitted by ImportCore.
/// </summary>
public sealed record ImportCoreMessage(
    string Type,
    ImportCoreProgress? Progress = null,
    ImportCoreError? Error = null,
    ImportCoreIndexed? Indexed = null,
    ImportCoreExported? Exported = null,
    IReadOnlyList<FmDatabaseVersion>? Databases = null,
    IReadOnlyList<SaveGameFile>? Saves = null,
    IReadOnlyDictionary<string, string>? Meta = null,
    SaveIntakeSnapshot? Intake = null,
    IntakePoolCapture? IntakeCapture = null,
    IntakePoolResolution? IntakeResolution = null,
    SaveIntakeApplyResult? IntakeApplied = null,
    LegendsApplied? LegendsApplied = null,
    ImportCoreUploadDocument? UploadDocument = null,
    SaveShortlistSnapshotDto? SaveShortlists = null,
    SaveShortlistsApplied? SaveShortlistsApplied = null,
    SaveHeader? Header = null,
    IReadOnlyList<SaveHeaderEntry>? SaveHeaders = null,
    ImportCoreDatCache? DatCache = null)
{
    /// <summary>
    /// Type values are lowercase, with hyphens between words, so compare against these constants
    /// rather than against the payload property names.
    /// </summary>
    public const string TypeProgress = "progress";
    public const string TypeError = "error";
    public const string TypeIndexed = "indexed";
    public const string TypeExported = "exported";
    public const string TypeDatabases = "databases";
    public const string TypeSaves = "saves";
    public const string TypeDatCache = "dat-cache";
    public const string TypeHeader = "header";
    public const string TypeSaveHeaders = "save-headers";
    public const string TypeMeta = "meta";
    public const string TypeUploadDocument = "upload-document";
    public const string TypeIntake = "intake";
    public const string TypeIntakeCapture = "intake-capture";
    public const string TypeIntakeResolution = "intake-resolution";
    public const string TypeIntakeApplied = "intake-applied";
    public const string TypeLegendsApplied = "legends-applied";
    public const string TypeSaveShortlists = "save-shortlists";
    public const string TypeSaveShortlistsApplied = "save-shortlists-applied";
};

/// <summary>
/// Payload for the UploadDocument property, pairing a path with a note.
/// </summary>
public sealed record ImportCoreUploadDocument(string Path, string Note);

/// <summary>
/// Payload for the LegendsApplied property, which shares this record's name; it holds a message,
/// the save path and a backup path.
/// </summary>
public sealed record LegendsApplied(string Message, string SavePath, string BackupPath);
