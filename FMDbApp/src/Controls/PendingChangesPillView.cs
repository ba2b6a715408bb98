/*
 * Shows an amber pill with the number of queued player edits, hidden while that number is zero,
 * and opens the queue dialog when tapped. Each time the handler changes, it drops its old event
 * subscriptions and resolves the three services again from the handler's provider. It then
 * subscribes to the queue's Changed event and the watcher's DatabaseUpdated event. Both events
 * lead to Refresh, which is queued onto the main thread and rewrites the label, tooltip and
 * visibility from the current count.
 */
using FMDbApp.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Header accessory shown whenever unsaved player edits are queued. Collapses entirely when
/// nothing is pending and opens the queue dialog on click.
/// </summary>
public sealed class PendingChangesPillView : ContentView
{
    private readonly Label _label;
    // Resolved in OnHandlerChanged rather than constructor-injected.
    private PendingSaveChanges? _pending;
    /// <summary>
    /// Null until a handler exists, or after it is removed; a tap then does nothing.
    /// </summary>
    private PendingChangesDialogService? _dialog;
    private SaveWatchService? _watch;

    public PendingChangesPillView()
    {
        _label = new Label
        {
            FontFamily = "InterMedium",
            FontSize = 11.5,
            TextColor = ThemeColors.Amber,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center
        };

        var dot = new Border
        {
            WidthRequest = 7,
            HeightRequest = 7,
            Padding = new Thickness(0),
            StrokeThickness = 0,
            BackgroundColor = ThemeColors.Amber,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            VerticalOptions = LayoutOptions.Center
        };

        var pill = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 999 },
            Stroke = ThemeColors.Amber.WithAlpha(0.45f),
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Amber.WithAlpha(0.14f),
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = new HorizontalStackLayout
            {
                Spacing = 7,
                Children = { dot, _label }
            }
        };

        Content = pill;
        // Starts hidden so no "(0)" pill shows before the services are resolved and Refresh runs.
        IsVisible = false;
        VerticalOptions = LayoutOptions.Center;

        // The task returned by ShowAsync is not awaited.
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => { _dialog?.ShowAsync(); })
        });
    }

    // Attach on handler creation: services are resolved from the handler's context.
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Detaching from the previous instances first keeps a handler swap from stacking
        // subscriptions, which would call Refresh twice per event.
        if (_pending is not null) _pending.Changed -= OnChanged;
        if (_watch is not null) _watch.DatabaseUpdated -= OnDatabaseUpdated;

        // With no handler, all three services become null, so Refresh sees a count of zero and
        // hides the pill.
        var services = Handler is not null ? ServiceProviderExtensions.GetServiceProvider(this) : null;
        _pending = services?.GetService(typeof(PendingSaveChanges)) as PendingSaveChanges;
        _dialog = services?.GetService(typeof(PendingChangesDialogService)) as PendingChangesDialogService;
        _watch = services?.GetService(typeof(SaveWatchService)) as SaveWatchService;

        if (_pending is not null) _pending.Changed += OnChanged;
        if (_watch is not null) _watch.DatabaseUpdated += OnDatabaseUpdated;
        // Runs at once so the pill matches the current queue without waiting for the next event.
        Refresh();
    }

    private void OnChanged()
    {
        // Refresh sets UI properties, so it is queued on the main thread whatever thread raised
        // the event.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(Refresh);
    }

    /// <summary>
    /// The outcome is ignored; any database update just re-reads the pending count.
    /// </summary>
    private void OnDatabaseUpdated(IxreVia.Contracts.Import.BuildOutcome outcome) => OnChanged();

    private void Refresh()
    {
        // A missing queue service counts as zero pending.
        var count = _pending?.Count ?? 0;
        _label.Text = $"Sync to FM ({count})";
        // With a count of 1 the tooltip reads "1 change is waiting…", and with 3 it reads "3
        // changes are waiting…".
        ToolTipProperties.SetText(this,
            (count == 1 ? "1 change is" : $"{count} changes are") +
            " waiting to be written into your save. Save in Football Manager first, then sync them here.");
        IsVisible = count > 0;
    }
}
