/*
 * Creates the page with no arguments and loads the controls defined in its XAML.
 */
using Microsoft.Maui.Controls;
using FMDbApp.ViewModels;

namespace FMDbApp.Views;

public partial class IntakeReviewPage : ContentPage
{
    public IntakeReviewPage()
    {
        InitializeComponent();
    }
}
