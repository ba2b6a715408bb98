using FMDbApp.ViewModels;

namespace FMDbApp.Views;

/// <summary>
/// Places roster legends into the loaded career: the preview list with its ticks, and Apply,
/// which writes the ticked legends into a new save.
/// </summary>
public partial class LegendsPage : ContentPage
{
    private readonly LegendsViewModel _viewModel;

    public LegendsPage(LegendsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited: the view model loads again only when the filed save has changed.
        _ = _viewModel.AttachAsync();
    }
}
