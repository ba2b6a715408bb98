/*
 * Tactic slot record with a position and in- and out-of-possession roles; the out-of-possession
 * position, both instruction lists and both shape keys are optional and default to null.
 */
using System.Collections.Generic;

namespace FMScoring;

public sealed record TeSlot(TePosition Position, string InPossessionRole, string OutOfPossessionRole,
  TePosition? OutOfPossessionPosition = null,
  IReadOnlyList<string>? InPossessionInstructions = null, IReadOnlyList<string>? OutOfPossessionInstructions = null,
  ushort? ShapeKey = null, ushort? OutOfPossessionShapeKey = null);
