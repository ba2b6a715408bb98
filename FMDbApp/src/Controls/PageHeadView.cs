/*
 * Builds a page header: an app mark, a title label and a right-aligned row of action controls,
 * with a gradient rule beneath them. The child controls are created once in the constructor, and
 * the three bindable properties only update them through change callbacks: Title goes into the
 * label, SaveName into the save pill, and Actions into a host view. The divider after the page's
 * own buttons is shown only while Actions holds a view. Because Actions is the content property, a
 * view nested inside the header in markup becomes the page's buttons.
 */
namespace FMDbApp.Controls;

[ContentProperty(nameof(Actions))]
public sealed class PageHeadView : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(PageHeadView), string.Empty,
            propertyChanged: OnTitleChanged);

    public static readonly BindableProperty SaveNameProperty =
        BindableProperty.Create(nameof(SaveName), typeof(string), typeof(PageHeadView), string.Empty,
            propertyChanged: OnSaveNameChanged);

    /// <summary>
    /// No default value is given, so Actions starts as null, which matches the divider starting
    /// hidden.
    /// </summary>
    public static readonly BindableProperty ActionsProperty =
        BindableProperty.Create(nameof(Actions), typeof(View), typeof(PageHeadView),
            propertyChanged: OnActionsChanged);

    private readonly Label _titleLabel;
    private readonly ContentView _actionsHost;
    private readonly SavePillView _savePill;
    /// <summary>
    /// A thin vertical divider between the page's own buttons and the pills shared by every page.
    /// </summary>
    private readonly BoxView _actionsRule;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SaveName
    {
        get => (string)GetValue(SaveNameProperty);
        set => SetValue(SaveNameProperty, value);
    }

    public View? Actions
    {
        get => (View?)GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public PageHeadView()
    {
        _titleLabel = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 26,
            TextColor = ThemeColors.TextHeading,
            VerticalOptions = LayoutOptions.Center,
        };

        _actionsHost = new ContentView
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };

        _savePill = new SavePillView();
        _actionsRule = new BoxView
        {
            WidthRequest = 1,
            HeightRequest = 22,
            Color = ThemeColors.Line,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
        };

        // Left to right: the page's own buttons, the divider, then the pending-changes, save,
        // app-update and setup pills that every page shows (the update pill only while one waits).
        var actions = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                _actionsHost,
                _actionsRule,
                new PendingChangesPillView(),
                _savePill,
                new UpdateReadyButtonView(),
                new PluginSetupButtonView(),
            }
        };

        // The middle Star column takes whatever width the mark and the actions leave, so a long
        // title is squeezed rather than the actions row.
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 15,
        };
        head.Add(new AppMarkView { VerticalOptions = LayoutOptions.Center }, 0, 0);
        head.Add(_titleLabel, 1, 0);
        head.Add(actions, 2, 0);

        // A one-pixel horizontal line that starts in Danger at the left edge and fades to 55%
        // alpha by 6% of its width. It then blends to LineSoft by 22% and stays LineSoft from
        // there to the right edge.
        var rule = new BoxView
        {
            HeightRequest = 1,
            Margin = new Thickness(0, 16, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(ThemeColors.Danger,                           0f),
                    new GradientStop(ThemeColors.Danger.WithAlpha(0.55f),          0.06f),
                    new GradientStop(ThemeColors.LineSoft,                         0.22f),
                },
            },
        };

        Margin = new Thickness(0, 0, 0, 12);
        Content = new VerticalStackLayout
        {
            Children = { head, rule },
        };
    }

    private static void OnTitleChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is PageHeadView view)
        {
            // Reads the property rather than newValue, and falls back to empty so that an explicit
            // null clears the label.
            view._titleLabel.Text = view.Title ?? string.Empty;
        }
    }

    private static void OnSaveNameChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is PageHeadView view)
        {
            // A null or non-string value becomes an empty name rather than being passed to the
            // pill.
            view._savePill.SaveName = newValue as string ?? string.Empty;
        }
    }

    private static void OnActionsChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is PageHeadView view)
        {
            view._actionsHost.Content = newValue as View;
            // The divider appears only when there is a page button to separate from the shared
            // pills, so setting Actions back to null hides it again.
            view._actionsRule.IsVisible = newValue is not null;
        }
    }
}
