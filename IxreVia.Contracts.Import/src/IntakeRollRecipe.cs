/*
 * Immutable record pairing a seed and source values with rolled abilities; Spread defaults to 1.0
 * and SpendFreeAttributes to true.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

public sealed record IntakeRollRecipe(int Seed, IReadOnlyList<int> PositionRatings, IReadOnlyList<int> SourceAttributes, int SourceCurrentAbility, int RolledCurrentAbility, int RolledPotentialAbility, double Spread = 1.0, bool SpendFreeAttributes = true);
