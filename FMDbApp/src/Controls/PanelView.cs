/*
 * Builds one fixed tree of views in the constructor and afterwards only updates those views from
 * bindable-property callbacks; nothing is rebuilt. HeaderText and StepText share a single callback
 * that recomputes the whole header from both current values, so badge and header visibility come
 * out the same whichever is set first. Tools and body content are handed to two ContentView hosts.
 * The thin rule between header and body follows the header's visibility through a PropertyChanged
 * subscription rather than a callback of its own.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Uniform panel chrome: a rounded bordered surface with an uppercase header bar (title
/// left, optional tool buttons right) over a padded body, separated by one 1px rule.
/// The header renders only while it has a title or a step number, with the step number
/// as a small accent-bordered badge left of the title. Colours and spacing come from the
/// shared ThemeColors tokens.
/// </summary>
[ContentProperty(nameof(PanelContent))]
public sealed class PanelView : ContentView
{
    public static readonly BindableProperty HeaderTextProperty =
        BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PanelView), string.Empty,
            propertyChanged: OnHeaderChanged);

    public static readonly BindableProperty StepTextProperty =
        BindableProperty.Create(nameof(StepText), typeof(string), typeof(PanelView), string.Empty,
            propertyChanged: OnHeaderChanged);

    /// <summary>
    /// A null value passes straight through to the tools host, leaving the right side of the header
    /// empty.
    /// </summary>
    public static readonly BindableProperty HeaderToolsProperty =
        BindableProperty.Create(nameof(HeaderTools), typeof(View), typeof(PanelView), null,
            propertyChanged: OnToolsChanged);

    /// <summary>Taller header bands are still the same panel family.</summary>
    public static readonly BindableProperty HeaderMinHeightProperty =
        BindableProperty.Create(nameof(HeaderMinHeight), typeof(double), typeof(PanelView), -1.0,
            propertyChanged: (bindable, _, value) =>
                ((PanelView)bindable)._headerRow.MinimumHeightRequest = (double)value);

    /// <summary>A narrower inset for panels carrying full-bleed content (image/table).</summary>
    public static readonly BindableProperty BodyPaddingProperty =
        BindableProperty.Create(nameof(BodyPadding), typeof(Thickness), typeof(PanelView), new Thickness(14),
            propertyChanged: OnBodyPaddingChanged);

    // The existing call shape: content nests inside <fm:PanelView HeaderText=…>.
    public static readonly BindableProperty PanelContentProperty =
        BindableProperty.Create(nameof(PanelContent), typeof(View), typeof(PanelView), null,
            propertyChanged: OnBodyChanged);

    /// <summary>
    /// Built once in the constructor and kept as fields so the static callbacks can reach the inner
    /// views through the bindable instance.
    /// </summary>
    private readonly Border _outer;
    private readonly Border _header;
    private readonly Border _stepBadge;
    private readonly Label _stepLabel;
    private readonly Label _titleLabel;
    private readonly ContentView _toolsHost;
    private readonly ContentView _bodyHost;
    /// <summary>
    /// Kept so HeaderMinHeight can set the header band's minimum height; the default -1 is passed
    /// through to MinimumHeightRequest unchanged.
    /// </summary>
    private readonly Grid _headerRow;

    public string HeaderText
    {
        get => (string)GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }
    public string StepText
    {
        get => (string)GetValue(StepTextProperty);
        set => SetValue(StepTextProperty, value);
    }
    public View HeaderTools
    {
        get => (View)GetValue(HeaderToolsProperty);
        set => SetValue(HeaderToolsProperty, value);
    }
    public double HeaderMinHeight
    {
        get => (double)GetValue(HeaderMinHeightProperty);
        set => SetValue(HeaderMinHeightProperty, value);
    }
    public View PanelContent
    {
        get => (View)GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }
    public Thickness BodyPadding
    {
        get => (Thickness)GetValue(BodyPaddingProperty);
        set => SetValue(BodyPaddingProperty, value);
    }

    public PanelView()
    {
        _stepLabel = new Label
        {
            FontFamily = "Mono",
            FontSize = 9.5,
            TextColor = ThemeColors.AccentLight,
            VerticalTextAlignment = TextAlignment.Center
        };
        _stepBadge = new Border
        {
            BackgroundColor = Colors.Transparent,
            Stroke = ThemeColors.AccentEdge,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 5 },
            Padding = new Thickness(5, 1),
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
            Content = _stepLabel
        };
        _titleLabel = new Label
        {
            FontFamily = "Mono",
            FontSize = 9.5,
            CharacterSpacing = 1.5,
            TextColor = ThemeColors.TextMoreMuted,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        _toolsHost = new ContentView
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };
        // Columns are badge, title, tools; the star column takes the remaining width and the tools
        // host's End alignment pushes the tools to the right edge.
        _headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Center
        };
        _headerRow.Add(_stepBadge, 0);
        _headerRow.Add(_titleLabel, 1);
        _headerRow.Add(_toolsHost, 2);
        // Starts hidden to match the empty HeaderText and StepText defaults, because
        // property-changed callbacks do not run for default values.
        _header = new Border
        {
            BackgroundColor = ThemeColors.Surface2,
            Stroke = ThemeColors.LineSoft,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            Padding = new Thickness(14, 9),
            IsVisible = false,
            Content = _headerRow
        };
        // A local rather than a field: only the handler below touches it, keeping it shown exactly
        // while the header is shown.
        var headerRule = new BoxView
        {
            HeightRequest = 1,
            Color = ThemeColors.LineSoft,
            IsVisible = false
        };
        // Only IsVisible changes are mirrored onto the rule; other header property changes are
        // ignored.
        _header.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsVisible))
                headerRule.IsVisible = _header.IsVisible;
        };
        // Reads the BodyPadding default (14 on every side) here, because OnBodyPaddingChanged only
        // runs once a different value is set.
        _bodyHost = new ContentView { Padding = BodyPadding };
        // The stroke gradient runs top to bottom in relative coordinates, blending from LineTop at
        // the top edge to LineSoft by 32% of the height and staying LineSoft below. Padding 0 lets
        // the header band reach the border's edges.
        _outer = new Border
        {
            BackgroundColor = ThemeColors.Surface,
            Stroke = new LinearGradientBrush
            {
                StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                EndPoint = new Microsoft.Maui.Graphics.Point(0, 1),
                GradientStops =
                {
                    new GradientStop(ThemeColors.LineTop, 0f),
                    new GradientStop(ThemeColors.LineSoft, 0.32f)
                }
            },
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = 0,
            Content = new VerticalStackLayout { Children = { _header, headerRule, _bodyHost } }
        };
        Content = _outer;
    }

    /// <summary>
    /// Reads both properties from the view instead of using newValue, so one handler serves both.
    /// Example: HeaderText "squad" with StepText "" shows SQUAD with no badge; HeaderText "" with
    /// StepText "2" shows a header holding only the badge; both empty hide the header and, through
    /// it, the rule.
    /// </summary>
    private static void OnHeaderChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PanelView view)
            return;
        // Null is treated as empty so the Length checks and ToUpperInvariant below do not throw.
        var title = view.HeaderText ?? string.Empty;
        var step = view.StepText ?? string.Empty;
        // Invariant culture keeps the uppercasing the same on every device locale.
        view._titleLabel.Text = title.ToUpperInvariant();
        view._stepLabel.Text = step;
        view._stepBadge.IsVisible = step.Length > 0;
        view._header.IsVisible = title.Length > 0 || step.Length > 0;
    }

    /// <summary>
    /// Replaces the hosted view; setting null removes any tools.
    /// </summary>
    private static void OnToolsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is PanelView view)
            view._toolsHost.Content = (View)newValue;
    }

    /// <summary>
    /// The content takes its inset from the host's padding, so BodyPadding can change without
    /// touching the content itself.
    /// </summary>
    private static void OnBodyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is PanelView view)
            view._bodyHost.Content = (View)newValue;
    }

    /// <summary>
    /// The type test on newValue skips the update for anything that is not a Thickness.
    /// </summary>
    private static void OnBodyPaddingChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is PanelView view && newValue is Thickness padding)
            view._bodyHost.Padding = padding;
    }
}
