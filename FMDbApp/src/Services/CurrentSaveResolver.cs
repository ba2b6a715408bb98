#if !MOBILE
// Resolves which save file currently backs the signed-in career, so every
// surface that asks gets the same answer. The answer is remembered briefly per
// career and signed-in save so a burst of calls does the lookup only once.
using IxreVia.Contracts.Import;

namespace FMDbApp.Services;

public sealed class CurrentSaveResolver(PlayerDatabaseService playerDatabase)
{
    readonly PlayerDatabaseService _playerDatabase = playerDatabase;
    readonly object _gate = new();
    (uint Career, string Save, string Current, DateTime At)? _last;

    /// <summary>
    /// How long an answer is trusted. Two seconds covers a burst of calls
    /// while still noticing the next visit.
    /// </summary>
    static readonly TimeSpan Remember = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The save file backing the signed-in career's current data, as resolved
    /// from the saves found newest first, with their headers read once per
    /// lookup.
    /// </summary>
    public string ResolveCurrentSavePath()
    {
        var career = _playerDatabase.SaveCareerId;
        var signedIn = _playerDatabase.SavePath;
        lock (_gate)
        {
            if (_last is { } last && last.Career == career && last.Save == signedIn
                && DateTime.UtcNow - last.At < Remember)
                return last.Current;
        }
        var headers = new Dictionary<string, SaveHeader>(StringComparer.OrdinalIgnoreCase);
        SaveHeader? Header(string path)
            => headers.TryGetValue(path, out var h) ? h
             : headers[path] = FMDatabase.SaveHeaderReader.TryRead(path);
        var current = CurrentSave.Resolve(
            career,
            signedIn,
            SavesNewestFirst(),
            careerIdOf: p => Header(p)?.CareerId,
            gameDateOf: p => Header(p)?.GameDate);
        lock (_gate)
            _last = (career, signedIn, current, DateTime.UtcNow);
        return current;
    }

    /// <summary>Drop the remembered answer so the next ask learns the truth. For a
    /// caller that knows the truth just changed: signing in needs it, and harmless
    /// when nothing did.</summary>
    public void Forget()
    {
        lock (_gate) _last = null;
    }

    static IEnumerable<string> SavesNewestFirst()
    {
        foreach (var save in DatabaseCatalog.Saves())
            yield return save.Path;
    }
}
#endif
