/*
 * Named tactic record with its slots and team instructions, plus an opposition-instructions
 * integer that defaults to zero.
 */
using System.Collections.Generic;

namespace FMScoring;

public sealed record TeTactic(string Name, IReadOnlyList<TeSlot> Slots, IReadOnlyList<string> TeamInstructions,
  int OppositionInstructions = 0);
