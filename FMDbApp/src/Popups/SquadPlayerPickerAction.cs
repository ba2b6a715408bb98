/*
 * Two outcomes; Cancel is zero and therefore the default value.
 */
namespace FMDbApp.Popups;

public enum SquadPlayerPickerAction
{
    Cancel,
    Assign,
}
