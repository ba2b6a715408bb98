/*
 * XAML page code-behind whose only work is loading its markup.
 */
namespace FMDbApp.Views;

public partial class ManagerEditorPage : ContentPage
{
    public ManagerEditorPage()
    {
        InitializeComponent();
    }
}
