using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;
using FMPlayerDb;

namespace FMDbApp.Services;

/// <summary>
/// Non-cheat mode: the figures show as league stars rather than the game's
/// own numbers, and the editing routes and builders are hidden.
/// </summary>
public sealed class NonCheatMode
{
    public const string SettingKey = "non-cheat-mode";

    /// <summary>The settings keys of the figure scales shown outside non-cheat mode.</summary>
    public const string RoleSettingKey = "role-figures";
    public const string AbilitySettingKey = "ability-figures";

    private readonly IUserSettings _settings;
    private readonly PlayerDatabaseService _database;

    /// <summary>
    /// The figure scales the figures show in, whichever mode is on. Outside
    /// non-cheat mode the user's two figure settings make them; with it on,
    /// they are the league stars read for the managed club.
    /// </summary>
    public FigureFormat Figures => IsOn ? _nonCheatFigures : FigureFormat.Numbers(Ability, Role);
    /// <summary>
    /// The fixed non-cheat figures stand until the first read succeeds.
    /// </summary>
    private FigureFormat _nonCheatFigures = FigureFormat.NonCheatFixed;
    private int _starsGeneration = -1;
    /// <summary>
    /// The read in flight. It is cleared when it ends, so a later save generation starts a fresh
    /// one.
    /// </summary>
    private Task? _reading;

    /// <summary>
    /// The figures now -- reading the effective abilities first, off the main
    /// thread, when the figures aren't current.
    /// </summary>
    public async Task<FigureFormat> FiguresAsync()
    {
        // Callers arriving while a read runs await that same task instead of starting another.
        if (IsOn && _starsGeneration != _database.Generation) await (_reading ??= ReadLeagueAsync());
        return Figures;
    }

    private async Task ReadLeagueAsync()
    {
        // Taken before reading. If the save changes mid-read, the stored generation stays behind
        // and the next call reads again.
        var generation = _database.Generation;
        try
        {
            _nonCheatFigures = FigureFormat.ForNonCheat(await Task.Run(() =>
            {
                var club = _database.ManagedClubId();
                // A club id of 0 gives no stars rather than a league read.
                if (club is 0) return LeagueStars.None;
                var keys = ScoredPositions.All.Select(p => p.Key).ToArray();
                return LeagueStars.From(_database.Read(q => q.ReadLeagueEffectiveCa(club, keys)));
            }));
            // Only for the save that was read.
            _starsGeneration = generation;
            // Pages hear of new figures only after a successful read; a failed read raises no
            // event.
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The save moved under the reading, or it could not be read: the
            // figures stand unchanged and are not read again for this save.
            _starsGeneration = generation;
        }
        finally { _reading = null; }
    }

    /// <summary>The role, in the active view, of the figure that stands for an ability.</summary>
    public RoleFigure Role { get; private set; }

    public async Task SetRoleAsync(RoleFigure role)
    {
        // An unchanged value neither raises Changed nor touches the file. Pages are told before
        // the setting is written.
        if (Role == role) return;
        Role = role;
        Changed?.Invoke();
        await _settings.SetAsync(RoleSettingKey, role);
    }

    /// <summary>The ability behind a two-part figure: current, or the top it can reach.</summary>
    public AbilityFigure Ability { get; private set; }

    public async Task SetAbilityAsync(AbilityFigure ability)
    {
        if (Ability == ability) return;
        Ability = ability;
        Changed?.Invoke();
        await _settings.SetAsync(AbilitySettingKey, ability);
    }

    public bool IsOn { get; private set; }

    /// <summary>Whether the mode is offered at all; off in this build.</summary>
    public static bool Offered { get; } = false;

    /// <summary>
    /// The routes hidden in non-cheat mode: the editors.
    /// </summary>
    public static IReadOnlySet<string> HiddenRoutes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "RegenWatcher",
        "ManagerEditor",
    };

    /// <summary>Whether the builder pages are allowed: not in non-cheat mode.</summary>
    public bool AllowsBuilders => !IsOn;

    /// <summary>Whether a route belongs in the navigation.</summary>
    public bool Allows(string route) => !IsOn || !HiddenRoutes.Contains(route);

    /// <summary>Fires when the mode or the figures change, so open pages can look again.</summary>
    public event Action? Changed;

    public NonCheatMode(LocalUserSettings settings, PlayerDatabaseService database)
    {
        _settings = settings;
        _database = database;
        // While Offered is false, the stored setting is ignored and the mode always starts off.
        IsOn = Offered && settings.Get<bool>(SettingKey);
        // A missing or unreadable setting gives the enum's default value.
        Ability = settings.Get<AbilityFigure>(AbilitySettingKey);
        Role = settings.Get<RoleFigure>(RoleSettingKey);
    }

    public async Task SetAsync(bool on)
    {
        // When the mode is not offered or already in that state, nothing fires and nothing is
        // written.
        if (!Offered || IsOn == on) return;
        IsOn = on;
        Changed?.Invoke();
        await _settings.SetAsync(SettingKey, on);
        // Read the stars now, so they are ready when the figures are next wanted.
        if (on) _ = FiguresAsync();
    }
}
