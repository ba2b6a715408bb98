/*
 * Observable view model for one squad planner slot: init-only flags set at creation decide its
 * band and which marks it allows, while the player, marks, column and pitch texts and tones are
 * settable properties that raise change notifications for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadSlotEntry : ObservableObject
{
    public required string SlotKey { get; init; }
    public required bool IsFuture { get; init; }
    public bool IsTransfer { get; init; }
    public bool IsYouthTarget { get; init; }

    /// <summary>
    /// When flags overlap, youth target wins over transfer and transfer wins over future; a slot
    /// with none of them is Now.
    /// </summary>
    public SquadBand Band =>
        IsYouthTarget ? SquadBand.YouthTarget :
        IsTransfer ? SquadBand.Transfer :
        IsFuture ? SquadBand.Future :
        SquadBand.Now;

    public required int Index { get; init; }

    [ObservableProperty] public partial bool IsManual { get; set; }
    [ObservableProperty] public partial SquadPlannerPlayer? Player { get; set; }
    [ObservableProperty] public partial bool IsFutureSeason { get; set; }
    [ObservableProperty] public partial bool IsProspect { get; set; }
    [ObservableProperty] public partial bool IsRetraining { get; set; }

    /// <summary>
    /// The CanMark properties are computed and raise no notifications of their own, so they are
    /// raised here when Player changes; their other inputs are init-only, so Player is the only one
    /// that can change later.
    /// </summary>
    partial void OnPlayerChanged(SquadPlannerPlayer? value)
    {
        OnPropertyChanged(nameof(CanMarkRetraining));
        OnPropertyChanged(nameof(CanMarkFutureSeason));
        OnPropertyChanged(nameof(CanMarkProspect));
    }

    /// <summary>
    /// Retraining needs a non-transfer slot, future season a transfer slot, and prospect a slot
    /// that is neither future nor youth target; each also needs a player.
    /// </summary>
    public bool CanMarkRetraining => !IsTransfer && Player is not null;
    public bool CanMarkFutureSeason => IsTransfer && Player is not null;
    public bool CanMarkProspect => !IsFuture && !IsYouthTarget && Player is not null;
    [ObservableProperty] public partial string Column1Text { get; set; } = string.Empty;
    [ObservableProperty] public partial ScoreTone Column1Tone { get; set; }
    [ObservableProperty] public partial bool Column1Projected { get; set; }
    [ObservableProperty] public partial string Column2Text { get; set; } = string.Empty;
    [ObservableProperty] public partial ScoreTone Column2Tone { get; set; }
    [ObservableProperty] public partial bool Column2Projected { get; set; }
    [ObservableProperty] public partial string PitchFitText { get; set; } = string.Empty;
    [ObservableProperty] public partial ScoreTone PitchFitTone { get; set; }
    [ObservableProperty] public partial string PitchCaText { get; set; } = string.Empty;
    [ObservableProperty] public partial ScoreTone PitchCaTone { get; set; }
    [ObservableProperty] public partial bool PitchCaProjected { get; set; }
    [ObservableProperty] public partial SquadCombinedFigures? Combined { get; set; }
}
