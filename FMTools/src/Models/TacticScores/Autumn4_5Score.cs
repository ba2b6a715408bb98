/*
 * Holds a tactic score as immutable records: overall, in- and out-of-possession totals, role
 * family, floor penalty, labelled components each with a weight, and warning strings.
 */
using System.Collections.Generic;

namespace FMTools.Models.TacticScores;

public sealed record Autumn4_5Score(
    int Overall,
    int InPossession,
    int OutOfPossession,
    AutumnRoleFamily RoleFamily,
    int FloorPenalty,
    IReadOnlyList<Autumn4_5ScoreComponent> Breakdown,
    IReadOnlyList<string> Warnings);

public sealed record Autumn4_5ScoreComponent(string Label, int Score, int Weight);
