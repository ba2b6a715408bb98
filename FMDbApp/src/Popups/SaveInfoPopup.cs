/*
 * Builds a centred popup about the loaded save and its database: a title, the managed club, a
 * status line, a grid of facts, a table of season coverage, and a panel that follows a running
 * save update. The constructor lays everything out at once and starts the season read without
 * awaiting it, so LoadSeasonsAsync later swaps a placeholder note for the table. Result completes
 * when the popup closes, with true only when the primary button closed it. The update subscription
 * is dropped on close.
 */
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Import;
using FMDbApp.Controls;
using FMDbApp.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

public sealed class SaveInfoPopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Completed from the Closed handler; TrySetResult means a second completion attempt is ignored
    /// instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();
    /// <summary>
    /// Set only by the primary button just before it closes the popup; closing by the Close button
    /// or by tapping outside leaves it false.
    /// </summary>
    private bool _changeSave;

    public Task<bool> Result => _result.Task;

    /// <summary>
    /// saves is optional: without it the update panel is still built and placed in the layout, but
    /// nothing ever makes it visible.
    /// </summary>
    public SaveInfoPopup(PlayerDatabaseService database, SaveWatchService? saves = null)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // An unavailable database or a missing key both give an empty string, which hides the club
        // label further down.
        var managedClub = database.IsAvailable && database.ReadMeta().TryGetValue("SaveManagedClub", out var club) ? club : "";

        var facts = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 14,
            RowSpacing = 6
        };

        VerticalStackLayout seasons;
        Button toggle, close;
        View panel;

        void Fact(string name, string value)
        {
            // The row index is the row count taken before the definition is added, so the first
            // call fills row 0, the second row 1, and so on.
            var row = facts.RowDefinitions.Count;
            facts.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            facts.Add(new Label { Text = name, FontSize = 12, TextColor = ThemeColors.TextMuted }, 0, row);
            // Middle truncation keeps both the start and the end of a long path readable.
            facts.Add(new Label { Text = value, FontFamily = "Mono", FontSize = 11.5, TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.MiddleTruncation }, 1, row);
        }

        if (database.IsAvailable)
        {
            Fact("Game", FmInstall.ActiveGame.ShortName);
            Fact("In-game date", database.SaveGameDate?.ToString("d MMM yyyy") ?? "unknown");
            Fact("Players", database.PlayerCount.ToString("N0"));
            // An empty SavePath skips both save rows; the "Saved" time appears only while the file
            // exists on disk.
            if (database.SavePath.Length > 0)
            {
                Fact("Save file", database.SavePath);
                if (File.Exists(database.SavePath))
                    Fact("Saved", WhenAgo(File.GetLastWriteTime(database.SavePath)));
            }
            Fact("Database", database.DatabasePath);
            if (File.Exists(database.DatabasePath))
                Fact("Built", WhenAgo(File.GetLastWriteTime(database.DatabasePath)));
        }

        seasons = new VerticalStackLayout { Spacing = 6 };
        if (database.IsAvailable)
        {
            seasons.Add(new Label { Text = "Seasons in this save", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = ThemeColors.TextPrimary });
            // The placeholder is handed to the loader so it can remove exactly this label once the
            // read ends.
            var waiting = Note("Reading the seasons…");
            seasons.Add(waiting);
            // Not awaited, so the popup shows at once; LoadSeasonsAsync catches the read's
            // exceptions and reports them as a note.
            _ = LoadSeasonsAsync(database, seasons, waiting);
        }

        toggle = new Button { Text = database.IsAvailable ? "Change save" : "Load a save", Style = (Style)Application.Current!.Resources["PrimaryActionButtonStyle"] };
        // The flag has to be set before CloseAsync, because closing raises Closed, which reads it
        // to complete Result.
        toggle.Clicked += async (_, _) => { _changeSave = true; await CloseAsync(); };
        close = new Button { Text = "Close", Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"] };
        close.Clicked += async (_, _) => await CloseAsync();

        // The updater's panel stays hidden until the updater reports something.
        panel = UpdatePanel(saves);

        Closed += (_, _) => _result.TrySetResult(_changeSave);

        Content = new Border
        {
            Padding = 18,
            WidthRequest = 520,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = (Color)Application.Current!.Resources["PanelBorder"],
            BackgroundColor = (Color)Application.Current!.Resources["PanelBackground"],
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new Label { Text = database.IsAvailable ? database.SaveLabel : "No save loaded", Style = (Style)Application.Current!.Resources["SubHeadline"] },
                    new Label
                    {
                        Text = managedClub,
                        FontSize = 12.5,
                        TextColor = ThemeColors.TextPrimary,
                        IsVisible = managedClub.Length > 0
                    },
                    new Label { Text = database.StatusLine, FontSize = 12, TextColor = database.IsAvailable ? ThemeColors.Green : ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap },
                    panel,
                    facts,
                    seasons,
                    new HorizontalStackLayout { Spacing = 10, Children = { toggle, close } }
                }
            }
        };
    }

    /// <summary>
    /// Builds a hidden bordered panel of title, progress bar and detail text and, when a service is
    /// given, connects it to the service's reports so the first report reveals it.
    /// </summary>
    private View UpdatePanel(SaveWatchService? saves)
    {
        var title = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = ThemeColors.TextPrimary };
        var detail = new Label { FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap };
        var bar = new ProgressBar { ProgressColor = ThemeColors.Green, HeightRequest = 6 };

        var panel = new Border
        {
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Stroke = ThemeColors.Green.WithAlpha(0.35f),
            BackgroundColor = ThemeColors.Green.WithAlpha(0.08f),
            IsVisible = false,
            Content = new VerticalStackLayout { Spacing = 6, Children = { title, bar, detail } }
        };

        if (saves is null)
            return panel;

        // The bar is not allowed to move backwards; a late report must not drag it back.
        double shown = 0;

        // Every non-null notice shows the panel and replaces the detail text; the stage decides
        // the title and the bar. Started resets shown to 0 so a new run can begin from an empty
        // bar.
        void Apply(SaveUpdateNotice notice)
        {
            if (notice is null)
                return;

            panel.IsVisible = true;
            detail.Text = notice.Detail;

            switch (notice.Stage)
            {
                case SaveUpdateStage.Started:
                    title.Text = notice.FromPass ? "Projecting with your pass" : "Updating from your save";
                    shown = 0;
                    bar.IsVisible = true;
                    bar.Progress = 0;
                    break;

                case SaveUpdateStage.Working:
                    title.Text = notice.FromPass ? "Projecting with your pass" : "Updating from your save";
                    bar.IsVisible = true;
                    // Only a larger fraction moves the bar. With shown at 0.6, a report of 0.4 is
                    // ignored, while 1.3 passes the check and is clamped to 1. A null fraction
                    // leaves the bar where it is.
                    if (notice.Fraction is { } fraction && fraction > shown)
                    {
                        shown = Math.Clamp(fraction, 0, 1);
                        bar.Progress = shown;
                    }
                    break;

                case SaveUpdateStage.Finished:
                    title.Text = "Updated. Reopen this to see the new figures.";
                    // Finished pins the bar at full whatever the last reported fraction was.
                    bar.Progress = 1;
                    break;

                case SaveUpdateStage.Failed:
                    title.Text = "The update failed";
                    bar.IsVisible = false;
                    break;
            }
        }

        // Reports may arrive on worker threads and the panel lives on the UI thread.
        void OnUpdate(SaveUpdateNotice notice) =>
            MainThread.BeginInvokeOnMainThread(() => Apply(notice));

        // Asked of the service: an update already under way may have reported before this
        // could subscribe.
        if (saves.CurrentNotice is { Stage: SaveUpdateStage.Started or SaveUpdateStage.Working } current)
            Apply(current);

        // Handlers run through OnUpdate, so every report is marshalled to the main thread before
        // it touches the labels.
        saves.UpdateNoticed += OnUpdate;
        // Removing the handler on close stops the service from calling into this popup's controls
        // after it is gone.
        Closed += (_, _) => saves.UpdateNoticed -= OnUpdate;

        return panel;
    }

    /// Each season, and what the save holds for it, so an old season can be seen at a
    /// glance instead of by running a query.
    private static async Task LoadSeasonsAsync(PlayerDatabaseService database, VerticalStackLayout seasons, Label waiting)
    {
        IReadOnlyList<SeasonCoverageDto>? coverage;
        try
        {
            // The query runs on a thread-pool thread; after the await, the method continues on the
            // caller's synchronization context to change the layout.
            coverage = await Task.Run(() => database.Read(q => q.ReadSeasonCoverage()));
        }
        catch (Exception)
        {
            // Any exception is turned into null, which is shown as a "could not be read" note
            // instead of being raised.
            coverage = null;
        }

        // The placeholder is removed in all three outcomes: a failed read, an empty list and a
        // filled table.
        seasons.Remove(waiting);

        if (coverage is null)
        {
            seasons.Add(Note("The seasons could not be read."));
            return;
        }
        if (coverage.Count == 0)
        {
            seasons.Add(Note("No season has been recorded yet. Stats and attribute snapshots are taken from each save the app reads."));
            return;
        }

        // The season name takes the remaining width, and the two tick columns get fixed widths of
        // 70 and 140 so the ticks line up under their headers.
        var table = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(70)),
                new ColumnDefinition(new GridLength(140))
            },
            ColumnSpacing = 14,
            RowSpacing = 4
        };

        void Cell(View view, int column, int row) => table.Add(view, column, row);

        table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Cell(Head("Season"), 0, 0);
        Cell(Head("Stats", "Every player's detailed statistics for the season, on the Stats page"), 1, 0);
        Cell(Head("Attribute snapshots", "Every player's attributes as they stood that season, on his page's history"), 2, 0);

        for (var i = 0; i < coverage.Count; i++)
        {
            var season = coverage[i];
            // Row 0 holds the headers, so entry i goes in row i + 1. Only the first entry is
            // marked current, which relies on the coverage list putting the current season first.
            var row = i + 1;
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Cell(new Label
            {
                Text = i == 0 ? $"{season.Season} (current)" : season.Season,
                FontFamily = "Mono",
                FontSize = 11.5,
                TextColor = ThemeColors.TextPrimary
            }, 0, row);

            Cell(Tick(season.StatPlayers, "detailed stats"), 1, row);
            Cell(Tick(season.AttributePlayers, "an attribute snapshot"), 2, row);
        }

        seasons.Add(table);
    }

    /// <summary>
    /// The tooltip is attached only when one is given, so the Season header has none.
    /// </summary>
    private static Label Head(string text, string? tooltip = null)
    {
        var label = new Label { Text = text, FontSize = 11, TextColor = ThemeColors.TextMuted };
        if (tooltip is not null)
            ToolTipProperties.SetText(label, tooltip);
        return label;
    }

    /// <summary>
    /// Any positive count gives a green tick and zero a muted dash. The tooltip carries the count
    /// in the culture's grouped format, for example 1234 players gives "1,234 players have detailed
    /// stats for this season" under an English culture.
    /// </summary>
    private static Label Tick(int players, string what)
    {
        var tick = new Label
        {
            Text = players > 0 ? "✓" : "–",
            FontSize = 12,
            TextColor = players > 0 ? ThemeColors.Green : ThemeColors.TextMuted
        };
        ToolTipProperties.SetText(tick, players > 0 ? $"{players:N0} players have {what} for this season" : $"No player has {what} for this season");
        return tick;
    }

    /// <summary>
    /// Notes wrap, so the longer empty-season message stays inside the 520-wide panel.
    /// </summary>
    private static Label Note(string text) =>
        new() { Text = text, FontSize = 12, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap };

    /// <summary>
    /// Same-day times read "today 14:05"; any other day gets the full date and time.
    /// </summary>
    private static string When(DateTime local)
    {
        return local.Date == DateTime.Today
            ? $"today {local:HH:mm}"
            : $"{local:d MMM yyyy HH:mm}";
    }

    private static string WhenAgo(DateTime local)
    {
        // The age is truncated into buckets: under a minute is "just now", under an hour is whole
        // minutes, under 48 hours is whole hours, and longer is whole days. For example, 90
        // minutes gives "1 h ago" and 50 hours gives "2 days ago". A timestamp in the future gives
        // a negative age, which falls in the first bucket.
        var age = DateTime.Now - local;
        var ago = age < TimeSpan.FromMinutes(1) ? "just now"
            : age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes} min ago"
            : age < TimeSpan.FromHours(48) ? $"{(int)age.TotalHours} h ago"
            : $"{(int)age.TotalDays} days ago";
        return When(local) + " (" + ago + ")";
    }
}
