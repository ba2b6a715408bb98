using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using IxreVia.Contracts.Import;
using FMDbApp.Services;
using FMPlayerDb;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;

namespace FMDbApp.Popups;

public partial class ImportPopup : Popup
{
    readonly DatabaseBuildService _builder;
    readonly TaskCompletionSource<BuildOutcome> _result = new();
    readonly List<FmDatabaseVersion> _versions = new();
    readonly List<SaveCareer> _careers = new();
    BuildOutcome _outcome;
    bool _running;
    CancellationTokenSource _cancellation;
    // Set while the two pickers are refilled together, so one rebuild doesn't run per intermediate
    // step. The caller's UpdatePlan then sets the Load/Rebuild mode from the resulting state.
    bool _fillingSaves;
    /// <summary>
    /// The same value goes to every SlotForSave call and to the build. If they differed, the delete
    /// would target a different file than the one built or loaded.
    /// </summary>
    const bool InSaveOnly = true;

    SeasonHistoryCounts _history = SeasonHistoryCounts.None;

    public ImportPopup(DatabaseBuildService builder, PlayerDbImportService importer)
    {
        InitializeComponent();
        _builder = builder;
        // However the popup is dismissed, the result is whatever was built or loaded - nothing if
        // nothing was.
        Closed += (_, _) => _result.TrySetResult(_outcome);

        _versions.AddRange(importer.FindSources());
        if (_versions.Count > 0)
        {
            VersionPicker.ItemsSource = _versions.Select(v => v.Version).ToList();
            VersionPicker.SelectedIndex = 0;   // newest first
        }
        else
            ShowStatus("No Football Manager installation found in the usual Steam locations.");

        LoadCareers();
        // LoadCareers fills the save picker while _fillingSaves suppresses the change handlers, so
        // the plan has to be computed explicitly.
        UpdatePlan();
    }

    /// <summary>
    /// Finds every save on disk and groups backups and autosaves under the career they continue, so
    /// the picker can offer the career once, pre-filled with its latest autosave. The older exports
    /// are listed for whoever wants to go back to one of them.
    /// </summary>
    void LoadCareers()
    {
        _careers.Clear();
        _careers.AddRange(SaveCareer.Group(DatabaseCatalog.Saves().Select(Describe)));
        CareerPicker.ItemsSource = _careers.Select(c => c.ToString()).ToList();

        if (_careers.Count == 0)
        {
            OlderSavesPanel.IsVisible = false;
            return;
        }

        // Re-entering a built database restores the career and save it was built from, not the newest
        // one on disk - otherwise reopening it would rebuild it from the current autosave, because the
        // pickers always opened on the latest save. The built database's career id is the authority;
        // the save path breaks the tie if a career has two built pairs.
        var lastId = DatabaseCatalog.LastOpened();
        // Both paths are made absolute and compared without case, so relative and absolute
        // spellings of the same file match.
        var built = lastId is null ? null : DesktopCareerFiles.BuiltDatabases()
            .FirstOrDefault(b => string.Equals(System.IO.Path.GetFullPath(b.Path),
                                               System.IO.Path.GetFullPath(lastId), StringComparison.OrdinalIgnoreCase));
        var match = SaveCareer.Find(_careers, built?.CareerId ?? 0, built?.SavePath);
        var which = match is null ? -1 : _careers.IndexOf(match);
        // A match of -1 (no built database, or its career no longer on disk) falls back to index
        // 0.
        CareerPicker.SelectedIndex = which >= 0 ? which : 0;   // the most recently used career, else the newest
        FillSaves();
    }

    /// <summary>
    /// Reads the date a save game was taken and who its career belongs to - the save header is
    /// everything building a career needs, so a save's club and manager come along with it. The date
    /// lets a career be ordered; the rest names it.
    /// </summary>
    static CareerSave Describe(SaveGameFile save)
    {
        var header = SaveGameLoadService.ReadHeader(save.Path);
        // A save without a readable header gets career id 0 and empty manager and club names.
        return new CareerSave(save, header?.CareerId ?? 0, header?.GameDate, header?.Manager ?? "", header?.Club ?? "");
    }

    SaveCareer SelectedCareer =>
        CareerPicker.SelectedIndex >= 0 && CareerPicker.SelectedIndex < _careers.Count
            ? _careers[CareerPicker.SelectedIndex]
            : null;

    CareerSave SelectedSave
    {
        get
        {
            // The saves come from the chosen career; the date is already in each entry's label.
            var career = SelectedCareer;
            return career is not null && SavePicker.SelectedIndex >= 0 && SavePicker.SelectedIndex < career.Saves.Count
                ? career.Saves[SavePicker.SelectedIndex]
                : null;
        }
    }

    void OnCareerChanged(object sender, EventArgs e)
    {
        if (_fillingSaves) return;   // the intermediate step FillSaves creates
        FillSaves();
        UpdatePlan();
    }

    /// <summary>
    /// Fills the save picker with the chosen career's saves, newest first, and keeps the older
    /// exports behind their toggle. The caller runs UpdatePlan once the pair is settled.
    /// </summary>
    void FillSaves()
    {
        _fillingSaves = true;
        try
        {
            var career = SelectedCareer;
            // With no career the picker is emptied and left at index -1, so SelectedSave is null
            // and the plan disables Load.
            SavePicker.ItemsSource = career?.Saves.Select(s => s.ToString()).ToList() ?? new List<string>();
            OlderSavesPanel.IsVisible = career?.HasOlderSaves == true;
            if (career is not null) SavePicker.SelectedIndex = 0;   // the rolling autosave
        }
        finally { _fillingSaves = false; }
    }

    /// <summary>
    /// Completes when the popup closes, with the database that was built or loaded, or nothing when
    /// nothing was.
    /// </summary>
    public Task<BuildOutcome> Result => _result.Task;

    FmDatabaseVersion SelectedVersion =>
        VersionPicker.SelectedIndex >= 0 && VersionPicker.SelectedIndex < _versions.Count
        ? _versions[VersionPicker.SelectedIndex]
        : null;

    void OnSelectionChanged(object sender, EventArgs e)
    {
        if (_fillingSaves) return;   // the step FillSaves creates before the real pair is in place
        UpdatePlan();
    }

    /// <summary>Decides Load vs Rebuild vs Build from what already exists on disk.</summary>
    void UpdatePlan()
    {
        if (_running) return;   // the status line belongs to the running build then

        var version = SelectedVersion;
        var career = SelectedCareer;
        var save = SelectedSave;
        if (version is null || career is null || save is null)
        {
            StartButton.IsEnabled = false;
            RebuildButton.IsVisible = false;
            HideHistory();
            return;
        }

        // The career is keyed by its id from the save header, so a rolling autosave keeps one
        // database under one name and only enters the season history when it has moved on.
        var built = DesktopCareerFiles.BuiltDatabases();
        // The slot depends on version, save name and career id, so changing any picker can switch
        // between Load and Build.
        var slot = DatabaseCatalog.SlotForSave(version.Version, save.Name, save.CareerId, built, InSaveOnly);

        StartButton.IsEnabled = true;
        RebuildButton.IsVisible = slot.Exists;
        StartButton.Text = slot.Exists ? "Load" : "Build";

        ShowHistory(slot.Path);
    }

    /// <summary>
    /// Shows the captured seasons of the built database the current pickers point at, or hides the
    /// panel when there is nothing in it or the database can't be read.
    /// </summary>
    void ShowHistory(string databasePath)
    {
        // Any plan change hides a pending delete confirmation, so a confirmation never outlives
        // the selection it was shown for.
        ResetConfirmation();
        SeasonHistoryCounts counts;
        try
        {
            counts = SeasonHistory.Count(databasePath);
        }
        catch (Exception ex) when (ex is SqliteException or DuckDB.NET.Data.DuckDBException or System.IO.IOException)
        {
            // No readable database (not built yet, or locked). The panel is just not offered.
            HideHistory();
            return;
        }

        _history = counts;
        // An empty count is still stored, which keeps OnClearHistoryClicked a no-op.
        HistoryPanel.IsVisible = !counts.IsEmpty;
    }

    void OnClearHistoryClicked(object sender, EventArgs e)
    {
        if (_running || _history.IsEmpty) return;
        ConfirmPanel.IsVisible = true;
        ClearHistoryButton.IsEnabled = false;
        ConfirmLabel.Text = $"Delete {_history.Describe()}? This cannot be undone.";
    }

    void OnCancelClearClicked(object sender, EventArgs e) => ResetConfirmation();

    async void OnConfirmClearClicked(object sender, EventArgs e)
    {
        if (_running || SelectedVersion is null || SelectedSave is null) return;
        // The slot is recomputed at click time. Since a picker change closes the confirmation, it
        // matches the seasons that were counted.
        var slot = DatabaseCatalog.SlotForSave(
            SelectedVersion.Version, SelectedSave.Name, SelectedSave.CareerId, DesktopCareerFiles.BuiltDatabases(), InSaveOnly);

        // The clear rewrites the same file an automatic update or a build writes, so it holds the
        // same gate and running flag.
        if (!await SaveWatchService.ImportGate.WaitAsync(TimeSpan.Zero))
        {
            ShowStatus("An automatic update is applying a changed save — try again when it finishes.");
            return;
        }
        _running = true;
        ConfirmClearButton.IsEnabled = false;
        CancelClearButton.IsEnabled = false;
        try
        {
            // It rewrites the database, hence off the main thread.
            await Task.Run(() => _builder.ClearSeasonHistory(slot.Path));
        }
        catch (Exception ex)
        {
            ShowStatus($"Could not delete the captured seasons: {ex.Message}");
        }
        finally
        {
            SaveWatchService.ImportGate.Release();
            _running = false;
            ConfirmClearButton.IsEnabled = true;
            CancelClearButton.IsEnabled = true;
            UpdatePlan();   // recounts; the panel closes itself once there is nothing left
        }
    }

    void ResetConfirmation()
    {
        ConfirmPanel.IsVisible = false;
        ClearHistoryButton.IsEnabled = true;
    }

    /// <summary>The whole Season History panel belongs to the open pair; every path that ends it empty lands here.</summary>
    void HideHistory()
    {
        _history = SeasonHistoryCounts.None;
        HistoryPanel.IsVisible = false;
        ResetConfirmation();
    }

    async void OnStartClicked(object sender, EventArgs e) => await RunAsync(rebuild: false);
    async void OnRebuildClicked(object sender, EventArgs e) => await RunAsync(rebuild: true);

    async Task RunAsync(bool rebuild)
    {
        if (_running) return;
        var version = SelectedVersion;
        var save = SelectedSave;
        if (version is null || save is null) return;
        // An automatic update applies a changed save to this same file; doing both at once leaves
        // it half one, half the other, under neither's bookkeeping. Whichever clicks second waits.
        if (!await SaveWatchService.ImportGate.WaitAsync(TimeSpan.Zero))
        {
            ShowStatus("An automatic update is applying a changed save — try again when it finishes.");
            return;
        }

        // The gate is held from here on. The finally below is its only release, so nothing between
        // this line and the try may return or throw.
        _running = true;
        _cancellation = new CancellationTokenSource();
        StartButton.IsEnabled = false;
        RebuildButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        // Stop the other pickers from rebuilding while a build is in flight.
        VersionPicker.IsEnabled = false;
        CareerPicker.IsEnabled = false;
        SavePicker.IsEnabled = false;

        Progress.IsVisible = true;
        Progress.Progress = 0;
        StatusLabel.IsVisible = false;
        CancelButton.IsVisible = true;
        CancelButton.IsEnabled = true;
        try
        {
            var progress = new Progress<BuildProgress>(p =>
            {
                // Progress<T> posts reports to the UI thread, so one can arrive after the build
                // has ended or been cancelled. Dropping it keeps a late fraction from overwriting
                // the 1 or 0 set below.
                if (!_running || _cancellation is null || _cancellation.IsCancellationRequested) return;
                // Fractions outside 0..1 are pinned, so 1.2 shows as full and -0.1 as empty.
                Progress.Progress = Math.Clamp(p.Fraction, 0, 1);
            });
            // _outcome changes only when a run completes. A cancelled or failed run leaves the
            // earlier result as the popup's answer.
            _outcome = await _builder.OpenOrBuildAsync(
                version, save.File, InSaveOnly, rebuild, progress, _cancellation.Token);
            // Cleared before the final value is set, so a queued progress report can't pull the
            // bar back below 1.
            _running = false;
            Progress.Progress = 1;
        }
        catch (OperationCanceledException)
        {
            // Cancelling shows no status and hides the bar. The earlier database and _outcome stay
            // as they were.
            _running = false;
            Progress.Progress = 0;
            Progress.IsVisible = false;
        }
        catch (Exception ex)
        {
            _running = false;
            ShowStatus($"Failed: {ex.Message}");
            // The previously opened (working) database stays open; re-arm the controls so another
            // selection/attempt is possible.
            StartButton.IsEnabled = true;
            RebuildButton.IsEnabled = true;
        }
        finally
        {
            // Released first, so an automatic update can start even if a later reset step throws.
            SaveWatchService.ImportGate.Release();
            _running = false;
            _cancellation?.Dispose();
            _cancellation = null;
            CancelButton.IsVisible = false;
            CloseButton.IsEnabled = true;
            // The Rebuild button is only re-enabled here. Whether it shows at all is decided by
            // UpdatePlan.
            RebuildButton.IsEnabled = true;
            VersionPicker.IsEnabled = true;
            CareerPicker.IsEnabled = true;
            SavePicker.IsEnabled = true;
            // This must come after _running is cleared, or UpdatePlan returns at once and the
            // buttons keep their in-flight state.
            UpdatePlan();   // sets the Load/Rebuild/Build mode for what is now on disk
        }
    }

    void OnCancelClicked(object sender, EventArgs e)
    {
        if (!_running || _cancellation is null) return;
        CancelButton.IsEnabled = false;   // a second tap reads as a no-op rather than a click that died
        _cancellation.Cancel();
    }

    void ShowStatus(string text)
    {
        StatusLabel.Text = text;
        StatusLabel.IsVisible = true;
    }

    async void OnCloseClicked(object sender, EventArgs e)
    {
        if (_running) return;   // Cancel stops a build; Close just walks away from a finished popup
        await this.CloseAsync();
    }
}
