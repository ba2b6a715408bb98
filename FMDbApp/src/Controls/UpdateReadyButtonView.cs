/*
 * Shows a pill that starts hidden. When the view gets a handler, it resolves AppUpdateService from
 * the element's service provider, subscribes to UpdateReady and refreshes itself at once. Each
 * refresh sets visibility, label and tooltip from the service's ready version and required flag.
 * Update events are marshalled to the main thread before the view changes. A tap calls
 * RestartToUpdate on whichever service is currently resolved.
 */
using FMDbApp.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Controls;

/// <summary>
/// Pill that appears once an app update is downloaded or required; tapping it
/// restarts into the update.
/// </summary>
public sealed class UpdateReadyButtonView : ContentView
{
    readonly Label _text;
    /// <summary>
    /// Stays null until a handler is attached and the service resolves; while it is null, a tap
    /// does nothing.
    /// </summary>
    AppUpdateService? _updates;

    public UpdateReadyButtonView()
    {
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Center;
        // Stays hidden until Show finds a ready version or a required update.
        IsVisible = false;

        _text = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 12.5,
            TextColor = ThemeColors.TextHeading,
            VerticalTextAlignment = TextAlignment.Center
        };

        var pill = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Stroke = ThemeColors.AccentLight,
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(12, 0),
            HeightRequest = 32,
            Content = new HorizontalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    new Label
                    {
                        Text = "\uEB13",
                        FontFamily = "TablerIcons",
                        FontSize = 14,
                        TextColor = ThemeColors.AccentLight,
                        VerticalTextAlignment = TextAlignment.Center
                    },
                    _text
                }
            }
        };

        Content = pill;
        // The command reads the field at tap time, so it follows the service resolved by the
        // latest handler change.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _updates?.RestartToUpdate()) });
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Unsubscribe from the previous service first, so repeated handler changes do not stack
        // handlers, and a detached view stops getting events.
        if (_updates is not null)
        {
            _updates.UpdateReady -= OnUpdateReady;
        }

        // A null handler, or a service that cannot be resolved, leaves the field null, so nothing
        // is subscribed.
        _updates = Handler is null
            ? null
            : ServiceProviderExtensions.GetServiceProvider(this).GetService(typeof(AppUpdateService)) as AppUpdateService;
        if (_updates is not null)
        {
            _updates.UpdateReady += OnUpdateReady;
            // Refresh immediately, since an update may already be ready before this subscription
            // exists.
            Show();
        }
    }

    /// <summary>
    /// Show is queued on the main thread because it changes view properties.
    /// </summary>
    void OnUpdateReady() => MainThread.BeginInvokeOnMainThread(Show);

    void Show()
    {
        var version = _updates?.ReadyVersion;
        var required = _updates?.UpdateRequired ?? false;
        // Visible when either a version is downloaded or an update is required.
        IsVisible = version is not null | required;

        // A downloaded version takes precedence; the required flag only changes its tooltip
        // wording.
        if (version is not null)
        {
            _text.Text = "Restart to update";
            ToolTipProperties.SetText(this, required
                ? "This version is too old for the online features. IxreVia " + version + " is downloaded: restart to install it."
                : "IxreVia " + version + " is downloaded. It is installed the next time the app starts, or now if you restart.");
            return;
        }

        // Required but nothing downloaded yet. The tooltip branch depends on whether
        // InstalledVersion is null. When neither case applies, the view is hidden and the label
        // keeps its last text.
        if (required)
        {
            _text.Text = "Update needed";
            ToolTipProperties.SetText(this, _updates?.InstalledVersion is null
                ? "This version is too old for the online features. Download the latest from ixrevia.com."
                : "This version is too old for the online features. The update is downloading; this turns into Restart to update when it is ready.");
        }
    }
}
