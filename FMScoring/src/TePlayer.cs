/*
 * Player record holding ability, attribute and familiarity arrays, optional extras, and two
 * integers that default to 50.
 */
using System.Collections.Generic;

namespace FMScoring;

public sealed record TePlayer(int CurrentAbility, int[] Attributes, int[] Familiarity, ITeExposure? Exposure = null,
  IReadOnlyList<TeRange>? Training = null, TeRange? Support = null,
  int Relationships = 50, int Partnerships = 50);
