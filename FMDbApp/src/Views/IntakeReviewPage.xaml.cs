/*
 * MAUI page code-behind that makes the injected view model its binding source and asks it to
 * attach whenever the page appears.
 */
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views;

public partial class IntakeReviewPage : ContentPage
{
    private readonly IntakeReviewViewModel _viewModel;

    public IntakeReviewPage(IntakeReviewViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not just the first, so attaching repeats after navigating back
        // to this page.
        _viewModel.AttachAsync();
    }
}
