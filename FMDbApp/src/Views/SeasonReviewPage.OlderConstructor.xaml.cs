/*
 * Builds the page's XAML layout, then makes the given view model its binding source.
 */
using IxreVia.ViewModels.SeasonReview;

namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
    public SeasonReviewPage(SeasonReviewViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
