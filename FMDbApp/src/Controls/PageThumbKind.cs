/*
 * Seven page kinds, numbered implicitly zero to six; Squad is the default.
 */
namespace FMDbApp.Controls;

public enum PageThumbKind
{
    Squad,
    Search,
    Stats,
    Intake,
    Comps,
    Titans,
    Staff,
}
