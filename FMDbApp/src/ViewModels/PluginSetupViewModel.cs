/*
 * Backs a settings page for the game. It covers where the game is installed, where its user data
 * and the app's databases live, which game edition is active, the in-game loader, and the
 * non-cheat figure toggles. RefreshAsync is the hub. It marks the page busy and greys out every
 * command, re-reads the folder and game sections on the calling thread, reads the install on a
 * worker thread, and then reads the loader status. Each change command saves its choice through
 * FmToolsFolders and reports a failed save in Warning, then refreshes the whole page or just its
 * own section. Changes that move the user-data folder or switch games restart the save watcher.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMDbApp.Controls;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMPlugin.Contracts;
using FMMiniLoader.Installer;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace FMDbApp.ViewModels;

/// <summary>
/// The desktop's setup page: the Football Manager installation and folders, the in-game loader,
/// and the non-cheat mode.
/// </summary>
public sealed partial class PluginSetupViewModel : ObservableObject
{
    /// <summary>
    /// Address opened by OpenFacesAsync through the platform launcher.
    /// </summary>
    public const string FacesPage = "https://www.ixrevia.com/faces";

    /// <summary>
    /// Restarted whenever the effective user-data folder or the active game changes, so it watches
    /// the right saves.
    /// </summary>
    private readonly SaveWatchService saveWatch;
    private readonly EntitlementService entitlements;
    private readonly NonCheatMode nonCheat;
    /// <summary>
    /// Created by the constructor rather than injected, and used for every read, install and
    /// removal of the loader.
    /// </summary>
    readonly InGameLoaderService _loader;
    /// <summary>
    /// Last report shown. A failed install or removal uses it to put the buttons back as they were
    /// before the click.
    /// </summary>
    MiniLoaderReport? _loaderReport;

    [ObservableProperty] string loaderText;
    [ObservableProperty] string loaderInstallText;
    [ObservableProperty] bool canInstallLoader;
    [ObservableProperty] bool canRemoveLoader;

    /// <summary>Where the loader is not supported the section says what that means instead of
    /// offering buttons that cannot work.</summary>
    public bool IsLoaderSupported => InGameLoaderService.IsSupported;

    /// <summary>
    /// Install and Remove share RunLoaderAsync and differ only in the service call they pass in.
    /// </summary>
    [RelayCommand] Task InstallLoaderAsync() => RunLoaderAsync(_loader.InstallAsync);

    [RelayCommand] Task RemoveLoaderAsync() => RunLoaderAsync(_loader.RemoveAsync);

    /// <summary>
    /// Both buttons are disabled before the await, so a second click cannot start an overlapping
    /// run. On success the returned report redraws the section. On failure the text carries the
    /// exception message and the buttons come back from the previous report.
    /// </summary>
    async Task RunLoaderAsync(Func<Task<MiniLoaderReport>> action)
    {
        CanInstallLoader = CanRemoveLoader = false;
        try { ShowLoader(await action()); }
        catch (Exception e) { LoaderText = "That did not finish: " + e.Message; ShowLoaderButtons(_loaderReport); }
    }

    /// <summary>
    /// Errors are caught here, so a failed loader read never reaches RefreshAsync's catch and
    /// leaves the headline untouched. Only the loader text changes; the buttons keep their last
    /// state.
    /// </summary>
    async Task RefreshLoaderAsync()
    {
        try { ShowLoader(await _loader.ReadAsync()); }
        catch (Exception e) { LoaderText = "Could not check the game folder: " + e.Message; }
    }

    /// <summary>Install offers itself when the loader can be installed and needs to be, Remove when
    /// the loader can be removed.</summary>
    void ShowLoaderButtons(MiniLoaderReport? report)
    {
        _loaderReport = report;
        // For example, an Outdated report with CanInstall and NeedsInstall true enables Install
        // labelled "Update". A null report disables both buttons and keeps the label "Install".
        CanInstallLoader = report is { CanInstall: true, NeedsInstall: true };
        CanRemoveLoader = report is { CanRemove: true };
        LoaderInstallText = report?.State == MiniLoaderInstallState.Outdated ? "Update" : "Install";
    }

    /// <summary>
    /// Buttons are set before the platform check, so on an unsupported platform they still follow
    /// the report (both off when it is null).
    /// </summary>
    void ShowLoader(MiniLoaderReport? report)
    {
        ShowLoaderButtons(report);
        if (!InGameLoaderService.IsSupported)
        {
            LoaderText = "The in-game loader is for Football Manager on Windows: the Mac game has nothing for it to load into, so the intake's faces show here but not in the game.";
            return;
        }
        // The arms are tried top to bottom and the first match wins, so order matters. A foreign
        // version.dll or a present plugin hides every later state. A report that is installed but
        // disabled shows "switched off" even while the game runs. The running-now check comes
        // before the running-game warning.
        LoaderText = report switch
        {
            null => FmToolsFolders.ActiveGame.Name + " was not found, so the loader cannot be installed.",
            { State: MiniLoaderInstallState.ForeignProxy } => "Another mod's version.dll is in the game folder, so the loader cannot be installed beside it.",
            { BepInExPluginPresent: true } => "The FM26Tools BepInEx plugin is in the game folder, so the loader stands down.",
            { Installed: true, Disabled: true } => "Installed but switched off (in the Faces app's settings).",
            { State: MiniLoaderInstallState.Installed } when report.RunningNow(DateTime.UtcNow) => "Running in Football Manager now.",
            { NeedsInstall: true, GameRunning: true } => "Football Manager is running. Close it to install or update the loader.",
            { Installed: false, PayloadDirectory: null } => "This build carries no copy of the loader to install.",
            { State: MiniLoaderInstallState.Outdated } => "An update for the in-game loader is ready to install.",
            { State: MiniLoaderInstallState.Incomplete } => "Some of the loader's files are missing. Install it again.",
            { State: MiniLoaderInstallState.Installed } => "In-game loader installed. It starts with Football Manager.",
            _ => "In-game loader not installed. Install it to see the youth intake's faces in the game.",
        };
    }

    /// <summary>
    /// Opens the faces page with the system's default handler.
    /// </summary>
    [RelayCommand] async Task OpenFacesAsync() => await Launcher.Default.OpenAsync(new Uri(FacesPage));

    /// <summary>
    /// True only for the length of RefreshAsync. NotBusy reads it to gate every command.
    /// </summary>
    [ObservableProperty] bool isBusy;

    [ObservableProperty] string headline;
    [ObservableProperty] Color headlineColour;
    [ObservableProperty] string gameText;
    [ObservableProperty] string gameDetail;
    [ObservableProperty] bool isFmInstallOverridden;
    /// <summary>
    /// Holds the last save or read error. ApplyInstall's main-thread update clears it, so an error
    /// stays visible until the next install read.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))] string warning;

    public bool HasWarning => Warning.Length > 0;
    /// <summary>
    /// Flipping it saves the mode through OnIsNonCheatChanged.
    /// </summary>
    [ObservableProperty] bool isNonCheat;
    /// <summary>True when the card shows the current ability, false when it shows the other
    /// figure. The choice is remembered across launches.</summary>
    [ObservableProperty] bool showsCurrentAbility;

    /// <summary>One of the card's two figures, asked for from the XAML's buttons: "CA" shows the
    /// current ability, anything else the other figure.</summary>
    [RelayCommand]
    void SetAbility(string? key) => ShowsCurrentAbility = key == "CA";
    /// <summary>
    /// Flipping it saves the role figure through OnShowsRoleFitChanged; true means role fit, false
    /// the role rating.
    /// </summary>
    [ObservableProperty] bool showsRoleFit;

    /// <summary>One of the card's two figures, asked for from the XAML's buttons: "Fit" shows the
    /// role-fit number, anything else the overall.</summary>
    [RelayCommand]
    void SetRoleFigure(string? key) => ShowsRoleFit = key == "Fit";
    /// <summary>
    /// Account section shown on the same page.
    /// </summary>
    public AccountViewModel Account { get; }

    /// <summary>What the account's status means for the faces on this page, stated differently
    /// without a subscription, because signed in is not enough.</summary>
    public string FacesNote => entitlements.Has("faces")
        ? "Your IxreVia Faces subscription shows newgens' faces on this app's pages. In the game, the Faces app draws them while you play."
        : entitlements.IsSignedIn
            ? "Your free account gets faces for your own club's youth intake on the Youth Intake page, and in the game with the loader below. Every newgen's face comes with IxreVia Faces."
            : "Sign in with a free account for your own club's youth intake's faces, on the Youth Intake page and in the game with the loader below. Every newgen's face comes with IxreVia Faces.";

    /// <summary>
    /// Sets starting text and colours so the page has something to bind before the first
    /// RefreshAsync.
    /// </summary>
    public PluginSetupViewModel(SaveWatchService saveWatch, AccountViewModel account, EntitlementService entitlements, NonCheatMode nonCheat)
    {
        this.saveWatch = saveWatch;
        this.entitlements = entitlements;
        this.nonCheat = nonCheat;
        // Assigning the backing fields rather than the properties skips the generated change
        // hooks, so loading the saved settings does not write them straight back.
        isNonCheat = nonCheat.IsOn;
        showsCurrentAbility = nonCheat.Ability == AbilityFigure.CurrentAbility;
        showsRoleFit = nonCheat.Role == RoleFigure.RoleFit;
        Account = account;
        _loader = new InGameLoaderService();
        loaderText = "Checking…";
        loaderInstallText = "Install";
        headline = "Checking…";
        headlineColour = ThemeColors.TextMuted;
        gameText = "";
        gameDetail = "";
        warning = "";
        databasesFolderText = "";
        databasesFolderDetail = "";
        // Fixed once from FmGame.All, and used as the combobox's items.
        GameNames = FmGame.All.Select(game => game.Name).ToList();
        gameSwitchNote = "";
        FmFolderCandidates = new ObservableCollection<FmFolderCandidateRow>();
        fmFolderText = "";
        fmFolderColour = ThemeColors.TextPrimary;
        fmFolderDetail = "";
    }

    /// <summary>
    /// The hooks return void, so the save is started and not awaited.
    /// </summary>
    partial void OnIsNonCheatChanged(bool value) => nonCheat.SetAsync(value);
    /// <summary>
    /// False maps to EffectiveCa, the figure shown when the card is not on current ability.
    /// </summary>
    partial void OnShowsCurrentAbilityChanged(bool value) =>
        nonCheat.SetAbilityAsync(value ? AbilityFigure.CurrentAbility : AbilityFigure.EffectiveCa);
    partial void OnShowsRoleFitChanged(bool value) =>
        nonCheat.SetRoleAsync(value ? RoleFigure.RoleFit : RoleFigure.RoleRating);

    /// <summary>
    /// Folder and game sections are read before the first await, on the calling thread. The install
    /// is then read on a worker thread and the loader afterwards. An exception from the install
    /// read turns the headline red, and finally always clears the busy state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        Headline = "Checking…";
        HeadlineColour = ThemeColors.TextMuted;
        // Called right after IsBusy is set, so the buttons grey out before any slow work starts.
        UpdateCommands();
        RefreshFmFolder();
        RefreshDatabasesFolder();
        OnPropertyChanged(nameof(FacesNote));
        try
        {
            // ApplyInstall queues its UI writes to the main thread, so they may land after this
            // await has returned.
            await Task.Run(ApplyInstall);
            await RefreshLoaderAsync();
        }
        catch (Exception e)
        {
            Headline = "Could not read the Football Manager installation";
            HeadlineColour = ThemeColors.DangerLight;
            Warning = e.Message;
        }
        finally
        {
            IsBusy = false;
            UpdateCommands();
        }
    }

    bool NotBusy() => !IsBusy;

    /// <summary>
    /// Each candidate row has its own command gated by NotBusy, so those rows are notified along
    /// with the page's commands.
    /// </summary>
    void UpdateCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        ChangeFmFolderCommand.NotifyCanExecuteChanged();
        ResetFmFolderCommand.NotifyCanExecuteChanged();
        ChangeFmInstallCommand.NotifyCanExecuteChanged();
        ResetFmInstallCommand.NotifyCanExecuteChanged();
        ChangeDatabasesFolderCommand.NotifyCanExecuteChanged();
        ResetDatabasesFolderCommand.NotifyCanExecuteChanged();
        foreach (var candidate in FmFolderCandidates) candidate.UseCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ChangeFmInstallAsync()
    {
        // The dialog starts at the detected game folder, or at the empty-string default when none
        // is found.
        var picked = await FolderPicker.Default.PickAsync(FmInstall.FindGameDirectory() ?? "");
        // A cancelled dialog or an empty path changes nothing.
        if (!picked.IsSuccessful || picked.Folder?.Path is not { Length: > 0 } folder)
            return;
        await ApplyFmInstallAsync(folder);
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private Task ResetFmInstallAsync() => ApplyFmInstallAsync(null);

    /// <summary>
    /// Null clears the override so the install is searched for again. A failed save returns without
    /// a refresh, so the warning stays on screen.
    /// </summary>
    private async Task ApplyFmInstallAsync(string? folder)
    {
        try { FmToolsFolders.SetFmInstallOverride(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Warning = "The folder could not be saved to " + FmToolsFolders.ConfigPath + ": " + e.Message;
            return;
        }
        await RefreshAsync();
    }

    [ObservableProperty] string databasesFolderText;
    [ObservableProperty] string databasesFolderDetail;
    [ObservableProperty] bool isDatabasesFolderOverridden;

    /// <summary>
    /// The folder the app puts its databases in, and whether it is the default or set on this machine.
    /// </summary>
    private void RefreshDatabasesFolder()
    {
        // Override state is read first because the detail text below depends on it.
        IsDatabasesFolderOverridden = FmToolsFolders.DatabasesFolderOverride != null;
        DatabasesFolderText = DatabaseCatalog.Root;
        DatabasesFolderDetail = "Where the database for each career is built and kept - several hundred MB each. "
            + (IsDatabasesFolderOverridden
                ? "Set on this machine; the default is " + DatabaseCatalog.DefaultRoot + "."
                : "This is the default.")
            + " Changing it moves nothing: a career whose database is not in the new folder is built there the next time it is opened. Stored in "
            + FmToolsFolders.ConfigPath + ".";
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ChangeDatabasesFolderAsync()
    {
        // Starting the folder picker at the folder in use, as the FM folder one does.
        var current = DatabaseCatalog.Root;
        var picked = await FolderPicker.Default.PickAsync(Directory.Exists(current) ? current : "");
        if (!picked.IsSuccessful || picked.Folder?.Path is not { Length: > 0 } folder) return;
        ApplyDatabasesFolder(folder);
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private void ResetDatabasesFolder() => ApplyDatabasesFolder(null);

    /// <summary>
    /// Null resets to the default; any other folder is stored unless it resolves to the default.
    /// </summary>
    private void ApplyDatabasesFolder(string? folder)
    {
        // Forgetting the override when the picked folder *is* the default.
        try
        {
            // For example, a picked "C:\Dbs\" against a default of "c:\Dbs" matches once the path
            // is made full, the trailing separators are trimmed and case is ignored. Null is then
            // stored, so the override is dropped instead of pinning the default.
            FmToolsFolders.SetDatabasesFolder(folder != null && string.Equals(
                Path.GetFullPath(folder).TrimEnd('\\', '/'),
                DatabaseCatalog.DefaultRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                ? null : folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Warning = "The folder could not be saved to " + FmToolsFolders.ConfigPath + ": " + e.Message;
            return;
        }
        // Only the databases section is redrawn. Nothing is moved and the save watcher keeps
        // running.
        RefreshDatabasesFolder();
    }

    public IReadOnlyList<string> GameNames { get; }
    [ObservableProperty] string? selectedGameName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGameSwitchNote))] string gameSwitchNote;
    /// <summary>
    /// Shows the note only after a switch has produced a summary.
    /// </summary>
    public bool HasGameSwitchNote => GameSwitchNote.Length > 0;

    // Set while the combobox is being filled, so filling it does not write a config - or move
    // anything - back to the game it already says is in use.
    bool _showingActiveGame;

    /// <summary>
    /// A programmatic fill is ignored, as are an unknown name and the game already active.
    /// Otherwise the switch starts without being awaited, since a property hook cannot await.
    /// </summary>
    partial void OnSelectedGameNameChanged(string? value)
    {
        if (_showingActiveGame) return;
        var game = FmGame.All.FirstOrDefault(game => game.Name == value);
        if (game != null && game != FmToolsFolders.ActiveGame)
            _ = ApplyGameAsync(game);
    }

    private void RefreshGame()
    {
        // The guard is cleared in finally, so a throwing setter cannot leave user choices ignored
        // from then on.
        _showingActiveGame = true;
        try { SelectedGameName = FmToolsFolders.ActiveGame.Name; }
        finally { _showingActiveGame = false; }
    }

    private async Task ApplyGameAsync(FmGame game)
    {
        // The summary returned by the switch is shown as the game-switch note.
        try { GameSwitchNote = FmUserDataLocations.SwitchGame(game).Summary; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Warning = "The game could not be saved to " + FmToolsFolders.ConfigPath + ": " + e.Message;
            // Puts the combobox back on the game that is still active after the failed save.
            RefreshGame();
            return;
        }

        // Switching games restarts the save watcher and re-reads the install.
        saveWatch.Restart();
        // The watcher restarts before the refresh, so the page reads the new game's state.
        await RefreshAsync();
    }

    /// <summary>The other Football Manager folders on this machine, offered as one-click choices.</summary>
    public ObservableCollection<FmFolderCandidateRow> FmFolderCandidates { get; }

    /// <summary>
    /// Raised by hand after the list is rebuilt, because collection changes do not notify this
    /// computed property.
    /// </summary>
    public bool HasFmFolderCandidates => FmFolderCandidates.Count > 0;


    private void RefreshFmFolderCandidates()
    {
        // Trailing separator dropped to compare, so the folder in use is not listed as its own second copy.
        var current = FmToolsFolders.FmUserDataFolder.TrimEnd('\\', '/');
        FmFolderCandidates.Clear();
        // Only the active game's candidate locations are listed.
        foreach (var candidate in FmUserDataLocations.Candidates(FmToolsFolders.ActiveGame))
        {
            // Compared case-insensitively against the trimmed current folder. Only the current
            // folder is trimmed.
            if (string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase)) continue;
            // Each row's command captures its own path and shares NotBusy, so rows disable during
            // a refresh.
            FmFolderCandidates.Add(new FmFolderCandidateRow(
                candidate,
                FmUserDataLocations.DescribeSaves(candidate),
                new RelayCommand(() => ApplyFmFolder(candidate), NotBusy)));
        }
        OnPropertyChanged(nameof(HasFmFolderCandidates));
    }


    [ObservableProperty] string fmFolderText;
    [ObservableProperty] Color fmFolderColour;
    [ObservableProperty] string fmFolderDetail;
    [ObservableProperty] bool isFmFolderOverridden;

    /// <summary>
    /// Also resyncs the game combobox and the candidate list, so all three always describe the same
    /// active game and folder.
    /// </summary>
    private void RefreshFmFolder()
    {
        var folder = FmToolsFolders.FmUserDataFolder;
        // A folder without a "games" subfolder is still used, but is shown in amber with a note.
        var hasSaves = Directory.Exists(Path.Combine(folder, "games"));
        IsFmFolderOverridden = FmToolsFolders.IsFmUserDataFolderOverridden;
        FmFolderText = hasSaves ? folder : folder + " — no games folder found here.";
        FmFolderColour = hasSaves ? ThemeColors.TextPrimary : ThemeColors.Amber;
        FmFolderDetail = "Where " + FmToolsFolders.ActiveGame.Name + " keeps its saves, shortlists and graphics. "
            + (IsFmFolderOverridden
                ? "Set on this machine; the default is " + FmToolsFolders.DefaultFmUserDataFolder + "."
                : "The default for this platform.")
            + " Each game keeps its own. Stored in " + FmToolsFolders.ConfigPath + ".";
        RefreshGame();
        RefreshFmFolderCandidates();
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ChangeFmFolderAsync()
    {
        // Starting the dialog at the folder in use, so choosing is a couple of clicks and not a search.
        var current = FmToolsFolders.FmUserDataFolder;
        var picked = await FolderPicker.Default.PickAsync(Directory.Exists(current) ? current : "");
        if (!picked.IsSuccessful || picked.Folder?.Path is not { Length: > 0 } folder) return;
        ApplyFmFolder(folder);
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private void ResetFmFolder() => ApplyFmFolder(null);

    private void ApplyFmFolder(string? folder)
    {
        // Captured first so the watcher restarts only when the effective folder really changed.
        var before = FmToolsFolders.FmUserDataFolder;
        try { FmToolsFolders.SetFmUserDataFolder(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Warning = "The folder could not be saved to " + FmToolsFolders.ConfigPath + ": " + e.Message;
            return;
        }
        // For example, a reset when no override was set leaves the same folder, so the watcher is
        // not restarted. Case-only differences also count as unchanged.
        if (!string.Equals(before, FmToolsFolders.FmUserDataFolder, StringComparison.OrdinalIgnoreCase))
            saveWatch.Restart();
        RefreshFmFolder();
    }

    /// <summary>Reads the installation off the main thread and shows what it found on the main thread.</summary>
    private void ApplyInstall()
    {
        // Both values are read here on the worker thread, and nothing bound to the page is touched
        // until the main-thread block.
        var found = FmInstall.FindGameDirectory();
        var configured = FmToolsFolders.FmInstallOverride;
        // There are three cases: no override means the folder was found by search, an existing
        // override is in use, and a missing override falls back to the search.
        var detail = configured is null
            ? "Found by searching the Steam libraries on this machine. Change… fixes it to a folder instead."
            : Directory.Exists(configured)
                ? "Set on this machine, in " + FmToolsFolders.ConfigPath + ". Auto-detect goes back to searching the Steam libraries."
                : "The configured folder " + configured + " does not exist, so the Steam libraries were searched instead.";

        // Every bound property is written on the main thread, inside the queued block.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // When nothing is found the text says so and points to Change….
            GameText = found ?? "Not found. " + FmToolsFolders.ActiveGame.Name + " is not in any Steam library on this machine - use Change… to say where it is.";
            IsFmInstallOverridden = configured != null;
            GameDetail = detail;

            // A successful install read clears any earlier warning, including one from a failed
            // folder save.
            Warning = "";

            (Headline, HeadlineColour) = found is null
                ? (FmToolsFolders.ActiveGame.Name + " was not found", ThemeColors.DangerLight)
                : (FmToolsFolders.ActiveGame.Name + " found", ThemeColors.Green);
        });
    }
}
