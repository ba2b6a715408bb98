using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Players;

namespace IxreVia.Contracts.Staff;

// Wire records for FM26 staff search. One endpoint, one filter/sort
// record—the staff counterpart to Players/PlayerSearchDto.

public sealed record StaffSearchRequest(
    StaffFilter Filter,
    IReadOnlyList<SortSpec> Sort,
    int Skip = 0,
    int Take = 100);

/// <summary>
/// Skip and Take sit beside TotalCount so a client can work out the next page: with Skip 100, Take
/// 100 and TotalCount 250, the next request uses Skip 200.
/// </summary>
public sealed record StaffPage(
    IReadOnlyList<StaffRow> Rows,
    long TotalCount,
    int Skip,
    int Take);

// People-level projection for the search page's static filter values
// (the staff twin of PlayerSearchContextDto).
public sealed record StaffSearchContextDto(
    bool HasStaff,
    long StaffCount,
    IReadOnlyList<string> Jobs,
    IReadOnlyList<NationOptionDto> Nations,
    string SaveLabel,
    StaffGame Game = StaffGame.Fm26,
    string? GameDate = null,
    string? ManagedClubName = null,
    int? ManagedClubReputation = null,
    // Which optional data blocks have any non-null values in this save.
    bool HasProjection = false,
    string? ProjectionAsOf = null,
    bool HasStaffInterest = false);
