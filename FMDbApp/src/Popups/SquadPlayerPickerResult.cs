/*
 * Carries the picker's chosen action and, optionally, the player it concerns.
 */
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Popups;


public sealed record SquadPlayerPickerResult(
    SquadPlayerPickerAction Action,
    SquadPlannerPlayer? Player);
