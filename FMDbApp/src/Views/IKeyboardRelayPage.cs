namespace FMDbApp.Views;

/// <summary>
/// Marks a page that takes the keyboard input the window relays to the current page.
/// </summary>
public interface IKeyboardRelayPage
{
}
