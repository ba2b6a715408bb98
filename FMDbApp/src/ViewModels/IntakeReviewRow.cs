using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using FMDbApp.Controls;
using FMDbApp.Services;
using FMReader;
using FMReader.Models;

namespace FMDbApp.ViewModels;

/// <summary>
/// A found player, shaped as one row of the intake review table.
/// </summary>
public sealed partial class IntakeReviewRow : ObservableObject
{
    /// <summary>
    /// The effective figures start as a muted dash until they are worked out and set later. The
    /// empty lists keep HasProjection false and give bindings no null to read.
    /// </summary>
    public IntakeReviewRow(int index, FoundPlayer player, bool isPoolRecord = false)
    {
        Index = index;
        Player = player;
        IsPoolRecord = isPoolRecord;
        Figures = FigureFormat.Full;
        EffectiveCa = "—";
        EffectiveCaPosition = string.Empty;
        EffectiveCaColour = ThemeColors.TextMoreMuted;
        PeakEffectiveCa = "—";
        PeakEffectiveCaPosition = string.Empty;
        PeakEffectiveCaColour = ThemeColors.TextMoreMuted;
        Standout = System.Array.Empty<StandoutAttribute>();
        Becomes = System.Array.Empty<StandoutAttribute>();
        Peak = string.Empty;
    }

    /// <summary>The row's zero-based position; <see cref="Number"/> shows it one-based.</summary>
    public int Index { get; }

    /// <summary>The found player this row shows.</summary>
    public FoundPlayer Player { get; }

    public bool IsPoolRecord { get; }

    /// <summary>
    /// The one-based row number, zero-padded so the column lines up.
    /// </summary>
    public string Number => (Index + 1).ToString("00");

    public string Name => Player.Name;

    /// <summary>
    /// An empty position shows as a dash rather than a blank cell.
    /// </summary>
    public string Position => Player.Position.Length > 0 ? Player.Position : "—";

    public string Nation => Player.NationName.Length > 0 ? Player.NationName : "—";

    /// <summary>How the ability figures are shown; full figures unless set.</summary>
    public FigureFormat Figures { get; init; }

    /// <summary>
    /// Figures is init-only, so the ability cells never need a change notice.
    /// </summary>
    public string CurrentAbility => IntakeRowFormat.AbilityCell(Figures, Player.CurrentAbility);

    public string PotentialAbility => IntakeRowFormat.AbilityCell(Figures, Player.PotentialAbility);

    /// <summary>
    /// Green for a potential ability of 160 or more, when abilities are shown.
    /// </summary>
    public Microsoft.Maui.Graphics.Color PotentialColour =>
        Figures.ShowsAbility && Player.PotentialAbility >= 160
            ? ThemeColors.Green
            : ThemeColors.TextPrimary;

    [ObservableProperty]
    public partial string EffectiveCa { get; set; }

    [ObservableProperty]
    public partial string EffectiveCaPosition { get; set; }

    [ObservableProperty]
    public partial Microsoft.Maui.Graphics.Color EffectiveCaColour { get; set; }

    [ObservableProperty]
    public partial string PeakEffectiveCa { get; set; }

    [ObservableProperty]
    public partial string PeakEffectiveCaPosition { get; set; }

    [ObservableProperty]
    public partial Microsoft.Maui.Graphics.Color PeakEffectiveCaColour { get; set; }

    /// <summary>
    /// Fixed at creation, unlike Becomes, which can be filled in afterwards.
    /// </summary>
    public IReadOnlyList<StandoutAttribute> Standout { get; set; }

    /// <summary>
    /// HasProjection is computed, so it must be re-announced when Becomes changes or its binding
    /// keeps the old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjection))]
    public partial IReadOnlyList<StandoutAttribute> Becomes { get; set; }

    [ObservableProperty]
    public partial string Peak { get; set; }

    /// <summary>True when <see cref="Becomes"/> holds anything.</summary>
    public bool HasProjection => Becomes.Count > 0;

    /// <summary>
    /// Changing Portrait also re-announces HasPortrait for the same reason.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPortrait))]
    public partial byte[]? Portrait { get; set; }

    public bool HasPortrait => Portrait != null;

    public System.Windows.Input.ICommand OpenCommand { get; set; }
}
