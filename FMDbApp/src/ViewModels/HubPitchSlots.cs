/*
 * Wraps a squad slot's pitch summary as a Hub row, passing every scoring, format and date setting
 * through unchanged.
 */
using System;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.ViewModels;

/// <summary>Builds the Hub pitch's slot rows from ViewModels.Squad.PitchSlotSummary.</summary>
public static class HubPitchSlots
{
    /// <summary>
    /// A null today is passed on as is, together with project, to PitchSlotSummary.For.
    /// </summary>
    public static HubPitchSlot For(SquadSlot slot, ScoringPhase phase, FigureFormat figures, SquadCaBar bar, bool project, DateOnly? today) =>
        new(PitchSlotSummary.For(slot, phase, figures, bar, project, today));
}
