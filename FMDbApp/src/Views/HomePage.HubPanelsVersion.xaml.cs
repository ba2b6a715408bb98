/*
 * Adjusts the home page layout to the window's shape. When the window is narrower than it is tall,
 * padding, spacing, corner rounding and the logo height drop to zero; otherwise they get fixed
 * sizes. The top row gets a fixed height only in the wide layout once the database is loaded, so a
 * change to IsDatabaseLoaded reruns the layout.
 */
using System.ComponentModel;
using FMDbApp.Services;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
    private readonly HomeViewModel _viewModel;

    public HomePage()
    {
        InitializeComponent();
        _viewModel = DatabasePopulationService.EnsureViewModel();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        BindingContext = _viewModel;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // For example, 400 by 800 squeezes, but a square window does not, because the comparison
        // is strict.
        var squeeze = width < height;
        // A star row takes whatever height is left over.
        PrimaryGrid.RowDefinitions[0].Height = (!squeeze && _viewModel.IsDatabaseLoaded) ? 470 : new GridLength(1, GridUnitType.Star);
        RootGrid.Padding = squeeze ? Thickness.Zero : new Thickness(18);
        PrimaryGrid.ColumnSpacing = squeeze ? 0 : 14;
        SeasonPanelBorder.StrokeShape = new RoundRectangle { CornerRadius = squeeze ? 0 : 12 };
        ProjectionPanelBorder.StrokeShape = new RoundRectangle { CornerRadius = squeeze ? 0 : 12 };
        FilesPanelBorder.StrokeShape = new RoundRectangle { CornerRadius = squeeze ? 0 : 12 };
        LoadSavePanelBorder.StrokeShape = new RoundRectangle { CornerRadius = squeeze ? 0 : 12 };
        FileDockControls.RowSpacing = squeeze ? 0 : 12;
        ControlDockControls.RowSpacing = squeeze ? 0 : 12;
        FileDockLogo.HeightRequest = squeeze ? 0 : 64;
        FileDock.Padding = squeeze ? 0 : new Thickness(18, 14, 18, 16);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HomeViewModel.IsDatabaseLoaded))
            return;

        // Reruns the layout with the current Width and Height through DispatchOnMain, so the
        // layout properties are set from the main thread.
        this.DispatchOnMain(() => OnSizeAllocated(Width, Height));
    }
}
