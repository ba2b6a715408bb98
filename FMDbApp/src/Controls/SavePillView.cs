/*
 * Shows the loaded save's name in a rounded green pill that stays hidden while the name is blank.
 * When the control gets a platform handler, it looks up a dialog service, the save watcher and the
 * player database from the app's service provider. Tapping the pill opens the dialog, and each
 * DatabaseUpdated event from the watcher refreshes the text from the database's SaveLabel.
 */
using IxreVia.Contracts.Import;
using FMDbApp.Services;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Controls;

/// <summary>A pill showing the name of the loaded save; tapping it opens the save's details.</summary>
public sealed class SavePillView : ContentView
{
    public static readonly BindableProperty SaveNameProperty = BindableProperty.Create(
        nameof(SaveName),
        typeof(string),
        typeof(SavePillView),
        string.Empty,
        BindingMode.TwoWay,
        propertyChanged: OnSaveNameChanged);

    public string SaveName
    {
        get => (string)GetValue(SaveNameProperty);
        set => SetValue(SaveNameProperty, value);
    }

    private readonly Label _label;
    /// <summary>
    /// These three are resolved in OnHandlerChanged and stay null while the control has no handler;
    /// in that case taps and database updates do nothing.
    /// </summary>
    private SaveInfoDialogService? _dialogs;
    private SaveWatchService? _watch;
    private PlayerDatabaseService? _database;
    private void ShowSaveInfo() { _dialogs?.ShowAsync(); }

    public SavePillView()
    {
        _label = new Label { FontFamily = "InterMedium", FontSize = 11.5, TextColor = ThemeColors.Green, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, VerticalOptions = LayoutOptions.Center };
        Content = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 999 },
            Stroke = ThemeColors.Green.WithAlpha(0.34f),
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Green.WithAlpha(0.13f),
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = new HorizontalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    new Border { WidthRequest = 7, HeightRequest = 7, Padding = 0, StrokeThickness = 0, BackgroundColor = ThemeColors.Green, StrokeShape = new RoundRectangle { CornerRadius = 4 }, VerticalOptions = LayoutOptions.Center },
                    _label
                }
            }
        };
        // The pill starts hidden; OnSaveNameChanged shows it once a non-blank name arrives.
        IsVisible = false;
        VerticalOptions = LayoutOptions.Center;
        ToolTipProperties.SetText(this, "About this save");
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _dialogs?.ShowAsync()) });
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        _dialogs = Handler is null ? null : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(SaveInfoDialogService)) as SaveInfoDialogService;
        // Unsubscribing from the previous watcher before replacing it stops a reattached control
        // from handling each update twice. It also leaves no subscription once the handler is
        // gone.
        if (_watch is not null) _watch.DatabaseUpdated -= OnDatabaseUpdated;
        _watch = Handler is null ? null : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(SaveWatchService)) as SaveWatchService;
        _database = Handler is null ? null : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(PlayerDatabaseService)) as PlayerDatabaseService;
        if (_watch is not null) _watch.DatabaseUpdated += OnDatabaseUpdated;
    }

    private void OnDatabaseUpdated(BuildOutcome outcome)
    {
        // The label is only changed on the main thread, whatever thread raised the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Updates are skipped while the pill is hidden, that is while SaveName is blank, so an
            // update cannot put text in a pill that has no name to show.
            if (!IsVisible) return;
            var database = _database;
            // This replaces only the label text, not SaveName, and only while the database reports
            // itself available.
            if (database is not null && database.IsAvailable) _label.Text = database.SaveLabel;
        });
    }

    private static void OnSaveNameChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is not SavePillView view) return;
        // Because of the trim, a name of only whitespace hides the pill just like an empty or null
        // one.
        var name = (newValue as string ?? string.Empty).Trim();
        view._label.Text = name;
        view.IsVisible = name.Length > 0;
    }
}
