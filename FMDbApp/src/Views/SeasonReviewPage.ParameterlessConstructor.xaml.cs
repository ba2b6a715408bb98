/*
 * Creates the season review page by loading its XAML-declared layout.
 */
namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
    public SeasonReviewPage()
    {
        // Must run before any XAML-named element is accessed.
        InitializeComponent();
    }
}
