/*
 * Immutable value record for one club move; as a record it compares by value.
 */
using System;

namespace IxreVia.Contracts.Squad;

public sealed record ClubMoveDto(
    DateOnly Date,
    bool IsIn,
    long Fee,
    bool IsPermanent);
