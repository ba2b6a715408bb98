using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Increments;

/// <summary>
/// Where a client uploads one increment part: the part name, the URL to send
/// it to, and the HTTP method to use.
/// </summary>
public sealed record IncrementPartTarget(string Name, string Url, string Method = "PUT");

public sealed record IncrementDto(
    Guid Id,
    DateTime ReceivedUtc,
    DateOnly? SaveGameDate,
    long BaseLayerBytes,
    string Status,
    string Message);

/// <summary>Part names an increment can hold.</summary>
public static class IncrementParts
{
    /// <summary>
    /// Each value is a part name. A new one becomes uploadable only when it is also added to
    /// Uploadable below, and renaming one changes the name clients must send.
    /// </summary>
    public const string Manifest = "manifest";
    public const string BaseLayer = "base";
    public const string IntakeSnapshot = "intake";
    public const string IntakeCapture = "intake-capture";
    public const string NameCensus = "names";
    public const string Shortlists = "shortlists";

    /// <summary>Parts a client may upload; the manifest is not among them.</summary>
    public static IReadOnlyList<string> Uploadable { get; } =
        [BaseLayer, IntakeSnapshot, IntakeCapture, NameCensus, Shortlists];
}
