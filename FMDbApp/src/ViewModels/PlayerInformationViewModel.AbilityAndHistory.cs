using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMDatabase;
using FMDbApp.Controls;
using FMReader.Models;
using FMScoring;
using FMTools;
using FMTools.Development;
using FMTools.Player;
using FMTools.Projection;
using FMTools.Suitability;
using Microsoft.Maui.Graphics;
using System.Globalization;
using System.Threading.Tasks;
using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;

namespace FMDbApp.ViewModels;

public sealed partial class PlayerInformationViewModel : ObservableObject
{
    /// <summary>
    /// Inverse of <see cref="HasTraits"/>: used by the page to know when to collapse the
    /// Traits section rather than showing an empty panel.
    /// </summary>
    public bool HasNoTraits => !HasTraits;

    /// <summary>
    /// Progression toward peak, computed from professionalism, determination, ambition,
    /// pressure, temperament, controversy, adaptability and age.
    /// </summary>
    public int? DevelopmentScore
    {
        get
        {
            FoundPlayer? player = Player;
            if (player == null) return null;
            DevelopmentInputs inputs = new(
                player.Professionalism,
                player.Attributes.Mental.Determination,
                player.Ambition,
                player.Pressure,
                player.Temperament,
                player.Controversy,
                player.Adaptability,
                player.Age);
            // Rebuilt on every read from whatever Player holds, so a snapshot is scored on that
            // snapshot's values.
            return DevelopmentScoreCalculator.Score(ref inputs);
        }
    }

    /// <summary>
    /// Nothing converts <c>int?</c> to <c>double</c> implicitly, so the ring needs its own
    /// non-nullable binding target.
    /// </summary>
    public double DevelopmentScoreValue => DevelopmentScore ?? 0;

    /// <summary>
    /// Height plus both feet, as one group's extras. The height is shown with the projected
    /// adult height beside it when there is one. Each foot is out of 20.
    /// </summary>
    public IReadOnlyList<AttributeExtraRow> PhysicalExtras
    {
        get
        {
            List<AttributeExtraRow> rows = new(6);
            if (HasHeight) rows.Add(new AttributeExtraRow("Height (cm)", HasProjectedHeight ? $"{HeightText} {ProjectedHeightText}" : HeightText, ProjectedHeightTooltip));
            // The foot row appears whenever a player is loaded. The height row needs a known
            // height.
            if (Player != null) rows.Add(new AttributeExtraRow("Left / right foot", $"{LeftFootText} / {RightFootText}", "How well he uses each foot, out of 20"));
            return rows;
        }
    }

    /// <summary>
    /// Short form of this player's position string for the header line.
    /// </summary>
    public string ShortPosition => FMDatabase.PositionFormatter.Abbreviate(Player?.Position);

    /// <summary>
    /// On a projected read the age shown is his peak age, marked as such.
    /// </summary>
    public string AgeText => IsFutureShown
        ? FutureAge.ToString(CultureInfo.InvariantCulture)
        : IsProjected && _projectedAttributes != null && PeakAge is { } peak
            ? $"{peak.ToString(CultureInfo.InvariantCulture)} (peak)"
            : (Player?.Age ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Where the trajectory says this player peaks, and not earlier than his age today.
    /// </summary>
    private int? PeakAge => _trajectory is { } t && Player is { } p
        ? Math.Max(t.PeakAge, p.Age)
        : null;

    public string AbilityLabel => IsFutureShown
        ? "At " + FutureAge.ToString(CultureInfo.InvariantCulture)
        : IsProjected && _projectedAttributes != null
            ? "Expected peak"
            : "Current";
    public string CurrentAbilityText => CurrentAbilityValue.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The band round the expected figure, from age and both abilities.
    /// </summary>
    public string ProjectedRangeText => !IsFutureShown && IsProjected && _projectedAttributes != null
        && Player is { } player
        && ProjectionRange.Bounds(player.Age, _projectedAbility, player.CurrentAbility, player.PotentialAbility) is var (lower, upper) && upper > lower
        ? $" ({lower.ToString(CultureInfo.InvariantCulture)}–{upper.ToString(CultureInfo.InvariantCulture)})"
        : string.Empty;
    public string PotentialAbilityText => PotentialAbilityValue.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hidden for an intake candidate.
    /// </summary>
    public bool HasReputation => Player != null && !IsIntakeCandidate;

    public string CurrentReputationText => Player?.CurrentReputation.ToString("N0", CultureInfo.InvariantCulture) ?? string.Empty;
    public string WorldReputationText => Player?.WorldReputation.ToString("N0", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The physical descriptors the save stores for him; empty when it holds none.
    /// </summary>
    public IReadOnlyList<string> PhysicalTraits => Player?.Traits ?? new List<string>();
    public double PotentialAbilityValue => Player?.PotentialAbility ?? 0;
    /// <summary>
    /// Precedence is a future step, then the projection (only once its attributes exist), then the
    /// save. AbilityLabel, the caption and the ring label follow the same order.
    /// </summary>
    public double CurrentAbilityValue => IsFutureShown ? _futureAbility : IsProjected && _projectedAttributes != null ? _projectedAbility : (Player?.CurrentAbility ?? 0);
    public string CurrentAbilityCaption => IsFutureShown
        ? $"Ability at {FutureAge}, projected"
        : IsProjected && _projectedAttributes != null ? "Expected peak ability" : "Current ability";
    public string CurrentAbilityRingLabel => IsFutureShown
        ? FutureAge.ToString(CultureInfo.InvariantCulture)
        : IsProjected && _projectedAttributes != null ? "PEAK" : "CA";

    /// <summary>
    /// The attributes shown: the future step's, the projection's or the save's, falling
    /// back to the save's when the chosen set is missing.
    /// </summary>
    public PlayerAttributes Attributes => (IsFutureShown
        ? _futureAttributes
        : IsProjected ? _projectedAttributes : Player?.Attributes) ?? Player?.Attributes ?? new PlayerAttributes();

    /// <summary>
    /// False on every future step, even one whose trajectory has not loaded yet.
    /// </summary>
    public bool CanProject => _projectedAttributes != null && !IsFutureReading;

    /// <summary>
    /// Explains a disabled Project button.
    /// </summary>
    public string ProjectTooltip => IsCurrentSnapshot
        ? CanProject
            ? "Show him at the ability his development lets him reach. " + ProjectionRange.For(Player?.Age ?? 0)
            : ProjectionNeedsPass
                ? "Attribute projection is part of the Backroom pass. Click to see what it brings."
                : _database.SupportsProjectedAttributes
                    ? Player is { } p && p.PotentialAbility > p.CurrentAbility
                        ? "No projection is stored for him: the last read of your save left him out. Save your game in Football Manager to project him."
                        : "There is no potential ability to project towards."
                    : "This career has no projection yet. The app reads your save again to work it out once the pass is here, which takes a minute or two; if it still has none after that, save your game in Football Manager."
        : "Projection is only available on the current reading. Step forward to Current to project him.";

    /// <summary>
    /// Projecting attributes needs the Backroom pass.
    /// </summary>
    public bool ProjectionNeedsPass => !_entitlements.Has("projection");

    /// <summary>Claims the pass from this button, for someone whose save still has no projection.</summary>
    [RelayCommand]
    private async Task AskForProjectionPassAsync()
    {
        // Checked here because the command has no CanExecute. Nothing happens when a projection is
        // already available or the pass is already held.
        if (!CanProject && ProjectionNeedsPass) await _pass.EnsureAsync("projection");
    }

    /// <summary>
    /// What the ring means on a projection: the expected outcome at his peak, not a reading
    /// of the game.
    /// </summary>
    public string? AbilityRingTooltip => IsProjected && _projectedAttributes != null
        ? $"Projected to reach {_projectedAbility} ability, the expected outcome rather than a promise. {ProjectionRange.For(Player?.Age ?? 0)}"
        : null;

    /// <summary>
    /// Every capture of this player the database holds.
    /// </summary>
    #region Observable properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHistory))]
    [NotifyPropertyChangedFor(nameof(ShowHistoryButton))]
    [NotifyPropertyChangedFor(nameof(HistoryButtonTooltip))]
    [NotifyPropertyChangedFor(nameof(SnapshotSubLabel))]
    [NotifyCanExecuteChangedFor(nameof(OpenHistoryCommand))]
    public partial IReadOnlyList<PlayerSnapshotDto> Snapshots { get; set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHistoryButton))]
    public partial bool IsHistoryOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSnapshotError))]
    public partial string? SnapshotError { get; set; }
    #endregion Observable properties

    public bool HasSnapshotError => !string.IsNullOrEmpty(SnapshotError);
    public bool HasHistory => Snapshots.Count > 0;

    /// <summary>
    /// Hidden while the history pane is open, and for a legend.
    /// </summary>
    public bool ShowHistoryButton => !IsHistoryOpen && !IsLegend;

    public string HistoryButtonText => CanProjectToAge ? "History and future" : "View history";

    public bool CanOpenHistory => HasHistory || CanProjectToAge;

    public string HistoryButtonTooltip
    {
        get
        {
            int count = Snapshots.Count;
            string past = count switch
            {
                0 => "No earlier snapshots of this player have been captured yet. A snapshot is taken at every import, one per season.",
                1 => "Step back to the one attribute snapshot taken of him at an earlier season's import.",
                _ => $"Step back through the {count} attribute snapshots taken of him at earlier seasons' imports.",
            };
            // The future sentence is added only when projecting forward by age is possible.
            return past + (CanProjectToAge ? " Step forward past Current to see him projected season by season, an estimate rather than a record." : string.Empty);
        }
    }

    /// <summary>
    /// Current means no snapshot picked and no seasons ahead. Either one alone makes it a past or
    /// future reading.
    /// </summary>
    public bool IsCurrentSnapshot => _selectedSnapshot < 0 && _seasonsAhead == 0;

    /// <summary>Null on the current reading, whose data is not a snapshot at all.</summary>
    public PlayerSnapshotDto? SelectedSnapshot => _selectedSnapshot < 0 || _selectedSnapshot >= Snapshots.Count
        ? null
        : Snapshots[_selectedSnapshot];

    public string SnapshotLabel => IsFutureReading
        ? "Age " + FutureAge.ToString(CultureInfo.InvariantCulture) + " · projected"
        : SelectedSnapshot is { } snapshot ? SnapshotDate(snapshot) : "Current";

    public string SnapshotSubLabel
    {
        get
        {
            if (IsFutureReading)
            {
                string ahead = _seasonsAhead == 1 ? "1 season ahead" : $"{_seasonsAhead} seasons ahead";
                return IsFutureShown
                    ? "Estimate · " + ahead + " · CA " + _futureAbility.ToString(CultureInfo.InvariantCulture)
                    : "Estimate · " + ahead;
            }
            if (SelectedSnapshot is not { } snapshot)
            {
                // Counts only the earlier snapshots, because the live reading is not one of them.
                return HasHistory ? $"Live from the save · {Snapshots.Count} earlier" : "Live from the save";
            }
            // The season always comes first. A zero age, a zero CA and a blank club are left out,
            // e.g. "2023/24 · CA 120".
            List<string> parts = new() { snapshot.Season };
            if (snapshot.Age > 0) parts.Add("aged " + snapshot.Age.ToString(CultureInfo.InvariantCulture));
            if (snapshot.CurrentAbility > 0) parts.Add("CA " + snapshot.CurrentAbility.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(snapshot.Club)) parts.Add(snapshot.Club!);
            return string.Join(" · ", parts);
        }
    }

    public string SnapshotTooltip => IsFutureReading
        ? "A projection of him, not a reading: the season-by-season path players like him took, from his attributes today. Open the red information icon for how far off it usually is."
        : IsCurrentSnapshot
            ? "The player as the save holds him now. Step left to go back through the snapshots taken at each season's import" +
              (CanProjectToAge ? ", or right to see him projected forward." : ".")
            : "The player as he was at the import that captured this season. Scores are recomputed from those attributes; the population figures, the projection and the face controls belong to today's reading and are withheld.";

    /// <summary>
    /// Null when there is no further step in that direction, and Go then does nothing.
    /// </summary>
    private (int Index, int FutureAge)? Step(bool newer) => PlayerTrajectoryInput.Step(_selectedSnapshot, _seasonsAhead, Snapshots.Count, MaxSeasonsAhead, newer);

    #region Actions
    [RelayCommand(CanExecute = nameof(CanOpenHistory))]
    private async Task OpenHistoryAsync()
    {
        // Checked again in case the command runs after the condition has changed.
        if (CanOpenHistory) IsHistoryOpen = true;
    }

    [RelayCommand]
    private void CloseHistory()
    {
        IsHistoryOpen = false;
        // Closing clears any error from a missing snapshot, so it is not shown when the pane opens
        // again.
        SnapshotError = null;
        // Back to the current reading from the save.
        SelectFuture(0);
        SelectSnapshot(-1);
    }

    [RelayCommand(CanExecute = nameof(CanShowOlder))]
    private void ShowOlder() => Go(Step(newer: false));

    [RelayCommand(CanExecute = nameof(CanShowNewer))]
    private void ShowNewer() => Go(Step(newer: true));

    private void Go((int Index, int FutureAge)? to)
    {
        if (to is not { } step) return;
        // Each step moves along one axis only. A change in seasons ahead goes to the future path,
        // and otherwise the snapshot index moves.
        if (step.FutureAge != _seasonsAhead) SelectFuture(step.FutureAge);
        else SelectSnapshot(step.Index);
    }

    private void SelectFuture(int seasonsAhead)
    {
        // Ignores a negative count, the step already shown, or one past the limit. Math.Max keeps
        // a negative MaxSeasonsAhead from blocking a return to 0.
        if (seasonsAhead < 0 || seasonsAhead == _seasonsAhead || seasonsAhead > Math.Max(MaxSeasonsAhead, 0)) return;

        // A future step and the peak projection are never shown together. Turning projection off
        // here means that stepping back to Current shows the save's own reading.
        if (seasonsAhead > 0 && IsProjected) IsProjected = false;
        _seasonsAhead = seasonsAhead;
        ShowFutureSeason();
        RefreshSnapshotFace();
        RefreshHistoryState();

        if (Player is { } player)
        {
            // A future step withholds the figures that belong to today. Back at 0 the database's
            // usual status line returns.
            StatusMessage = IsFutureReading
                ? $"{player.Name} · projected to age {FutureAge}: an estimate, not a record. Population figures, price and faces are today's and are withheld."
                : player.Name + " · " + _database.StatusLine;
        }
    }

    /// <summary>Builds the trajectory's projected attributes, ability and age for the step it is on.</summary>
    private void ShowFutureSeason()
    {
        // Cleared first, so a step the trajectory has no point for never keeps the previous step's
        // figures. Attributes then falls back to the save's.
        _futureAttributes = null;
        _futureAbility = 0;
        if (IsFutureReading && Player is { } player)
        {
            if (_trajectory?.At(FutureAge) is { } point)
            {
                _futureAttributes = PlayerTrajectoryInput.AttributesAt(player, point);
                _futureAbility = point.CurrentAbility;
            }
            else if (_trajectory == null)
            {
                // The trajectory is loaded without waiting for it. A trajectory that is loaded but
                // has no point for this age starts no second load.
                _ = LoadTrajectoryAsync();
            }
        }
        // A future step keeps the position picked.
        RefreshFromAttributes(resetSelectedPosition: false);
        OnFutureChanged();
    }

    /// <summary>
    /// Shows the snapshot at <paramref name="index"/>, or the save's current reading for -1,
    /// keeping the picked position and role when the new reading still has them.
    /// </summary>
    private void SelectSnapshot(int index)
    {
        // A null _row means no player is loaded. Asking for the reading already shown does
        // nothing, so CloseHistory can call this with -1 freely.
        if (_row == null || index < -1 || index >= Snapshots.Count || index == _selectedSnapshot) return;

        PlayerRow row;
        if (index < 0)
        {
            row = _row;
            _snapshotRow = null;
        }
        else
        {
            PlayerRow? seasonRow = _database.FindSeasonAttributes(_row.UniqueId, Snapshots[index].Season);
            // A season row that is missing leaves _selectedSnapshot and Player as they were. Only
            // the status and error text change.
            if (seasonRow == null)
            {
                StatusMessage = "The " + Snapshots[index].Season + " snapshot is no longer in this database.";
                SnapshotError = StatusMessage;
                return;
            }
            // The stripped row is kept in _snapshotRow as well as being shown.
            row = _snapshotRow = PlayerDetailService.WithoutDerivedColumns(seasonRow);
        }

        // Read before Player is replaced, so they can be picked again if the new reading still
        // offers that position.
        string? pickedPosition = SelectedPositionId;
        string? pickedRole = SelectedRoleId;
        // Set before Player is assigned, so anything reacting to the new Player already sees the
        // new index.
        _selectedSnapshot = index;
        SnapshotError = null;
        Player = PlayerRowMapper.ToFoundPlayer(row);
        if (pickedPosition != null && _positionSummaries.Any(s => s.PositionId == pickedPosition))
        {
            SelectedPositionId = pickedPosition;
            // The role is only restored when its position was, because a role belongs to the
            // chosen position.
            if (pickedRole != null && RoleExists(pickedRole)) SelectedRoleId = pickedRole;
        }
        RefreshSnapshotFace();
        RefreshHistoryState();

        // The current reading gets the plain status line. A snapshot explains which figures were
        // recomputed and which were kept from its import.
        StatusMessage = IsCurrentSnapshot
            ? row.Name + " · " + _database.StatusLine
            : $"{row.Name} · as he was on {SnapshotLabel} ({Snapshots[index].Season}), from that season's import. "
              + "Scores are recomputed from the snapshot and the face is his at that age; effective CA and standout skills are as that import measured them, where it kept them, and projection is withheld.";
    }

    private bool RoleExists(string roleKey) =>
        _positionSummaries.Any(s => s.InPossessionResults.Concat(s.OutOfPossessionResults).Any(r => RoleKey(r) == roleKey));

    /// <summary>
    /// _selectedSnapshot and _seasonsAhead are plain fields that raise no change events. Any
    /// property that reads them must be notified from here or from OnFutureChanged, or the page
    /// keeps showing the old reading.
    /// </summary>
    private void RefreshHistoryState()
    {
        OnPropertyChanged(nameof(IsCurrentSnapshot));
        OnPropertyChanged(nameof(SelectedSnapshot));
        OnPropertyChanged(nameof(SnapshotLabel));
        OnPropertyChanged(nameof(SnapshotSubLabel));
        OnPropertyChanged(nameof(SnapshotTooltip));
        OnPropertyChanged(nameof(CanShowOlder));
        OnPropertyChanged(nameof(CanShowNewer));
        OnPropertyChanged(nameof(CanFindSimilarPlayers));
        OnPropertyChanged(nameof(CanGenerateFace));
        OnPropertyChanged(nameof(HasGeneratedFace));
        OnPropertyChanged(nameof(ShowAgeFace));
        OnPropertyChanged(nameof(CanAgeFace));
        OnPropertyChanged(nameof(ShowFaceHistory));
        OnPropertyChanged(nameof(ProjectTooltip));
        OnPropertyChanged(nameof(LikelyPriceText));
        OnPropertyChanged(nameof(HasLikelyPrice));
        OnPropertyChanged(nameof(LikelyPriceTooltip));
        OnPropertyChanged(nameof(SquadFitText));
        OnPropertyChanged(nameof(HasSquadFit));
        OnPropertyChanged(nameof(WorkPermitText));
        OnPropertyChanged(nameof(HasWorkPermit));
        OnPropertyChanged(nameof(WorkPermitTooltip));
        OnPropertyChanged(nameof(CanProject));
        OnPropertyChanged(nameof(HistoryButtonText));
        OnPropertyChanged(nameof(HistoryButtonTooltip));
        OnPropertyChanged(nameof(CanOpenHistory));
        // The future-dependent properties are raised as well, because the history position decides
        // whether a future reading is shown.
        OnFutureChanged();
        ShowOlderCommand.NotifyCanExecuteChanged();
        ShowNewerCommand.NotifyCanExecuteChanged();
        OpenHistoryCommand.NotifyCanExecuteChanged();
    }

    private void OnFutureChanged()
    {
        OnPropertyChanged(nameof(IsFutureReading));
        OnPropertyChanged(nameof(FutureAge));
        OnPropertyChanged(nameof(AgeText));
        OnPropertyChanged(nameof(ShowPlayingPickers));
        OnPropertyChanged(nameof(ProjectionBanner));
        OnPropertyChanged(nameof(ProjectionNote));
        OnPropertyChanged(nameof(TodayAttributes));
        OnPropertyChanged(nameof(SnapshotLabel));
        OnPropertyChanged(nameof(SnapshotSubLabel));
        OnPropertyChanged(nameof(SnapshotTooltip));
    }

    private void ResetHistory(IReadOnlyList<PlayerSnapshotDto> snapshots)
    {
        // The index is reset before Snapshots is replaced. The notifications raised by that setter
        // then describe the current reading rather than an old index into a new list.
        _selectedSnapshot = -1;
        ResetFuture();
        Snapshots = snapshots;
        IsHistoryOpen = false;
        SnapshotError = null;
        RefreshHistoryState();
    }

    /// <summary>
    /// Picks the face shown through history. The current reading and a projected age show
    /// the save's own portrait. For a player who is not a real one, a snapshot shows the
    /// generated face filed at or before its age, or else the earliest on file, and then
    /// materialises him at that age.
    /// </summary>
    private void RefreshSnapshotFace()
    {
        // The current reading and every projected age share the save's portrait.
        if (IsCurrentSnapshot || IsFutureReading)
        {
            PlayerFaceImageBytes = _currentPortrait;
            PlayerFaceStatus = _currentPortraitStatus;
            return;
        }
        // For a real player the face already on screen is left as it is.
        if (IsRealPlayer)
        {
            return;
        }

        // An age of 0 (no snapshot, or its age unknown) falls through to the last face on file.
        int age = SelectedSnapshot?.Age ?? 0;
        ShowFiledSnapshotFace(age);

        // The filed face shows at once. The face at the snapshot's age replaces it later, without
        // waiting, and only when the age is known.
        if (_faceSubject is { } subject && age > 0)
        {
            _ = ShowFaceAtAgeAsync(subject, age);
        }
    }

    /// <summary>Shows the generated face on file for the snapshot's age.</summary>
    private void ShowFiledSnapshotFace(int age)
    {
        IReadOnlyList<GeneratedFaceRecord> faces = FaceRecords;
        if (faces.Count == 0)
        {
            return;
        }

        // The first face filed at or before the age; otherwise the last one on file.
        GeneratedFaceRecord? record = age > 0
            ? faces.FirstOrDefault(r => r.Age is { } a && a <= age)
            : null;
        // Also taken when no age is known or no face is filed at or before it.
        record ??= faces[^1];
        byte[]? bytes = _faceHistory.TryReadImage(record);
        // An image that cannot be read leaves the previous face and status in place.
        if (bytes == null)
        {
            return;
        }
        PlayerFaceImageBytes = bytes;
        PlayerFaceStatus = record.Age is { } filedAge
            ? "His generated face as filed at age " + filedAge.ToString(CultureInfo.InvariantCulture) + " - the one he had at this snapshot."
            : "The earliest generated face on file for him.";
    }
    #endregion Actions
}
