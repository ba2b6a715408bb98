/*
 * Immutable positional record holding one candidate's values; its generated equality compares the
 * two lists as references, not item by item.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

public sealed record IntakeCandidate(int Index, ulong SectionOffset, IReadOnlyList<int> Positions, IReadOnlyList<int> Attributes,
    string Name, uint FirstNameId, uint SurnameId, int CurrentAbility, int PotentialAbility, int NationCode, int BirthYear,
    int BirthDayOfYear, bool HasIdentity);
