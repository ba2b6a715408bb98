/*
 * Keeps a loading overlay in step with a ready service. On appearing, the page sets the overlay
 * from IsReady, subscribes to Loading and Ready, then calls NotifyAppearing; on disappearing, it
 * unsubscribes.
 */
using FMDbApp.Services;

namespace FMDbApp.Views;

/// <summary>
/// Staff Planner page. Hosts <see cref="Components.StaffPlanner"/> inside a
/// <see cref="Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView"/>.
/// </summary>
public partial class StaffPlannerPage : ContentPage
{
    private readonly StaffPlannerReadyService _ready;

    public StaffPlannerPage(StaffPlannerReadyService ready)
    {
        InitializeComponent();
        _ready = ready;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        LoadingOverlay.IsVisible = !_ready.IsReady;
        _ready.Loading += OnLoading;
        _ready.Ready   += OnReady;
        // This runs after subscribing, so any Loading or Ready event it raises reaches this page's
        // handlers.
        _ready.NotifyAppearing();
    }

    protected override void OnDisappearing()
    {
        // Removing the handlers here balances the subscription made on each appearance, so
        // handlers never pile up.
        _ready.Loading -= OnLoading;
        _ready.Ready   -= OnReady;
        base.OnDisappearing();
    }

    private void OnLoading(object? sender, EventArgs e) => LoadingOverlay.IsVisible = true;
    private void OnReady(object? sender, EventArgs e)   => LoadingOverlay.IsVisible = false;
}
