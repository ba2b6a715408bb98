using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Reference;

/// <summary>Database metadata plus the manifest of available files.</summary>
public sealed record ReferenceSetDto(int GameDatabaseVersion, IReadOnlyList<ReferenceFileDto> Files);

/// <summary>
/// One manifest entry; Bytes is a long, so sizes beyond the int range still fit.
/// </summary>
public sealed record ReferenceFileDto(string Name, long Bytes, DateTime UpdatedUtc);

/// <summary>A presigned, send-it-as-is upload target.</summary>
public sealed record ReferenceUploadDto(string Url, DateTime ExpiresUtc, string Method = "PUT");
