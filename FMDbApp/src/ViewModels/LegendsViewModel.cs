using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Application.Legends;
using FMDatabase.Save;
using FMDbApp.Services;
using FMPlayerDb.Legends;
using FMPlugin.Contracts;

namespace FMDbApp.ViewModels;

/// <summary>
/// Puts roster legends into the loaded career.
///
/// The legends are placed from the filed extraction of the save. Nothing is written until the
/// player applies. The chosen legends then go into a new save, and the original is backed up
/// first.
/// </summary>
public sealed partial class LegendsViewModel : ObservableObject
{
    private readonly PlayerDatabaseService _database;
    private readonly SavePageDocumentsService _documents;
    private readonly LegendStore _store;
    private readonly NonCheatMode _nonCheat;

    private string? _savePath;
    private LegendPreview? _preview;
    private string _loadedStamp = string.Empty;

    public LegendsViewModel(
        PlayerDatabaseService database,
        SavePageDocumentsService pages,
        LegendStore store,
        NonCheatMode nonCheat
    )
    {
        _database = database;
        _documents = pages;
        _store = store;
        _nonCheat = nonCheat;

        Legends = [];
        Status = string.Empty;
    }

    /// <summary>
    /// The ability column's header. It is empty when the figures don't show ability.
    /// </summary>
    public string AbilityHeader =>
        _nonCheat.Figures.ShowsAbility ? "CA / PA" : "";

    public ObservableCollection<LegendRow> Legends { get; }

    [ObservableProperty]
    public partial string Status { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? OutputPath { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(ApplyLabel))]
    public partial int SelectedCount { get; set; }

    public string SaveName => _database.SaveLabel;

    /// <summary>
    /// Apply needs a writable preview and at least one placeable tick, and is off while busy.
    /// </summary>
    public bool CanApply => !IsBusy && _preview is { CanWrite: true } && SelectedCount > 0;

    public string ApplyLabel =>
        SelectedCount == 0
            ? "Apply"
            : $"Apply — write {SelectedCount} {(SelectedCount == 1 ? "legend" : "legends")} into a new save";

    public bool HasPreview => _preview is not null;
    /// <summary>
    /// IsLoading and ShowEmpty split on IsBusy. Both are false once a preview exists.
    /// </summary>
    public bool IsLoading => IsBusy && _preview is null;
    public bool ShowEmpty => !IsBusy && _preview is null;

    /// <summary>
    /// Called whenever the page appears. Loads the legends when none are loaded, or when the
    /// filed stamp of the save no longer matches the one they were loaded from — see
    /// <see cref="SavePageDocumentsService.LegendStamp"/>.
    /// </summary>
    public async Task AttachAsync()
    {
        // A load or a write is running. Starting a load now would clear the rows under it.
        if (IsBusy)
            return;

        var database = _database;
        database.EnsureOpen();
        // Opening may change the label, so it is raised after EnsureOpen.
        OnPropertyChanged(nameof(SaveName));

        if (!database.IsAvailable)
        {
            // The path is dropped so that Apply can't write to a save from an earlier career.
            _savePath = null;
            Clear();
            Status = "Load a save on the home page — the legends are placed on players in your own career, so there has to be a career to place them in.";
            return;
        }

        // The page is loaded again only when the stamp filed for the save differs from the one
        // recorded at load time. The stamp is read off the UI thread; without a preview, the page
        // always loads.
        if (_preview is not null && await Task.Run(() => _documents.FiledStamp(PageDocument.Legends)) == _loadedStamp)
            return;

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        Clear();
        Status = "Placing the legends in your save…";

        try
        {
            // A null result means the save has not been extracted yet. The list stays empty and
            // ShowEmpty shows.
            var filed = await Task.Run(_documents.FiledLegends);
            if (filed is null)
            {
                _savePath = null;
                Status = "Your save has not been read yet. Save in Football Manager with the app open, and the legends are placed once the app has updated from it.";
                return;
            }

            var (preview, savePath, stamp) = filed;
            _savePath = savePath;
            _preview = preview;
            _loadedStamp = stamp;
            // The store is filled before the rows are built, since each row asks it for a portrait
            // path.
            _store.Set(preview.Plans.Select(plan => plan.Legend));

            foreach (var plan in preview.Plans)
            {
                var row = new LegendRow(
                    plan,
                    _database.SaveGameDate,
                    hasPortrait: _store.PortraitPath(plan.Legend) is not null,
                    open: OpenLegendCommand
                )
                {
                    Figures = _nonCheat.Figures,
                };
                // Each row's Selected change recounts the ticks. Clear unsubscribes before the
                // rows are dropped, so old rows stop recounting.
                row.PropertyChanged += OnRowChanged;
                Legends.Add(row);
            }

            OnPropertyChanged(nameof(AbilityHeader));
            CountSelected();
            Status = string.Empty;
        }
        catch (Exception exception)
        {
            _preview = null;
            Status = $"Could not place the legends: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            // The preview fields raise no notifications of their own, so the derived flags are
            // refreshed here on success, empty and failure alike.
            NotifyPlanChanged();
        }
    }

    private void Clear()
    {
        foreach (var row in Legends)
            row.PropertyChanged -= OnRowChanged;
        Legends.Clear();
        _preview = null;
        _loadedStamp = string.Empty;
        CountSelected();
        NotifyPlanChanged();
    }

    private void NotifyPlanChanged()
    {
        OnPropertyChanged(nameof(SaveName));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(ShowEmpty));
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LegendRow.Selected))
            CountSelected();
    }

    /// <summary>
    /// Only rows that can be placed count. With three ticked and one unplaceable, this gives 2, and
    /// the label reads "Apply — write 2 legends into a new save".
    /// </summary>
    private void CountSelected() => SelectedCount = Legends.Count(path => path.Selected && path.CanPlace);

    [RelayCommand]
    private void TickAll(bool selected)
    {
        // Only where there is a place to put one.
        foreach (var row in Legends.Where(row => row.CanPlace))
            row.Selected = selected;
    }

    /// <summary>
    /// Opens the player information page for the legend.
    /// </summary>
    [RelayCommand]
    private async Task OpenLegendAsync(LegendRow? row)
    {
        // There is nothing to navigate with outside a shell.
        if (row is null || Shell.Current is null)
            return;
        await Shell.Current.GoToAsync("PlayerInformation", new ShellNavigationQueryParameters
        {
            ["legend"] = row.Name,
        });
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // The save path is null when no save is available or it hasn't been read yet.
        if (IsBusy || _preview is null || _savePath is null)
            return;

        // Defence for anyone reaching this some other way; the button is off in these states.
        var chosen = Legends.Where(row => row.Selected && row.CanPlace).Select(row => row.Name).ToHashSet();
        if (chosen.Count == 0)
        {
            Status = "Nothing selected.";
            return;
        }

        // The legends were placed from the save as it was loaded. If it has changed since, the
        // write would be on a different file from the one they were placed on.
        if (SavePageDocumentsService.LegendStamp(_savePath) != _loadedStamp)
        {
            Status = "Your save has changed since the legends were placed. The app places them again once it has updated from the new save; check the ticks then, and Apply. Nothing was written.";
            return;
        }

        IsBusy = true;
        Status = $"Writing {chosen.Count} legends…";

        try
        {
            // Every placement is written with its reputation capped at 500.
            var plans = new List<LegendPlan>();
            plans.AddRange(_preview.Plans.Select(plan => plan.Placement is null
                ? plan
                : plan with { Placement = plan.Placement with { ReputationCap = 500 } }));
            // The `with` copies leave the loaded preview's plans as they are, so a later Apply
            // starts from the same placements.
            var preview = new LegendPreview([.. plans]);

            // Through the one gate with everything else that writes a save.
            await _documents.Gate.WaitAsync();
            LegendRunResult report;
            try
            {
                // The write runs off the UI thread while the gate is held.
                report = await Task.Run(() =>
                {
                    // The save is opened inside the gate, so no other writer can change the file
                    // between opening it and applying.
                    var save = _documents.OpenSave(_savePath);
                    var options = SavePageDocumentsService.LegendOptions(500, GraphicsFolder());
                    return LegendFeature.Apply(save, preview, options, chosen, null);
                });
            }
            finally
            {
                // The gate is released in finally so that a failed write doesn't block every other
                // save writer.
                _documents.Gate.Release();
            }

            // This is set only after a write returns without throwing.
            OutputPath = report.Write.OutputPath;
            Status =
                $"Wrote {report.Write.Placed} legends, {report.Write.EditsVerified} of {report.Write.EditsWritten} edits verified on disk"
                + (report.Portraits is { } pack ? $", {pack.Written} portraits" : "")
                + $". Written into {Path.GetFileName(report.Write.OutputPath)}; your save was backed up first as {Path.GetFileName(report.Write.BackupPath)}.";
        }
        catch (Exception exception)
        {
            Status = $"Could not write: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The graphics folder in the active game's user data folder under the documents folder, or
    /// null when there is no such folder.
    /// </summary>
    private static string? GetGraphics(string? documents) =>
        string.IsNullOrWhiteSpace(documents)
            ? null
            : Path.Combine(
                        documents,
                        "Sports Interactive",
                        FmToolsFolders.ActiveGame.UserDataFolderName,
                        "graphics")
                is var downloaded
              && Directory.Exists(downloaded)
                ? downloaded
                : null;

    /// <summary>
    /// The graphics folder in the user's documents folder.
    /// </summary>
    private static string? GraphicsFolder() => GetGraphics(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
}
