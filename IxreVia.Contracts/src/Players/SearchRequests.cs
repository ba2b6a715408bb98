/*
 * Search requests pair a filter with sort specs and page through results by Skip and Take, which
 * default to the first 2000.
 */
namespace IxreVia.Contracts.Players;

using System.Collections.Generic;
using IxreVia.Contracts;

/// <summary>Master player search.</summary>
public sealed record PlayerSearchRequest(
    PlayerFilter Filter,
    IReadOnlyList<SortSpec> Sort,
    int Skip = 0,
    int Take = 2000,
    IReadOnlyList<string>? Columns = null);

/// <summary>
/// Unlike the player search, no Columns list is offered.
/// </summary>
public sealed record SeasonStatsSearchRequest(
    SeasonStatsFilter Filter,
    IReadOnlyList<SortSpec> Sort,
    int Skip = 0,
    int Take = 2000);
