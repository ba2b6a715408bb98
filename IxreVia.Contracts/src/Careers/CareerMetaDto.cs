/*
 * Wraps a read-only string-to-string map that serializes as a JSON object under "meta".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Careers;

public sealed record CareerMetaDto(
    [property: JsonPropertyName("meta")] IReadOnlyDictionary<string, string> Meta);
