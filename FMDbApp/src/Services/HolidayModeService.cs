namespace FMDbApp.Services;

using FMPlayerDb;
using FMPlayerDb.Pages;

/// <summary>
/// Loads Holiday Mode's view of the open career from the document filed with the save, one read
/// at a time, keeping one copy until the filed stamp changes.
/// </summary>
public sealed class HolidayModeService(PlayerDatabaseService database) {
    private readonly PlayerDatabaseService _database = database;
    /// <summary>
    /// One read at a time, so two callers never both read the filed copy and overwrite the cached
    /// view and key.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _key = "";
    private HolidayView _view;

    public async Task<HolidayLoad> LoadAsync() {
        await _gate.WaitAsync();
        // The file reads run off the caller's thread.
        try { return await Task.Run(Read); }
        finally { _gate.Release(); }
    }

    private HolidayLoad Read() {
        var path = _database.DatabasePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return new HolidayLoad(null, "No career is open.");
        var stamp = SavePageDocumentsService.FiledHolidayStamp(path);
        if (stamp is null)
            return new HolidayLoad(null, "Your save has not been read for Holiday View yet. " +
                "Save in Football Manager with the app open, and this page fills in once the app has updated from it.");

        // Opening another save or filing a newer copy changes the key, so the cached view is not
        // reused.
        var key = path + "|" + stamp;
        if (_view is not null && key == _key) return new HolidayLoad(_view, null);

        var doc = SavePageDocumentsService.FiledHoliday(path);
        if (doc is null) return new HolidayLoad(null, "Holiday View's copy of the save could not be read. It is filed again with the next save.");
        _view = doc.Document.AtClubOnly();
        _key = key;
        return new HolidayLoad(_view, null);
    }
}

/// <summary>
/// What Holiday Mode could be shown, or the one reason it cannot: no career is open, the save has
/// not been read for it yet, or the filed copy could not be read.
/// </summary>
public sealed record HolidayLoad(HolidayView View, string Problem);
