/*
 * Adds one command, ToggleRetrainingCommand, to everything an ISquadRowHost must supply.
 */
using System.Windows.Input;

namespace FMDbApp.Controls;

internal interface ISquadFullRowHost : ISquadRowHost
{
    ICommand ToggleRetrainingCommand { get; }
}
