/*
 * Shows a small card at the bottom right for two kinds of notices: save-update progress from the
 * save watcher and write notices from SaveWriteNotices. Both events are marshalled onto the main
 * thread and end in Show(stage, title, detail), which picks the spinner or mark, the border colour
 * and the texts. Started and Working show a spinner and stay until replaced. Finished and Failed
 * show a mark and hide after 6 or 14 seconds, unless a newer notice arrived in the meantime.
 * Tapping the card hides it at once.
 */
using FMDbApp.Services;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Controls;

/// <summary>The quiet bottom-right acknowledgement of the watch's progress and a pass's own writes.</summary>
public sealed class SaveUpdateToastView : ContentView
{
    private static readonly TimeSpan FinishedFor = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan FailedFor = TimeSpan.FromSeconds(14);

    private readonly ActivityIndicator _spinner;
    private readonly Label _mark;
    private readonly Label _title;
    private readonly Label _detail;
    private readonly Border _card;
    private SaveWatchService? _watch;
    private SaveWriteNotices? _writes;
    /// <summary>
    /// Counts calls to Show. Each delayed hide remembers the count from when it was scheduled and
    /// hides only if no later notice has been shown since.
    /// </summary>
    private int _shown;

    public SaveUpdateToastView()
    {
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.End;
        Margin = new Thickness(0, 0, 22, 20);
        IsVisible = false;
        _spinner = new ActivityIndicator
        {
            WidthRequest = 18,
            HeightRequest = 18,
            Color = ThemeColors.AccentLight,
            VerticalOptions = LayoutOptions.Center
        };
        _mark = new Label
        {
            FontFamily = "TablerIcons",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        _title = new Label { FontFamily = "InterSemiBold", FontSize = 13, TextColor = ThemeColors.TextHeading };
        _detail = new Label { FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 3, MaximumWidthRequest = 320 };
        _card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Stroke = ThemeColors.Line,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(14, 10, 16, 10),
            Shadow = new Shadow { Brush = Colors.Black, Opacity = 0.45f, Radius = 18, Offset = new Microsoft.Maui.Graphics.Point(0, 6) },
            Content = new HorizontalStackLayout
            {
                Spacing = 11,
                Children =
                {
                    new Grid { Children = { _spinner, _mark }, VerticalOptions = LayoutOptions.Center },
                    new VerticalStackLayout { Spacing = 1, Children = { _title, _detail } }
                }
            }
        };
        Content = _card;
        ToolTipProperties.SetText(this, "The app updates its database whenever you save in Football Manager, and says when it writes into your save. Click to hide.");
        // Hiding on tap leaves _shown unchanged, so a pending timer later finds the view already
        // hidden, and any new notice shows it again.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsVisible = false) });
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Handlers on the previous services are removed before new ones are resolved, so
        // reattaching does not double the subscriptions; with no handler, both services end up
        // null.
        if (_watch is not null) _watch.UpdateNoticed -= OnNotice;
        if (_writes is not null) _writes.Noticed -= OnWrite;
        _watch = Handler is null ? null : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(SaveWatchService)) as SaveWatchService;
        _writes = Handler is null ? null : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(SaveWriteNotices)) as SaveWriteNotices;
        // Write notices are wired before the watcher check, so they still show when no watcher is
        // registered.
        if (_writes is not null) _writes.Noticed += OnWrite;
        if (_watch is null) return;
        _watch.UpdateNoticed += OnNotice;
        // An update already under way when the control attaches is shown at once; a finished or
        // failed notice is not replayed.
        var notice = _watch.CurrentNotice;
        if (notice is { Stage: SaveUpdateStage.Started or SaveUpdateStage.Working }) Show(notice);
    }

    private void OnNotice(SaveUpdateNotice notice) => MainThread.BeginInvokeOnMainThread(() => Show(notice));
    private void OnWrite(SaveWriteNotice notice) => MainThread.BeginInvokeOnMainThread(() => Show(notice.Stage, notice.Title, notice.Detail));

    private void Show(SaveUpdateNotice notice)
    {
        // Started and Working fall through to the last two arms, which differ only by whether
        // the notice came from a pass.
        var title = (notice.Stage, notice.FromPass) switch
        {
            (SaveUpdateStage.Finished, false) => "Database updated",
            (SaveUpdateStage.Finished, true) => "Projection ready",
            (SaveUpdateStage.Failed, false) => "Could not update from your save",
            (SaveUpdateStage.Failed, true) => "Could not project with your pass",
            (_, false) => "Updating from your save",
            (_, true) => "Projecting with your pass"
        };
        Show(notice.Stage, title, notice.Detail);
    }

    private void Show(SaveUpdateStage stage, string title, string detail)
    {
        // Started and Working count as running: the spinner is on, the mark is hidden and no hide
        // is scheduled.
        var running = stage is SaveUpdateStage.Started or SaveUpdateStage.Working;
        _spinner.IsRunning = running;
        _spinner.IsVisible = running;
        _mark.IsVisible = !running;
        _title.Text = title;
        _detail.Text = detail;
        switch (stage)
        {
            case SaveUpdateStage.Finished:
                _mark.Text = "\uEA67";
                _mark.TextColor = ThemeColors.Green;
                _card.Stroke = ThemeColors.Green.WithAlpha(0.45f);
                break;
            case SaveUpdateStage.Failed:
                _mark.Text = "\uEB55";
                _mark.TextColor = ThemeColors.Amber;
                _card.Stroke = ThemeColors.Amber.WithAlpha(0.5f);
                break;
            // Running stages keep the neutral border, and the mark's text is left unchanged
            // because the mark is hidden.
            default:
                _card.Stroke = ThemeColors.Line;
                break;
        }

        IsVisible = true;
        // Example: a Finished notice sets _shown to 1 and schedules a hide in 6 seconds. If a
        // Working notice arrives after 3 seconds, _shown becomes 2, so the old callback finds 1 !=
        // 2 and leaves the card showing the new progress.
        var shown = ++_shown;
        if (!running)
        {
            // Failures stay on screen longer than successes: 14 seconds against 6.
            var holdFor = stage == SaveUpdateStage.Failed ? FailedFor : FinishedFor;
            Dispatcher.DispatchDelayed(holdFor, ()
                => { if (_shown == shown) IsVisible = false; });
        }
    }
}
