/*
 * Drives the loading overlay from a shared ready service: on appearing, the page sets the overlay
 * from the service's current IsReady flag, attaches Loading and Ready handlers, then calls
 * NotifyAppearing. On disappearing, it detaches both handlers. Loading shows the overlay and Ready
 * hides it.
 */
using FMDbApp.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Grid = Microsoft.Maui.Controls.Grid;
using Label = Microsoft.Maui.Controls.Label;
using Microsoft.Maui.Layouts;
using ActivityIndicator = Microsoft.Maui.Controls.ActivityIndicator;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;

namespace FMDbApp.Views;

/// <summary>
/// Full-screen shell for the Razor detailed-stats component. A loading overlay
/// covers the web view until the stats service reports that it is ready.
/// </summary>
public partial class DetailedStatsPage : ContentPage
{
    private readonly DetailedStatsReadyService _ready;

    public DetailedStatsPage(DetailedStatsReadyService ready)
    {
        InitializeComponent();
        _ready = ready;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Sets the overlay from the current state first, so a page that appears after readiness
        // starts with no overlay.
        LoadingOverlay.IsVisible = !_ready.IsReady;
        _ready.Loading += OnStatsLoading;
        _ready.Ready += OnStatsReady;
        // Handlers are attached before this call, so any Loading or Ready event it raises reaches
        // this page.
        _ready.NotifyAppearing();
    }

    protected override void OnDisappearing()
    {
        // Pairs with the subscriptions in OnAppearing, so repeated appearances never stack
        // duplicate handlers.
        _ready.Loading -= OnStatsLoading;
        _ready.Ready -= OnStatsReady;
        base.OnDisappearing();
    }

    private void OnStatsLoading(object? sender, EventArgs e) => LoadingOverlay.IsVisible = true;
    private void OnStatsReady(object? sender, EventArgs e) => LoadingOverlay.IsVisible = false;
}
