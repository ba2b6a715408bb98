/*
 * Builds a centred, dismissible prompt for a paid feature and reports its outcome as a Task<bool>.
 * The constructor looks up the feature's title and pitch in Features and lists the other bundled
 * features from the same table. It chooses between the pass price and the subscription price, and
 * for "projection" it adds a hand-built example card beside the summary in a wider frame. One
 * button opens the account site, one runs sign-in and an entitlement refresh through HaveItAsync,
 * and one closes the prompt. Their messages all go to a single note label through Say. However the
 * popup closes, the Closed handler completes Result with a fresh Has check for the feature.
 */
using FMDbApp.Controls;
using Microsoft.Maui.Controls.Shapes;
using CsMauiPopup = CommunityToolkit.Maui.Views.Popup;
using CsMauiToolTipProperties = Microsoft.Maui.Controls.ToolTipProperties;
using Hex = Microsoft.Maui.Graphics.Color;
using MauiCornerRadius = Microsoft.Maui.CornerRadius;
using MauiGridUnitType = Microsoft.Maui.GridUnitType;
using MauiLayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using MauiMenu = Microsoft.Maui.Controls.Grid;
using MauiTextAlignment = Microsoft.Maui.TextAlignment;

namespace FMDbApp.Popups;

/// <summary>
/// Shown where something the pass covers is used without it (the attribute
/// projection, the football designers): says what it is and that it is there to
/// be had. Resolves true when the pass is held after all, so the caller can
/// simply carry on; anything else resolves false, and the caller keeps its
/// free state.
/// </summary>
public sealed class PassRequiredPopup : CsMauiPopup
{
    /// <summary>What it is, and what is bundled with it.</summary>
    private static readonly IReadOnlyDictionary<string, (string Title, string Pitch)> Features =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Keys are matched ordinally and case-sensitively against the feature string passed to
            // the constructor. The "faces" key is also special-cased by name further down, both in
            // the bundled list and in the price row.
            ["projection"] = ("Attribute projection", "Where every player is heading: his attributes at the ability his development lets him reach, in search, on his page and in the squad planner."),
            ["builders"] = ("The designers", "Design your youth intake, rebuild any player, and bring footballing legends into your save."),
            ["faces"] = ("IxreVia Faces", "A face for every newgen, drawn from his record and aged as he grows: in the game with the Faces app, and on this app's pages. A subscription of its own, not part of the pass.")
        };

    /// <summary>The price, once.</summary>
    private const string Price = "£4.99 for 12 months, plus tax";

    /// <summary>
    /// Sits in the second price column beside Price for every feature except "faces".
    /// </summary>
    private const string PriceNote =
        "One payment for 12 months, in whichever edition you play. Nothing renews. " +
        "Everything free stays free.";

    /// <summary>The Faces prompt's own price.</summary>
    private const string FacesPrice = "from £0.99 a month, plus tax";

    /// <summary>
    /// Takes the place of PriceNote only when the feature is exactly "faces".
    /// </summary>
    private const string FacesPriceNote =
        "IxreVia Faces is a subscription of its own, Normal or Heavy: cancel any time " +
        "and it runs to the end of the period paid for.";

    /// <summary>
    /// Kept so that HaveItAsync and the Closed handler can ask the entitlements about the same
    /// feature the prompt was built for.
    /// </summary>
    private readonly string _feature;
    private readonly Services.Pass.EntitlementService _entitlements;
    private readonly Services.Pass.AppSignIn _signIn;
    /// <summary>
    /// Completed by the Closed handler and nowhere else, so Result stays pending until the popup
    /// actually closes.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();
    /// <summary>
    /// Starts hidden and only becomes visible when Say first writes to it. Every later message
    /// replaces the earlier one rather than adding to it.
    /// </summary>
    private readonly Label _note;
    /// <summary>
    /// Held as a field because HaveItAsync disables and re-enables it around its work.
    /// </summary>
    private readonly Button _haveIt;

    /// <summary>
    /// Builds the prompt for the given feature.
    /// </summary>
    public PassRequiredPopup(
        string feature,
        Services.Pass.EntitlementService entitlements,
        Services.Pass.AppSignIn signIn)
    {
        _feature = feature;
        _entitlements = entitlements;
        _signIn = signIn;
        // A tap outside still raises Closed, so Result is completed on that path too.
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = MauiLayoutOptions.Center;
        VerticalOptions = MauiLayoutOptions.Center;

        // An unknown feature gets generic copy rather than an error. A null feature would make the
        // dictionary lookup throw ArgumentNullException before anything is built.
        var (title, pitch) = Features.TryGetValue(feature, out var copy)
            ? copy
            : ("A Backroom pass feature", "This is part of the Backroom pass.");

        // The pass in miniature: the gold badge and the pass eyebrow, so the
        // feature reads as the pass's, wherever it appears.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 14
        };
        // The 44 by 50 request sets the rectangle that BadgeDrawable sizes its hexagon against.
        header.Add(new GraphicsView
        {
            Drawable = new BadgeDrawable(),
            WidthRequest = 44,
            HeightRequest = 50,
            VerticalOptions = MauiLayoutOptions.Center
        }, 0);
        // Column 1 is the star column, so the title takes whatever width the badge leaves.
        header.Add(new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = MauiLayoutOptions.Center,
            Children =
            {
                new Label { Text = "BACKROOM PASS", Style = (Style)Application.Current!.Resources["EyebrowLabelStyle"], TextColor = ThemeColors.Gold },
                new Label { Text = title, FontFamily = "InterSemiBold", FontSize = 19, TextColor = ThemeColors.TextHeading }
            }
        }, 1);

        // The other features the pass bundles, by their titles, leaving out this
        // one and the separate Faces subscription.
        var bundled = new VerticalStackLayout { Spacing = 7 };
        // For "projection" this leaves only "The designers", and for "builders" only "Attribute
        // projection". For "faces" or any unknown feature, neither key is skipped, so both pass
        // features are listed.
        foreach (var (name, (otherTitle, _)) in Features)
        {
            // "faces" is always skipped because its copy describes a separate subscription, not
            // part of the pass.
            if (name == feature || name == "faces")
                continue;
            bundled.Add(new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label
                    {
                        // Rendered through the icon font set on the next line, in gold like the
                        // badge.
                        Text = "\uEA67",
                        FontFamily = "TablerIcons",
                        FontSize = 14,
                        TextColor = ThemeColors.Gold,
                        VerticalOptions = MauiLayoutOptions.Center
                    },
                    new Label
                    {
                        Text = otherTitle,
                        FontSize = 12.5,
                        TextColor = ThemeColors.TextPrimary,
                        VerticalOptions = MauiLayoutOptions.Center
                    }
                }
            });
        }

        // The button never closes the prompt itself. It only opens the site and leaves a note
        // telling the user to press the second button after buying.
        var account = new Button
        {
            Text = "Get the pass",
            FontFamily = "InterSemiBold",
            FontSize = 13,
            TextColor = Hex.FromArgb("#1A1405"),
            BackgroundColor = ThemeColors.Gold,
            BorderColor = ThemeColors.Gold,
            BorderWidth = 1,
            CornerRadius = 9,
            Padding = new Thickness(18, 8),
            MinimumHeightRequest = 36
        };
        // Tooltip text is attached through the attached property rather than a property on Button.
        CsMauiToolTipProperties.SetText(account, "Opens the account site in your browser, where you sign up and pay");
        account.Clicked += (_, _) => OpenAccountSite();

        _haveIt = new Button
        {
            Text = "I have the pass",
            Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"],
            MinimumHeightRequest = 36
        };
        CsMauiToolTipProperties.SetText(_haveIt, "Signs in, or checks again after buying");
        // The handler is an async lambda, so HaveItAsync catches its own exceptions and nothing
        // escapes into the event.
        _haveIt.Clicked += async (_, _) => await HaveItAsync();

        var dismiss = new Button
        {
            Text = "Not now",
            Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"],
            MinimumHeightRequest = 36
        };
        // Closing raises Closed, which still checks the entitlement. "Not now" can therefore
        // resolve true if the pass was already confirmed.
        dismiss.Clicked += async (_, _) => await CloseAsync();

        _note = new Label
        {
            FontSize = 12,
            TextColor = ThemeColors.TextMuted,
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap
        };

        // Same two-column shape as the header: the price fits its text and the note wraps in the
        // remaining width.
        var price = new MauiMenu
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        // The feature string alone decides whether the subscription price or the pass price is
        // shown.
        price.Add(new Label
        {
            Text = feature == "faces" ? FacesPrice : Price,
            FontFamily = "InterSemiBold",
            FontSize = 15,
            TextColor = ThemeColors.TextHeading,
            VerticalOptions = MauiLayoutOptions.Center
        }, 0);
        price.Add(new Label
        {
            Text = feature == "faces" ? FacesPriceNote : PriceNote,
            FontSize = 11.5,
            TextColor = ThemeColors.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = MauiLayoutOptions.Center
        }, 1);

        // Padding and spacing here are shared by both layouts. For "projection" this stack becomes
        // the left column of a wider grid.
        var fit = new VerticalStackLayout
        {
            Padding = new Thickness(22, 20, 22, 20),
            Spacing = 16,
            Children =
            {
                header,
                new Label
                {
                    Text = pitch,
                    FontSize = 13.5,
                    TextColor = ThemeColors.TextPrimary,
                    LineBreakMode = LineBreakMode.WordWrap
                },
                // What else the pass bundles, from the same table as the
                // feature's own copy.
                new Border
                {
                    StrokeShape = new RoundRectangle { CornerRadius = 9 },
                    Stroke = ThemeColors.LineSoft,
                    BackgroundColor = ThemeColors.Surface2,
                    Padding = new Thickness(14, 12),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 9,
                        Children =
                        {
                            new Label { Text = "THE PASS ALSO BRINGS", Style = (Style)Application.Current!.Resources["EyebrowLabelStyle"] },
                            bundled
                        }
                    }
                },
                price,
                _note,
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        account,
                        _haveIt,
                        dismiss
                    }
                }
            }
        };

        // TrySetResult makes a second close harmless. Has is read at the moment of closing, so a
        // pass confirmed during the prompt's life gives true.
        Closed += (_, _) => _result.TrySetResult(_entitlements.Has(_feature));

        // Starts as the plain stack and is swapped for a two-column grid only when the example
        // card is shown.
        var layout = (View)fit;
        // The projection's whole point is to be seen where it lands: the prompt
        // carries an example player through it, beside the summary, so the pitch
        // is shown rather than described.
        if (feature == "projection")
        {
            // The star column takes what is left of the 820 frame after the fixed 330 for the
            // example card.
            layout = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(330)
                },
                ColumnSpacing = 0
            };
            ((Grid)layout).Add(fit, 0);
            ((Grid)layout).Add(new ContentView
            {
                Padding = new Thickness(0, 20, 22, 20),
                Content = ExampleCard()
            }, 1);
        }

        // The 820 width applies only with the example card beside the summary; every other feature
        // uses 470.
        Content = new Border
        {
            WidthRequest = feature == "projection" ? 820 : 470,
            Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.Gold.WithAlpha(0.45f),
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.PanelBackground,
            Content = new VerticalStackLayout
            {
                Spacing = 0,
                Children =
                {
                    new BoxView
                    {
                        // A thin stripe across the top whose gold fades to fully transparent by
                        // 80% of the width.
                        HeightRequest = 3,
                        Background = new LinearGradientBrush
                        {
                            StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                            EndPoint = new Microsoft.Maui.Graphics.Point(1, 0),
                            GradientStops =
                            [
                                new GradientStop(ThemeColors.Gold, 0f),
                                new GradientStop(ThemeColors.Gold.WithAlpha(0f), 0.8f)
                            ]
                        }
                    },
                    layout
                }
            }
        };
    }

    /// <summary>
    /// An example of the projection: name, the current ability beside the
    /// projected one, the attributes as filling bands and the key that explains
    /// them. Made here rather than borrowed, so no runtime data changes hands:
    /// the prompt carries nothing that does not ship with the build.
    /// </summary>
    private static View ExampleCard()
    {
        // Splits a fixed track into three star columns proportional to now, peak minus now, and 20
        // minus peak, so widths read against a scale of 20. For Passing 11 and 16, the columns are
        // 11:5:4, so gold covers a quarter of the track after the first 55%. The example figures
        // keep now at or below peak and peak at or below 20.
        View Bar(int now, int peak)
        {
            // A fixed height of 9 keeps the bar thin whatever height the row gets from its label.
            var bar = new Grid { HeightRequest = 9, VerticalOptions = MauiLayoutOptions.Center };
            // Column 0 gets the accent colour, rounded on the left only.
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(now, MauiGridUnitType.Star)));
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(peak - now, MauiGridUnitType.Star)));
            // The leftover column uses the track colour, rounded on the right, and closes off the
            // bar.
            bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20 - peak, MauiGridUnitType.Star)));
            bar.Add(new BoxView { Color = ThemeColors.AccentLight, CornerRadius = new MauiCornerRadius(4, 0, 4, 0) }, 0);
            bar.Add(new BoxView { Color = ThemeColors.Gold, CornerRadius = new MauiCornerRadius(0, 4, 0, 4) }, 1);
            bar.Add(new BoxView { Color = ThemeColors.RingTrack, CornerRadius = new MauiCornerRadius(0, 4, 0, 4) }, 2);
            return bar;
        }

        // Builds a legend swatch whose colours match the bar segments, so "Today" and "At his
        // peak" read as keys to them.
        View Key(Hex color, string text) => new HorizontalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new BoxView
                {
                    Color = color,
                    WidthRequest = 10,
                    HeightRequest = 10,
                    CornerRadius = 2,
                    VerticalOptions = MauiLayoutOptions.Center
                },
                new Label
                {
                    Text = text,
                    FontSize = 11.5,
                    TextColor = ThemeColors.TextMuted,
                    VerticalOptions = MauiLayoutOptions.Center
                }
            }
        };

        // Four attributes, current and at the peak, in made-up but plausible
        // figures.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(86, MauiGridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(46, MauiGridUnitType.Absolute))
            },
            ColumnSpacing = 10,
            RowSpacing = 9
        };
        (string Name, int Cur, int Peak)[] rows =
        {
            ("Passing", 11, 16), ("Vision", 12, 17),
            ("Technique", 13, 16), ("Acceleration", 14, 15)
        };
        // Each attribute gets its own auto-height row, with name, bar and figures placed in
        // columns 0, 1 and 2 at index i.
        for (var i = 0; i < rows.Length; i++)
        {
            var (name, cur, peak) = rows[i];
            // Rows are added before the children that use them, so every grid.Add lands on an
            // existing row.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(new Label
            {
                Text = name,
                FontSize = 12.5,
                TextColor = ThemeColors.TextPrimary,
                VerticalOptions = MauiLayoutOptions.Center
            }, 0, i);
            // The bar sits in the star column, between the fixed 86 for names and the fixed 46 for
            // figures.
            grid.Add(Bar(cur, peak), 1, i);
            // Two spans keep the current figure in the body colour and the peak figure in gold,
            // matching the bar's segments.
            grid.Add(new Label
            {
                FontFamily = "Mono",
                FontSize = 12,
                HorizontalTextAlignment = MauiTextAlignment.End,
                VerticalOptions = MauiLayoutOptions.Center,
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span { Text = $"{cur} ", TextColor = ThemeColors.TextPrimary },
                        new Span { Text = $"{peak}", TextColor = ThemeColors.Gold }
                    }
                }
            }, 2, i);
        }

        // Name and details take the star column, and the ability pair sits at its natural width on
        // the right.
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = "T. Adeyemi", FontFamily = "InterSemiBold", FontSize = 16, TextColor = ThemeColors.TextHeading },
                new Label { Text = "17 · AM (C) · your U18s", FontSize = 11.5, TextColor = ThemeColors.TextMuted }
            }
        }, 0);
        // The ability pair uses the same two-colour split as the attribute figures: today first,
        // then the peak in gold.
        header.Add(new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 18,
            VerticalOptions = MauiLayoutOptions.Center,
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = "118 ", TextColor = ThemeColors.TextHeading },
                    new Span { Text = "→ 161", TextColor = ThemeColors.Gold }
                }
            }
        }, 1);

        // VerticalOptions Start keeps the card at its own height at the top of its column instead
        // of stretching beside the taller summary.
        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.LineSoft,
            BackgroundColor = ThemeColors.AppBackground,
            Padding = new Thickness(16, 14),
            VerticalOptions = MauiLayoutOptions.Start,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Label { Text = "AN EXAMPLE", Style = (Style)Application.Current!.Resources["EyebrowLabelStyle"] },
                    header, grid,
                    new HorizontalStackLayout
                    {
                        Spacing = 16,
                        Children =
                        {
                            Key(ThemeColors.AccentLight, "Today"),
                            Key(ThemeColors.Gold, "At his peak")
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The badge, drawn: a gold hexagon with a five-pointed star inside.
    /// </summary>
    private sealed class BadgeDrawable : Microsoft.Maui.Graphics.IDrawable
    {
        /// <summary>
        /// Both shapes share one centre and one radius, so the star stays centred in the hexagon at
        /// any size.
        /// </summary>
        public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF dirtyRect)
        {
            var center = new Microsoft.Maui.Graphics.Point(dirtyRect.Center.X, dirtyRect.Center.Y);
            // Taking the smaller half-dimension keeps the shape inside the rectangle. Subtracting
            // 1.5 keeps the 1.5 stroke inside it as well. For 44 by 50 the radius is 22 minus 1.5,
            // giving 20.5.
            var radius = Math.Min(dirtyRect.Width / 2, dirtyRect.Height / 2) - 1.5f;

            var hex = new Microsoft.Maui.Graphics.PathF();
            for (var i = 0; i < 6; i++)
            {
                // Steps of 60 degrees from minus 90 put the first vertex straight above the
                // centre, so the hexagon stands on a point.
                double angle = (60 * i - 90) * (Math.PI / 180);
                var point = new Microsoft.Maui.Graphics.Point(
                    center.X + radius * (float)Math.Cos(angle),
                    center.Y + radius * (float)Math.Sin(angle));
                if (i == 0)
                    hex.MoveTo((float)point.X, (float)point.Y);
                else
                    hex.LineTo((float)point.X, (float)point.Y);
            }
            hex.Close();
            // The faint fill goes on before the stroke, so the gold outline is drawn on top of it.
            canvas.FillColor = ThemeColors.Gold.WithAlpha(0.14f);
            canvas.FillPath(hex);
            canvas.StrokeColor = ThemeColors.Gold;
            canvas.StrokeSize = 1.5f;
            canvas.DrawPath(hex);

            var star = new Microsoft.Maui.Graphics.PathF();
            // With radius 20.5 the outer points sit at about 9.84 from the centre and the inner
            // ones at about 4.43.
            double outer = radius * 0.48;
            double inner = outer * 0.45;
            for (var i = 0; i < 10; i++)
            {
                // Even indices are tips and odd ones are notches. Ten points at 36 degrees apart
                // give five tips, the first pointing straight up.
                double r = i % 2 == 0 ? outer : inner;
                double angle = (36 * i - 90) * (Math.PI / 180);
                var point = new Microsoft.Maui.Graphics.Point(
                    center.X + (float)(r * Math.Cos(angle)),
                    center.Y + (float)(r * Math.Sin(angle)));
                if (i == 0)
                    star.MoveTo((float)point.X, (float)point.Y);
                else
                    star.LineTo((float)point.X, (float)point.Y);
            }
            star.Close();
            // The star is only filled, not stroked.
            canvas.FillColor = ThemeColors.Gold;
            canvas.FillPath(star);
        }
    }

    /// <summary>Completes when the prompt closes; true if the pass is held after all.</summary>
    public Task<bool> Result => _result.Task;

    /// <summary>
    /// Only writes a note. The prompt stays open so the user can return and confirm.
    /// </summary>
    private void OpenAccountSite()
    {
        // The note depends only on whether OpenAccountPage reports success.
        Say(_signIn.OpenAccountPage()
            ? "The account site is open in your browser. Once you have bought the pass, press I have the pass."
            : "Could not open your browser.");
    }

    /// <summary>
    /// Checks the account: signs in first when there is no key yet, refreshes,
    /// and lets the prompt go if the pass is there.
    /// </summary>
    private async Task HaveItAsync()
    {
        // Disabled so a second press cannot start a parallel check while this one is running.
        _haveIt.IsEnabled = false;
        try
        {
            // Sign-in only runs when there is no session yet. A signed-in user goes straight to
            // the refresh below.
            if (!_entitlements.IsSignedIn)
            {
                // The note is shown before waiting, since SignInAsync may not return until the
                // user finishes in the browser.
                Say("Your browser has opened the account site. Sign in there and confirm, then come back here. " +
                    "Closed the tab? Press I have the pass again.");
                // Re-enabled during the wait so the user can press again after closing the browser
                // tab, as the note says.
                _haveIt.IsEnabled = true;
                var signIn = await _signIn.SignInAsync();
                // When the result reports Replaced, this call returns without writing a note.
                if (signIn.Replaced)
                    return;
                if (!signIn.SignedIn)
                {
                    // A failed sign-in shows its own message and skips the refresh.
                    Say(signIn.Message);
                    return;
                }
            }

            // Refreshes first, then asks Has. A successful purchase closes the prompt, and Closed
            // then resolves Result to true. Otherwise the note chooses between a lapsed pass, a
            // signed-in account without the pass, and any other state, each followed by the
            // refresh message.
            var message = await _entitlements.RefreshAsync();
            if (_entitlements.Has(_feature))
                await CloseAsync();
            else if (_entitlements.PassLapsed)
                Say(message + " Get the pass again on the account site, then press I have the pass again.");
            else if (_entitlements.IsSignedIn && _entitlements.Current is not null)
                Say(message + " Get the pass, then press I have the pass again.");
            else
                Say(message + " Press I have the pass to try again.");
        }
        catch (Exception ex)
        {
            // Any failure in sign-in or refresh ends up here as a note, and the prompt stays open.
            Say("Could not reach the account: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns after sign-in, so the button never
            // stays disabled.
            _haveIt.IsEnabled = true;
        }
    }

    /// <summary>
    /// Makes the note visible on its first use and replaces its text every time.
    /// </summary>
    private void Say(string text)
    {
        _note.Text = text;
        _note.IsVisible = true;
    }
}
