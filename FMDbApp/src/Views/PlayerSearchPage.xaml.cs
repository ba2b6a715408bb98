/*
 * Shows a loading overlay while the shared ready service reports search as not ready, and hides it
 * when the service raises Ready.
 */
using FMDbApp.Services;

namespace FMDbApp.Views;

public partial class PlayerSearchPage : ContentPage
{
    private readonly PlayerSearchReadyService _ready;

    public PlayerSearchPage(PlayerSearchReadyService ready)
    {
        InitializeComponent();
        _ready = ready;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Set from current state first, since events raised before this page subscribed were
        // missed.
        LoadingOverlay.IsVisible = !_ready.IsReady;
        _ready.Loading += OnSearchLoading;
        _ready.Ready += OnSearchReady;
        // Called after subscribing, so any Loading or Ready raised during the call reaches the
        // handlers.
        _ready.NotifyAppearing();
    }

    protected override void OnDisappearing()
    {
        // Removing the handlers stops a hidden page from reacting, and stops duplicate
        // subscriptions on the next appearance.
        _ready.Loading -= OnSearchLoading;
        _ready.Ready -= OnSearchReady;
        base.OnDisappearing();
    }

    private void OnSearchLoading(object? sender, EventArgs e) =>
        LoadingOverlay.IsVisible = true;

    private void OnSearchReady(object? sender, EventArgs e) =>
        LoadingOverlay.IsVisible = false;
}
