/*
 * Shows the loading overlay until the search ready service reports IsReady. The page subscribes to
 * its Loading and Ready events only while visible, and calls NotifyAppearing after subscribing.
 */
using FMDbApp.Services;

namespace FMDbApp.Views;

/// <summary>
/// Staff Search page. Hosts <see cref="Components.StaffSearch"/> inside a
/// <see cref="Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView"/>.
/// </summary>
public partial class StaffSearchPage : ContentPage
{
    private readonly StaffSearchReadyService _ready;

    public StaffSearchPage(StaffSearchReadyService ready)
    {
        InitializeComponent();
        _ready = ready;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The overlay starts from the current state, since Ready may already have fired before
        // this page appeared.
        LoadingOverlay.IsVisible = !_ready.IsReady;
        _ready.Loading += OnLoading;
        _ready.Ready   += OnReady;
        _ready.NotifyAppearing();
    }

    protected override void OnDisappearing()
    {
        // Unsubscribing stops a hidden page from toggling its overlay and keeps handlers from
        // repeating on the next appearance.
        _ready.Loading -= OnLoading;
        _ready.Ready   -= OnReady;
        base.OnDisappearing();
    }

    private void OnLoading(object? sender, EventArgs e) => LoadingOverlay.IsVisible = true;
    private void OnReady(object? sender, EventArgs e)   => LoadingOverlay.IsVisible = false;
}
