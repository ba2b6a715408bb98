/*
 * Five named values, numbered implicitly from zero in declared order, Silver first.
 */
namespace FMDbApp.Controls;

internal enum ArtInk
{
    Silver,
    SilverDeep,
    Gold,
    Plinth,
    PlinthLight,
}
