/*
 * Builds and parses the pairing link URI, and holds the service name, token header and route paths
 * shared by the PC and the phone. ParseLinkUri reads back what LinkUri writes, yielding a
 * PocketLinkTarget. PocketNotice recognises the two notice messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Contracts.Pocket;

public static class PocketWire
{
    public const string ServiceName = "ixrevia-pocket";
    public const string TokenHeader = "X-Pocket-Token";
    public const string LinkScheme = "ixrevia-pocket";

    public const string PairPath = "/pocket/pair";
    public const string CareersPath = "/pocket/careers";
    public const string CopyPath = "/pocket/careers/copy";
    public const string DocumentsPath = "/pocket/careers/documents";
    public const string HolidayPath = "/pocket/careers/holiday";
    public const string DocumentsSyncPath = "/pocket/careers/documents/sync";
    public const string ShortlistSyncPath = "/pocket/shortlists/sync";
    public const string FacesPath = "/pocket/faces";

    // PC names may be non-ASCII, so the URI escapes each value.
    public static string LinkUri(string host, int port, string code, string pcName)
        => $"{LinkScheme}://link?host={Uri.EscapeDataString(host)}&port={port}" +
           $"&code={Uri.EscapeDataString(code)}&pc={Uri.EscapeDataString(pcName)}";

    /// <summary>
    /// Returns null for blank text, a non-absolute URI, another scheme, or a missing or invalid
    /// host, port or code. A query key repeated in any letter case makes ToDictionary throw
    /// instead.
    /// </summary>
    public static PocketLinkTarget? ParseLinkUri(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, LinkScheme, StringComparison.OrdinalIgnoreCase))
            return null;

        // This scheme encodes spaces as %20; the generic decoder may surface '+' literally.
        Dictionary<string, string> query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]), StringComparer.OrdinalIgnoreCase);

        // The host must be present and non-empty after unescaping.
        if (!query.TryGetValue("host", out string? host) || host.Length <= 0) return null;
        // The port is parsed with the invariant culture and must fall within 1..65535, so "0" or
        // "70000" gives null.
        if (!query.TryGetValue("port", out string? portText) ||
            !int.TryParse(portText, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out int port) || port is <= 0 or >= 65536)
            return null;
        if (!query.TryGetValue("code", out string? code) || code.Length <= 0) return null;
        // A missing pc value falls back to "your PC".
        return new PocketLinkTarget(host, port, code, query.GetValueOrDefault("pc") ?? "your PC");
    }
}

/// <summary>Notice messages understood by the phone.</summary>
public static class PocketNotice
{
    public const string Holiday = $"{PocketWire.LinkScheme}/holiday";
    public const string Career = $"{PocketWire.LinkScheme}/career";

    /// <summary>
    /// The trimmed message is compared case-sensitively with the two constants, and the matching
    /// constant is returned. Null or any other text gives null.
    /// </summary>
    public static string? Parse(string? message) => message?.Trim() switch
    {
        Holiday => Holiday,
        Career => Career,
        _ => null
    };
}
