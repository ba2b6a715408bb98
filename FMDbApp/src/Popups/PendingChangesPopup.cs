/*
 * A popup that walks the user through writing app-side changes into the save, swapping the content
 * of one bordered frame between four views: the pending list, a confirmation, a progress view and
 * a result report. The list comes from the pending-changes service and is rebuilt from it every
 * time it is shown, so a discard or a return from the confirmation shows current state. Syncing
 * goes from the list to the confirmation, then into the writer, whose progress messages update a
 * status label until a report is shown. While a write runs, a flag blocks a second write, closing
 * and tapping outside.
 */
using CommunityToolkit.Maui.Views;
using FMDbApp.Controls;
using FMDbApp.Services;

namespace FMDbApp.Popups;

/// <summary>
/// The unsaved changes button: what the app holds that the save file does not, who holds
/// what, and the one thing that puts all of it right at once by writing it into the save.
/// </summary>
public sealed class PendingChangesPopup : Popup
{
    readonly PendingSaveChanges _pending;
    readonly SaveChangeWriter _writer;
    readonly PlayerDatabaseService _database;
    /// <summary>
    /// The only container the views draw into; each view builds a fresh layout and replaces this
    /// frame's Content rather than changing the old one.
    /// </summary>
    readonly Border _frame;
    /// <summary>
    /// True only while WriteAsync is waiting on the writer; both WriteAsync and the Close button
    /// check it.
    /// </summary>
    bool _writing;

    public PendingChangesPopup(
        PendingSaveChanges pending, SaveChangeWriter writer, PlayerDatabaseService database)
    {
        _pending = pending;
        _writer = writer;
        _database = database;
        // Tapping outside may close the popup except during a write, when WriteAsync turns this
        // off and its finally block turns it back on.
        CanBeDismissedByTappingOutsideOfPopup = true;

        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        _frame = new Border
        {
            Padding = 18,
            WidthRequest = 540,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Application.Current!.Resources["PanelBorder"],
            BackgroundColor = (Color)Application.Current.Resources["PanelBackground"]
        };
        Content = _frame;

        ShowList();
    }

    /// <summary>
    /// When no save is available, every view shows this fixed text in place of the database's
    /// label.
    /// </summary>
    string SaveLabel => _database.IsAvailable ? _database.SaveLabel : "No save loaded";

    void ShowList()
    {
        // Read again on each call, so after a discard the redrawn list no longer has the discarded
        // group.
        var groups = _pending.Describe();
        var stack = new VerticalStackLayout { Spacing = 14 };
        stack.Add(Title("Sync to FM"));
        stack.Add(Muted(SaveLabel));

        // With no groups, this note is the only body text, and the sync button further down is
        // disabled.
        if (groups.Count == 0)
        {
            stack.Add(Note(
                "Nothing is waiting. Changes made in the app — your player and staff shortlists " +
                "and your manager — wait here until you sync them, so a save Football Manager " +
                "has open is never changed underneath it."));
        }

        foreach (var group in groups)
        {
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.Add(new Label
            {
                Text = group.Title,
                FontSize = 12.5,
                FontAttributes = FontAttributes.Bold,
                TextColor = ThemeColors.TextPrimary,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);

            var discard = new Button { Text = "Discard" };
            discard.Style = (Style)Application.Current!.Resources["SmallButtonStyle"];
            ToolTipProperties.SetText(discard, "Forget these changes; nothing of them is written");
            // Taken out of the group so that this button's handler discards exactly the part it
            // was drawn for.
            var part = group.Part;
            // The list is redrawn straight after the discard so the group disappears and the sync
            // button's enabled state is worked out again.
            discard.Clicked += (_, _) => { _pending.Discard(part); ShowList(); };
            header.Add(discard, 1, 0);

            var lines = new VerticalStackLayout { Spacing = 3 };
            foreach (var line in group.Lines)
                lines.Add(Line("•  " + line));
            // A group with an empty note adds no muted line under its bullets.
            if (group.Note.Length > 0)
                lines.Add(Muted(group.Note));

            var box = new VerticalStackLayout { Spacing = 6 };
            box.Children.Add(header);
            box.Children.Add(lines);
            stack.Add(box);
        }

        var write = new Button { Text = "Sync to FM" };
        write.Style = (Style)Application.Current!.Resources["PrimaryActionButtonStyle"];
        // Both conditions are needed: for example, two pending groups with no save loaded still
        // leave the button disabled.
        write.IsEnabled = groups.Count > 0 && _database.IsAvailable;
        // Nothing is written from here; the button only moves on to the confirmation view.
        write.Clicked += (_, _) => ShowConfirm();
        stack.Add(Buttons(write, CloseButton()));

        _frame.Content = stack;
    }

    void ShowConfirm()
    {
        var stack = new VerticalStackLayout { Spacing = 14 };
        stack.Add(Title("Before you sync"));
        stack.Add(Muted(SaveLabel));

        var warning = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Stroke = ThemeColors.Amber.WithAlpha(0.45f),
            BackgroundColor = ThemeColors.Amber.WithAlpha(0.1f)
        };
        // The numbered steps are read-only text; nothing in this view checks that the user has
        // really saved in the game.
        warning.Content = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                Step("1", "Save your game in Football Manager first. Anything you have " +
                          "done in the game since it last saved is lost when you reload."),
                Step("2", "Sync. If the app has not loaded that save yet it does so first, " +
                          "so the changes go into it. The save as Football Manager last wrote " +
                          "it is copied aside, so it can be put back."),
                Step("3", "Load the save in Football Manager straight away. If it asks " +
                          "whether to save before loading, choose No — saving would write " +
                          "over these changes.")
            }
        };
        stack.Add(warning);

        var write = new Button { Text = "I've saved in FM — sync now" };
        write.Style = (Style)Application.Current!.Resources["PrimaryActionButtonStyle"];
        // The handler awaits the write; a second tap while it runs returns at once because of the
        // _writing check.
        write.Clicked += async (_, _) => await WriteAsync();

        var back = new Button { Text = "Back" };
        back.Style = (Style)Application.Current.Resources["SecondaryToggleButtonStyle"];
        // Back rebuilds the list from the service rather than showing the earlier layout.
        back.Clicked += (_, _) => ShowList();

        stack.Add(Buttons(write, back));
        _frame.Content = stack;
    }

    async Task WriteAsync()
    {
        // Refuses to start a second write while one is running.
        if (_writing)
            return;
        _writing = true;
        CanBeDismissedByTappingOutsideOfPopup = false;

        var status = Note("Writing your changes into the save…");
        var stack = new VerticalStackLayout { Spacing = 14 };
        stack.Add(Title("Syncing to FM"));
        stack.Add(Muted(SaveLabel));

        var spinner = new ActivityIndicator { IsRunning = true, WidthRequest = 18, HeightRequest = 18 };
        spinner.Color = ThemeColors.Amber;
        stack.Children.Add(new HorizontalStackLayout { Spacing = 10, Children = { spinner, status } });
        _frame.Content = stack;

        SaveWriteReport report;
        try
        {
            // The Progress object is created on the UI thread, so each message the writer reports
            // is posted back there to set the status label.
            report = await _writer.WriteAsync(new Progress<string>(message => status.Text = message));
        }
        catch (Exception ex)
        {
            // Any exception becomes a one-line report marked failed, with no backup path, so the
            // result view still appears, shows the message in the danger colour and adds no backup
            // note.
            report = new SaveWriteReport(SaveLabel,
                [new SaveWriteLine("Save", "Nothing more was written: " + ex.Message, true)], null);
        }
        finally
        {
            // Done in finally so the popup can be closed again whether the write succeeded or
            // threw.
            _writing = false;
            CanBeDismissedByTappingOutsideOfPopup = true;
        }

        ShowResult(report);
    }

    void ShowResult(SaveWriteReport report)
    {
        var stack = new VerticalStackLayout { Spacing = 14 };
        // The heading is chosen from the report's AnyFailed flag; each line is coloured by its own
        // Failed flag below.
        stack.Add(Title(report.AnyFailed ? "Synced, with problems" : "Synced to FM"));
        stack.Add(Muted(SaveLabel));

        foreach (var line in report.Lines)
        {
            stack.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label
                    {
                        Text = line.Part,
                        FontSize = 12.5,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = line.Failed ? ThemeColors.Danger : ThemeColors.TextPrimary
                    },
                    new Label
                    {
                        Text = line.Text,
                        FontSize = 12,
                        TextColor = line.Failed ? ThemeColors.Danger : ThemeColors.TextPrimary,
                        LineBreakMode = LineBreakMode.WordWrap
                    }
                }
            });
        }

        // The pattern matches only a non-null, non-empty path; the null that the exception path
        // gives skips this note.
        if (report.BackupPath is { Length: > 0 })
            stack.Add(Muted("The save as Football Manager last wrote it is kept at " +
                            report.BackupPath + "."));

        stack.Add(Note("Now load the save in Football Manager. If it asks whether to save first, " +
                       "choose No."));

        stack.Add(Buttons(CloseButton()));
        _frame.Content = stack;
    }

    Button CloseButton()
    {
        var close = new Button { Text = "Close" };
        close.Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"];
        close.Clicked += async (_, _) =>
        {
            // Clicks are ignored while a write is running, so the popup cannot be closed part-way
            // through.
            if (_writing)
                return;
            await CloseAsync();
        };
        return close;
    }

    /// <summary>
    /// Lays out any number of views in one row with 10 units between them, in the order given.
    /// </summary>
    static HorizontalStackLayout Buttons(params View[] buttons)
    {
        var row = new HorizontalStackLayout { Spacing = 10 };
        foreach (var button in buttons)
            row.Add(button);
        return row;
    }

    static Label Title(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current!.Resources["SubHeadline"]
    };

    static Label Line(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextColor = ThemeColors.TextPrimary,
        LineBreakMode = LineBreakMode.WordWrap
    };

    static Label Note(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextColor = ThemeColors.TextPrimary,
        LineBreakMode = LineBreakMode.WordWrap
    };

    static Label Muted(string text) => new()
    {
        Text = text,
        FontSize = 11.5,
        TextColor = ThemeColors.TextMuted,
        LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>
    /// Builds one numbered step: a fixed 18-unit column holds the amber number and the remaining
    /// width holds the wrapping text.
    /// </summary>
    static Grid Step(string number, string text)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(18)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new Label
        {
            Text = number,
            FontSize = 12.5,
            FontAttributes = FontAttributes.Bold,
            TextColor = ThemeColors.Amber
        }, 0, 0);
        grid.Add(new Label
        {
            Text = text,
            FontSize = 12.5,
            TextColor = ThemeColors.TextPrimary,
            LineBreakMode = LineBreakMode.WordWrap
        }, 1, 0);
        return grid;
    }
}
