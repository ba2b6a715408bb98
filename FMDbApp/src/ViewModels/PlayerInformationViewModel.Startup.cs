using CommunityToolkit.Mvvm.ComponentModel;
using FMReader.Models;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.ViewModels;

/// <summary>The page's start, the history steps' availability and the face at a snapshot's age.</summary>
public sealed partial class PlayerInformationViewModel
{
    bool _attached;

    /// <summary>True while the page is being brought up; the page clears it.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    public bool CanShowOlder => Step(newer: false) is not null;

    public bool CanShowNewer => Step(newer: true) is not null;

    public bool HasDevelopmentScore => DevelopmentScore is not null;

    /// <summary>
    /// Runs on every appearance: the first one subscribes to the pass, database and non-cheat changes; each one waits
    /// for the figure mode, so the page opens in the right one.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        IsBusy = true;
        if (!_attached)
        {
            _attached = true;
            Attach();
        }
        await _nonCheat.FiguresAsync();
    }

    /// <summary>
    /// Replaces the filed face with his face drawn at <paramref name="age"/>, while that snapshot is still the one shown.
    /// </summary>
    private async Task ShowFaceAtAgeAsync(FoundPlayer subject, int age)
    {
        var version = Volatile.Read(ref _portraitVersion);
        byte[]? bytes = await _localFaces.PortraitAtAgeAsync(subject, age);
        if (bytes is null)
            return;
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // A newer portrait, another snapshot or a return to today leaves the face as it is.
            if (Volatile.Read(ref _portraitVersion) != version || IsCurrentSnapshot || IsFutureReading || SelectedSnapshot?.Age != age)
                return;
            PlayerFaceImageBytes = bytes;
            PlayerFaceStatus = "His face at " + age.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + StatusSuffix(subject, age);
        });
    }

    /// <summary>
    /// What the status line adds after a portrait's source: the look changes drawn for him at that age, and on a
    /// first drawn face that its versions are kept.
    /// </summary>
    private string StatusSuffix(FoundPlayer? player, int? age, bool opening = false)
        => LooksNote(_localFaces.LookChangesFor(player, age)) + (opening ? " Earlier faces are kept in his face history." : "");

    /// <summary>A skill column's key as the search page names it; an unknown key stays as it is.</summary>
    private static string SkillDisplayName(string key)
        => IxreVia.Contracts.MatchEngineSkillDescriptions.Find(key) is { } skill
            ? IxreVia.ViewModels.Players.PlayerSearchViewModel.SkillDisplayName(skill)
            : key;
}
