/*
 * Four stages numbered implicitly from zero; a default value reads as Started.
 */
namespace FMDbApp.Services;

public enum SaveUpdateStage
{
    Started,
    Working,
    Finished,
    Failed,
}
