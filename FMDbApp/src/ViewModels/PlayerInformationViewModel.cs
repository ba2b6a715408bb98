/*
 * Shell navigation fills this view model through the query parameters for player id, intake
 * candidate, intake player and legend, and it holds a player's portrait, position, tactic and
 * projection state for binding. The attribute-marked partial properties get their change
 * notification from the toolkit's source generator. Several computed flags, such as HasFaceImage
 * and TodayAttributes, are refreshed through NotifyPropertyChangedFor on the properties they read.
 * Projection to a later age is gated by the loaded row, the player's age and an entitlement check,
 * and the number of seasons ahead decides whether a future reading is shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using IxreVia.Application.Players;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using FMDbApp.Models;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMReader.Models;
using FMTools.Graphics;
using FMTools.Player;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMDbApp.ViewModels;

[QueryProperty(nameof(PlayerId), "playerId")]
[QueryProperty(nameof(IntakeCandidate), "intakeCandidate")]
[QueryProperty(nameof(IntakePlayer), "intakePlayer")]
[QueryProperty(nameof(Legend), "legend")]
public sealed partial class PlayerInformationViewModel : ObservableObject
{
    readonly PlayerPortraitResolver _portraits;
    readonly RemoteFacePortraits _localFaces;
    readonly PlayerScoreDialogService _scoreDialogs;
    int _portraitVersion;
    byte[]? _currentPortrait;
    string? _currentPortraitStatus;

    FoundPlayer? _faceSubject;

    int _snapshotFaceVersion;
    int _selectedSnapshot;
    System.Collections.Generic.IReadOnlyList<PositionSuitabilitySummary>? _positionSummaries;
    PlayerRow? _row;
    PlayerRow? _snapshotRow;
    PlayerAttributes? _projectedAttributes;
    int _projectedAbility;
    PlayerRow? _projectedRow;
    HeightProjectionResult _projectedHeight;
    PlayerTrajectory _trajectory;
    PlayerAttributes? _futureAttributes;
    int _futureAbility;
    LikelyPriceDto _likelyPrice;
    const int PanelRingCount = 3;
    System.Collections.Generic.IReadOnlyList<RatingScore>? _positionScores;
    System.Collections.Generic.IReadOnlyList<MatchEngineScore>? _matchEngineScores;
    System.Collections.Generic.IReadOnlyList<RatingScore>? _inPossessionRoleScores;
    System.Collections.Generic.IReadOnlyList<RatingScore>? _outOfPossessionRoleScores;
    FoundPlayer? _loadedCandidate;
    const int TacticFitSlotTabs = 3;
    int _tacticsGeneration;
    System.Collections.Generic.List<(SavedTacticChoice Tactic, System.Collections.Generic.IReadOnlyList<SquadTacticPanel> Panels)>? _tactics;
    string? _tacticFitTactic;
    string? _tacticFitSlot;

    [ObservableProperty]
    public partial FoundPlayer? Player { get; set; }

    [ObservableProperty]
    public partial string? PlayerId { get; set; }

    [ObservableProperty]
    public partial string? IntakeCandidate { get; set; }

    [ObservableProperty]
    public partial string? IntakePlayer { get; set; }

    [ObservableProperty]
    public partial string? Legend { get; set; }

    /// <summary>
    /// Bindings to CanGenerateFace and ShowHistoryButton re-read their values whenever this flag
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGenerateFace))]
    [NotifyPropertyChangedFor(nameof(ShowHistoryButton))]
    public partial bool IsLegend { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSilhouette))]
    [NotifyPropertyChangedFor(nameof(HasFaceImage))]
    public partial byte[]? PlayerFaceImageBytes { get; set; }

    /// <summary>
    /// A null array and a zero-length array both count as no image, so an empty download still
    /// shows the silhouette.
    /// </summary>
    public bool HasFaceImage
    {
        get
        {
            var bytes = PlayerFaceImageBytes;
            return bytes is not null && bytes.Length > 0;
        }
    }

    [ObservableProperty]
    public partial string? PlayerFaceStatus { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TodayAttributes))]
    public partial bool IsProjected { get; set; }

    /// <summary>
    /// The labels are copied into a new list once, when the view model is built, so later picker
    /// bindings read this fixed list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> PlayingTimeChoices { get; } = [.. IxreVia.Application.Players.PlayerTrajectoryInput.PlayingTimeChoices.Select(c => c.Label)];

    [ObservableProperty] public partial string? NextSeasonPlaying { get; set; }
    [ObservableProperty] public partial string? LaterPlaying { get; set; }

    public bool ShowPlayingPickers => IsFutureReading;

    [ObservableProperty] public partial string? ProjectionStatus { get; set; }
    [ObservableProperty] public partial bool ShowProjectionNote { get; set; }

    /// <summary>
    /// Projection needs a loaded row, a player aged strictly between 0 and 40, and the "projection"
    /// entitlement. Ages 0 and 40 are both rejected.
    /// </summary>
    public bool CanProjectToAge
    {
        get
        {
            if (_row is null || Player is not { } p || p.Age <= 0 || p.Age >= 40)
            {
                return false;
            }

            return _entitlements.Has("projection");
        }
    }

    /// <summary>
    /// For a player aged 23 this gives 40 − 23 = 17 seasons. Player! relies on CanProjectToAge
    /// having already confirmed that Player is not null, and the value is 0 whenever projection is
    /// unavailable.
    /// </summary>
    int MaxSeasonsAhead => CanProjectToAge ? 40 - Player!.Age : 0;

    public bool IsFutureReading => _seasonsAhead > 0;

    /// <summary>
    /// For example, age 23 with two seasons ahead gives 25. With no player, only the seasons-ahead
    /// count is returned.
    /// </summary>
    public int FutureAge => (Player?.Age ?? 0) + _seasonsAhead;

    /// <summary>
    /// TrimEnd drops the trailing space that is left when ProjectionStatus is null or empty.
    /// </summary>
    public string ProjectionBanner =>
        $"Projected: an estimate of him at {FutureAge}, not a record. {ProjectionStatus}".TrimEnd();

    public string ProjectionNote
    {
        get
        {
            if (!IsFutureReading)
            {
                return string.Empty;
            }

            return IxreVia.Application.Players.PlayerTrajectoryInput.Explain(_seasonsAhead, FutureAge);
        }
    }

    /// <summary>
    /// This is non-null only while a projected or future view replaces the displayed attributes, so
    /// today's values remain available; otherwise it is null.
    /// </summary>
    public PlayerAttributes? TodayAttributes =>
        ((IsProjected && CanProject) || IsFutureShown) ? Player?.Attributes : null;

    /// <summary>
    /// A positive seasons-ahead count alone is not enough: the future attributes must already have
    /// been computed.
    /// </summary>
    bool IsFutureShown => IsFutureReading && _futureAttributes is not null;

    [ObservableProperty] public partial string? StatusMessage { get; set; }

    [ObservableProperty] public partial string? SaveName { get; set; }
}
