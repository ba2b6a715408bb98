using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

/// <summary>
/// One shortlist file on disk, as returned by <see cref="IGameFiles.ListShortlistsAsync"/>.
/// </summary>
/// <param name="Name">The shortlist's name within FM — for an <c>.fmf</c>, the file name
/// without the <c>.fmf</c> extension.</param>
/// <param name="FilePath">Where the file lives.</param>
/// <param name="PlayerCount">How many players it holds; <see langword="null"/> when that
/// couldn't be read.</param>
/// <param name="LastModifiedUtc">When the file was last written.</param>
public sealed record ShortlistInfo(
    string Name,
    string FilePath,
    int? PlayerCount,
    DateTime LastModifiedUtc);

/// <summary>
/// A shortlist read back from disk, as returned by
/// <see cref="IGameFiles.ReadShortlistAsync"/>.
/// </summary>
/// <param name="Name">As <see cref="ShortlistInfo.Name"/>.</param>
/// <param name="PlayerIds">FM's own player ids.</param>
public sealed record ShortlistContents(string Name, IReadOnlyList<uint> PlayerIds);
