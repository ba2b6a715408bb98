/*
 * Defines the single message shape passed between parent and helper, plus the two job records it
 * can carry. A Type string picks the message kind, and the other fields are optional, so one
 * record covers jobs, progress, results and errors.
 */
using FMPlayerDb;
using FMPlayerDb.Pages;
using System.Text.Json;

namespace FMPlayerDb.Ingest;

/* Private parent/helper transport.  Jobs flow downward, progress/result flows
 * upward. */
public sealed record BuildHelperMessage(string Type, int Id = 0, string? Stage = null,
    string? Detail = null, double Fraction = 0, bool Finished = false,
    bool Waiting = false, JsonElement? Payload = null, BuildHelperJob? Job = null,
    DecodedCoreResult? Core = null, string? Text = null,
    string? Pages = null, HolidayHelperJob? Holiday = null) {
    /// <summary>
    /// Type carries one of these strings; fields a given kind does not use stay at their defaults.
    /// </summary>
    public const string TypeJob = "job";
    public const string TypeProjected = "projected";
    public const string TypeUnavailable = "unavailable";
    public const string TypeCancel = "cancel";
    public const string TypeProgress = "progress";
    public const string TypeDerived = "derived";
    public const string TypeProject = "project";
    public const string TypeDone = "done";
    public const string TypeCoreDone = "core-done";
    public const string TypeContinue = "continue";
    public const string TypeError = "error";
}

/// <summary>
/// Derive and Project request extra stages beyond the core job; Pages and Culture default to off
/// and null, so callers may omit them.
/// </summary>
public sealed record BuildHelperJob(DecodedCoreJob Core, bool Derive, bool Project,
    bool Pages = false, string? Culture = null);
/// <summary>
/// Culture is optional here too, defaulting to null.
/// </summary>
public sealed record HolidayHelperJob(string SavePath, string WorkImage,
    HolidayCareer Career, string? Culture = null);
