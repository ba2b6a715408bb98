/*
 * Four states numbered implicitly from zero, so a default value reads as Pending.
 */
namespace FMDbApp.Controls;

public enum StepMarkState
{
    Pending,
    Active,
    Done,
    Failed,
}
