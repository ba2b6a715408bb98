using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using FMDbApp.Controls;

namespace FMDbApp.ViewModels;

/// <summary>
/// One tile or tool link of the home screen: what it opens, its thumbnail, and the chips and note the loaded save
/// fills in under it.
/// </summary>
public sealed partial class HomeTile(PageThumbKind kind, string title, string blurb, string route) : ObservableObject
{
    public PageThumbKind Kind { get; } = kind;
    public string Title { get; } = title;
    public string Blurb { get; } = blurb;

    /// <summary>The Shell route the tile opens, which may carry its own query.</summary>
    public string Route { get; } = route;

    /// <summary>A tool link's icon glyph; empty for the thumbnail tiles.</summary>
    public string Icon { get; init; } = string.Empty;
    public bool IsIconGold { get; init; }

    /// <summary>A tile shown but not yet openable.</summary>
    public bool IsComingSoon { get; init; }

    /// <summary>The command the tile raises with itself as the parameter.</summary>
    public ICommand? OpenCommand { get; init; }

    /// <summary>The smaller tile opened from under this one, if any.</summary>
    public HomeTile? Companion { get; init; }
    public bool HasCompanion => Companion is not null;

    /// <summary>The tile's column in its row.</summary>
    public int Column { get; set; }

    /// <summary>False while no save is loaded; the tile then opens the import instead of its page.</summary>
    [ObservableProperty] public partial bool IsAvailable { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChips))] public partial IReadOnlyList<HomeChip> Chips { get; set; } = [];
    public bool HasChips => Chips.Count > 0;

    /// <summary>The line under the companion, e.g. how many new regens there are.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompanionNote))] public partial string CompanionNote { get; set; } = string.Empty;
    public bool HasCompanionNote => CompanionNote.Length > 0;
}

/// <summary>One short line under a home tile; an accent chip stands out from the plain ones.</summary>
public sealed record HomeChip(string Text, bool IsAccent = false);
