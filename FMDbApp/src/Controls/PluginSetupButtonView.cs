/*
 * Draws a 32-unit round icon button whose tap opens the plugin setup dialog. The dialog service is
 * not injected. It is looked up from the handler's service provider each time the handler changes,
 * and cleared when the handler goes away. Until a lookup succeeds, taps are ignored.
 */
using FMDbApp.Services;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Controls;

/// <summary>
/// Round icon button that opens the plugin setup dialog.
/// </summary>
public sealed class PluginSetupButtonView : ContentView
{
    private PluginSetupDialogService? _dialogs;
    /// <summary>
    /// Sets both width and height, and half of it (16) is the corner radius, which makes the border
    /// a full circle.
    /// </summary>
    private const double Size = 32;

    public PluginSetupButtonView()
    {
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Center;
        var circle = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = Size / 2 },
            Stroke = ThemeColors.Line,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(0),
            WidthRequest = Size,
            HeightRequest = Size,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = "\uEB40",
                FontFamily = "TablerIcons",
                FontSize = 15,
                TextColor = ThemeColors.TextMuted,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
        Content = circle;

        ToolTipProperties.SetText(this, "Football Manager and in-game faces");
        // ShowAsync's task is not awaited; a null service makes the tap a no-op.
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => { _dialogs?.ShowAsync(); })
        });
    }

    // Attach on handler creation: the dialog service is resolved from the handler's context.
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // A null Handler means the view is detached, so the service reference is dropped.
        _dialogs = Handler is not null
            ? ServiceProviderExtensions.GetServiceProvider(this)
                .GetService(typeof(PluginSetupDialogService)) as PluginSetupDialogService
            : null;
    }
}
