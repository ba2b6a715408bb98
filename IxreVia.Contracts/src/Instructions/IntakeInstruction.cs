/*
 * Immutable record pairing a career ID and save name with its ordered intake edits.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Instructions;

public sealed record IntakeInstruction(uint CareerId, string SaveName, IReadOnlyList<IntakeEditDto> Edits);
