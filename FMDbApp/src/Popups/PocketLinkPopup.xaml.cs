/*
 * Builds the phone-linking popup. When the HTTP API is running with a usable address and port, it
 * asks PocketLinks for a fresh code and shows it as a QR image and as digits; otherwise it shows a
 * note. It also lists linked phones and rebuilds that list whenever PocketLinks raises Changed.
 * Closing unsubscribes and calls CloseCode.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using IxreVia.Contracts.Pocket;
using FMDbApp.Controls;
using FMDbApp.Services.Pocket;
using Huddle.Server;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;

namespace FMDbApp.Popups;

public sealed class PocketLinkPopup : Popup
{
    private readonly PocketLinks _links;
    private readonly VerticalStackLayout _phones = new() { Spacing = 4 };

    public PocketLinkPopup(PocketLinks links, IMobileServer server)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(server);
        _links = links;

        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        var eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"];

        var body = new VerticalStackLayout { Spacing = 12, WidthRequest = 420 };
        body.Add(new Label { Text = "LINK A PHONE", Style = eyebrow });

        // The HTTP API's address wins over the server's. With no HTTP API, the port falls back to
        // 0, which the check below treats as not listening.
        var address = server.HttpApi?.IpAddress ?? server.IpAddress;
        var port = server.HttpApi?.Port ?? 0;
        // A null address, port 0 or a stopped API each lead to the note, and no code is requested.
        if (address is null || port == 0 || server.HttpApi?.IsRunning != true)
        {
            body.Add(Note("This PC is not listening for phones yet. Give it a moment after " +
                "starting, then open this again. If it stays like this, the firewall may be " +
                "blocking IxreVia on the local network."));
        }
        else
        {
            // One code feeds both the link URI in the QR and the digits beneath, so scanning and
            // typing carry the same value.
            var code = links.NewCode();
            var link = PocketWire.LinkUri(address, port, code, PocketLinks.PcName);
            body.Add(new Image { Source = QrImage(link), WidthRequest = 220, HeightRequest = 220, HorizontalOptions = LayoutOptions.Center });
            // Splits the code after its third character, e.g. 482913 shows as 482 913.
            body.Add(new Label
            {
                Text = $"{code[..3]} {code[3..]}",
                FontFamily = "Mono",
                FontSize = 28,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = ThemeColors.TextPrimary,
            });
            body.Add(Note("In Pocket, tap Link with your PC and scan this code, or type the six digits. " +
                "The phone must be on the same Wi-Fi as this PC. The code works once, while this window " +
                $"is open, for ten minutes at most."));
            body.Add(Note($"{PocketLinks.PcName} · {address}:{port}", muted: true));
        }

        body.Add(new BoxView { HeightRequest = 1, Color = ThemeColors.PanelBorder });
        body.Add(new Label { Text = "LINKED PHONES", Style = eyebrow });
        body.Add(_phones);
        // Filled once here so the list has content before any Changed event arrives.
        FillPhones();
        links.Changed += OnLinksChanged;

        var close = new Button { Text = "Close", HorizontalOptions = LayoutOptions.End };
        close.Clicked += async (_, _) => await CloseAsync();
        body.Add(close);

        Content = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = ThemeColors.PanelBackground,
            Stroke = ThemeColors.PanelBorder,
            Padding = 20,
            Content = body,
        };

        // Undoes the subscription so a closed popup stops rebuilding its list, then calls
        // CloseCode on the PocketLinks that issued the code.
        Closed += (_, _) =>
        {
            links.Changed -= OnLinksChanged;
            links.CloseCode();
        };
    }

    /// <summary>
    /// Posts the rebuild to the main thread, whichever thread raises Changed, since FillPhones
    /// edits the layout.
    /// </summary>
    private void OnLinksChanged(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(FillPhones);

    private void FillPhones()
    {
        // Rebuilds from scratch each time; with no phones, one muted note replaces the rows.
        _phones.Clear();
        var phones = _links.Phones;
        if (phones.Count == 0)
        {
            _phones.Add(Note("No phone linked yet.", muted: true));
            return;
        }
        foreach (var phone in phones)
        {
            // A phone with no LastSeenUtc gets fixed text instead of a time.
            var seen = phone.LastSeenUtc is { } t ? $"last seen {t.ToLocalTime():d MMM HH:mm}" : "not seen since linking";
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
            row.Add(new Label
            {
                Text = $"{phone.DeviceName} · linked {phone.LinkedUtc.ToLocalTime():d MMM yyyy} · {seen}",
                FontSize = 12,
                TextColor = ThemeColors.TextPrimary,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
            });
            var unlink = new Button { Text = "Unlink", Style = (Style)Application.Current!.Resources["SmallButtonStyle"] };
            // Each handler captures its own phone, so it unlinks that phone's Id.
            unlink.Clicked += (_, _) => _links.Unlink(phone.Id);
            row.Add(unlink, 1, 0);
            _phones.Add(row);
        }
    }

    private static Label Note(string text, bool muted = false) =>
        new() { Text = text, FontSize = 12, TextColor = muted ? ThemeColors.TextMuted : ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.WordWrap };

    private static ImageSource QrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Uses 8 pixels per QR module, with error correction level M, output as PNG bytes.
        var png = new PngByteQRCode(data).GetGraphic(8);
        // Each call makes a new stream over the same bytes, so the source can be read more than
        // once.
        return ImageSource.FromStream(() => new MemoryStream(png));
    }
}
