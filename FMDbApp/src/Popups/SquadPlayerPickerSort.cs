/*
 * Four sort keys; PositionScore is zero and therefore the default value.
 */
namespace FMDbApp.Popups;

public enum SquadPlayerPickerSort
{
    PositionScore,
    RoleScore,
    EffectiveCa,
    PeakEffectiveCa,
}
