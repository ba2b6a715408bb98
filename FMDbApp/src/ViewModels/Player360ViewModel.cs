/*
 * Immutable records hold tactic-fit view data: selectable tabs, and each phase's position and role
 * scores.
 */
using FMDbApp.Models;

namespace FMDbApp.ViewModels;

public sealed record TacticFitTab(string Key, string Label, bool IsSelected, string Tooltip = "");

public sealed record TacticFitPhase(string Phase, string PositionKey, string RoleName, RatingScore Position, RatingScore Role);
