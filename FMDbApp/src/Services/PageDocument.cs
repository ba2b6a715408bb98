/*
 * Two document kinds; Intake is zero and therefore the default value.
 */
namespace FMDbApp.Services;

public enum PageDocument
{
    Intake,
    Legends,
}
