/*
 * Groups legend placements for one save; ReputationCap may be null and WritePortraits defaults to
 * true.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Instructions;

public sealed record LegendsInstruction(uint CareerId, string SaveName, IReadOnlyList<LegendPlacementDto> Placements, int? ReputationCap = null, bool WritePortraits = true);
