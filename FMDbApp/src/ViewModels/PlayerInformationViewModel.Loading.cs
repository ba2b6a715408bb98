namespace FMDbApp.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using IxreVia.Application.Legends;
using FMDbApp.Models;
using FMDbApp.Services;
using FMDbApp.Services.Pass;
using FMReader.Models;
using FMTools;
using FMTools.Graphics;
using FMTools.Player;
using FMTools.Projection;
using FMTools.Suitability;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

public sealed partial class PlayerInformationViewModel : ObservableObject
{
    private readonly NonCheatMode _nonCheat;
    private readonly PassPromptService _pass;
    private readonly EntitlementService _entitlements;
    private readonly PlayerDatabaseService _database;
    private readonly FaceHistoryDialogService _faceHistoryDialogs;
    private readonly PlayerImageWriter _imageWriter;
    private readonly GeneratedFaceHistory _faceHistory;
    private readonly IntakeCandidateStore _intake;
    private readonly LegendStore _legends;
    private readonly SaveWatchService _saves;

    /// <summary>Projects his ability at each age he has not lived out yet.</summary>
    private readonly IPlayerTrajectoryProjector _trajectories;

    /// <summary>
    /// How many seasons ahead the reading is now - 0 is the player as he is today.
    /// </summary>
    private int _seasonsAhead;
    private int _trajectoryVersion;
    private string? _loadedSubject;

    /// <summary>The look changes as one sentence for the status line, or nothing when there are none.</summary>
    private static string LooksNote(IReadOnlyList<LookChange> changes)
    {
        // An empty list gives "", so the status line gains nothing. Otherwise the note starts with
        // a space to follow the sentence before it.
        if (changes.Count != 0)
        {
            return " Look changes: " + string.Join("; ", changes.Select(change => change.Describe())) + ".";
        }

        return "";
    }

    /// <summary>The snapshot's game date as "d MMM yyyy", or its season when the date cannot be read.</summary>
    private static string SnapshotDate(PlayerSnapshotDto snapshot)
    {
        // GameDate is parsed culture-invariantly; when it cannot be parsed, the season label
        // stands in.
        if (!DateOnly.TryParse(snapshot.GameDate, CultureInfo.InvariantCulture, out DateOnly date))
        {
            return snapshot.Season;
        }

        return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A database row's own flag wins. Otherwise he counts as a goalkeeper only with a goalkeeper
    /// rating of exactly 20. With no player at all the lifted comparison gives false.
    /// </summary>
    public bool IsGoalkeeper => _row?.IsGoalkeeper ?? Player?.Positions.Goalkeeper == 20;

    public IReadOnlyDictionary<string, AttributeTier> AttributeTierByKey =>
        BuildAttributeTierMap(_positionSummaries, SelectedPositionId, SelectedRoleId);

    public PlayerInformationViewModel(
        PlayerDatabaseService database,
        FaceHistoryDialogService faceHistoryDialogs,
        PlayerImageWriter imageWriter,
        GeneratedFaceHistory faceHistory,
        IntakeCandidateStore intake,
        LegendStore legends,
        PlayerPortraitResolver portraits,
        RemoteFacePortraits localFaces,
        PlayerScoreDialogService scoreDialogs,
        EntitlementService entitlements,
        IPlayerTrajectoryProjector trajectories,
        PassPromptService pass,
        NonCheatMode nonCheat,
        SaveWatchService saves
    )
    {
        _saves = saves;
        _nonCheat = nonCheat;
        _pass = pass;
        _entitlements = entitlements;
        // Computed properties that have no generated notifier are re-raised here whenever a value
        // they read changes. A new derived property needs a line here, or its bindings stay stale.
        PropertyChanged += (_, e) =>
        {
            if (
                e.PropertyName is nameof(HeightText)
                or nameof(ProjectedHeightText)
                or nameof(LeftFootText)
                or nameof(Player)
            )
            {
                OnPropertyChanged(nameof(PhysicalExtras));
            }
            if (
                e.PropertyName
                is nameof(CurrentAbilityValue)
                    or nameof(CurrentAbilityCaption)
                    or nameof(Player)
            )
            {
                OnPropertyChanged(nameof(AbilityLabel));
                OnPropertyChanged(nameof(CurrentAbilityText));
            }
            if (e.PropertyName is nameof(PotentialAbilityValue) or nameof(Player))
            {
                OnPropertyChanged(nameof(PotentialAbilityText));
            }
            if (e.PropertyName is nameof(IsIntakeCandidate) or nameof(Player))
            {
                OnPropertyChanged(nameof(HasReputation));
                OnPropertyChanged(nameof(CurrentReputationText));
                OnPropertyChanged(nameof(WorldReputationText));
                OnPropertyChanged(nameof(ShortPosition));
            }
            if (e.PropertyName is nameof(HasTraits) or nameof(Player))
            {
                OnPropertyChanged(nameof(PhysicalTraits));
            }
            if (e.PropertyName == nameof(SelectedRoleScore))
            {
                OnPropertyChanged(nameof(HasSelectedRoleScore));
            }
            if (e.PropertyName == nameof(TopPositionScores))
            {
                OnPropertyChanged(nameof(HeadlinePositionScore));
            }
            else if (e.PropertyName == nameof(TopMatchEngineScores))
            {
                OnPropertyChanged(nameof(HeadlineMatchEngineScore));
                OnPropertyChanged(nameof(LacksEffectiveCa));
                OnPropertyChanged(nameof(HeadlineStarsText));
                OnPropertyChanged(nameof(HeadlineStarsCaption));
                OnPropertyChanged(nameof(PeakEffectiveCaText));
                OnPropertyChanged(nameof(ShowsPeakEffectiveCa));
                OnPropertyChanged(nameof(PeakEffectiveCaTooltip));
            }
            if (e.PropertyName == nameof(HasDevelopmentScore))
            {
                OnPropertyChanged(nameof(ShowsDevelopmentScore));
                OnPropertyChanged(nameof(ShowsDevelopmentBand));
                OnPropertyChanged(nameof(DevelopmentBandText));
            }
            if (e.PropertyName == nameof(HasMoreMatchEngineScores))
            {
                OnPropertyChanged(nameof(ShowsAllMatchEngineScores));
            }
        };
        _trajectories = trajectories;
        _database = database;
        _faceHistoryDialogs = faceHistoryDialogs;
        _imageWriter = imageWriter;
        _faceHistory = faceHistory;
        _intake = intake;
        _legends = legends;
        _portraits = portraits;
        _localFaces = localFaces;
        _scoreDialogs = scoreDialogs;
        // Set last. SaveName raises PropertyChanged, which the handler above ignores.
        SaveName = database.SaveLabel;
    }

    /// <summary>
    /// Shows a FM Titans legend read straight off the shipped catalogue. He is not a
    /// row in this save, so there is no season history to read and none of the
    /// club/money fields that only a database row carries. His portrait is the
    /// catalogue's own (see <see cref="LegendStore.PortraitPath"/>); a legend with no
    /// picture gets the silhouette instead.
    /// </summary>
    private void LoadLegend(string name)
    {
        LegendCandidate? candidate = _legends.Get(name);
        if (candidate is null)
        {
            StatusMessage =
                $"\"{name}\" is not on the FM Titans page any more. Preview the legends again - the rows are planned against your save and are not kept between previews.";
            return;
        }

        // Checked after the catalogue lookup, so a legend dropped from the catalogue reports
        // missing even while still on screen.
        if (IsAlreadyLoaded($"legend:{name}"))
        {
            return;
        }

        // Cleared before Player is set, so the previous player's row, snapshot and price never
        // carry over to him.
        IsIntakeCandidate = false;
        HasIntakeEdit = false;
        _loadedCandidate = null;
        _row = null;
        _snapshotRow = null;
        _likelyPrice = null;
        OnPropertyChanged(nameof(CanFindSimilarPlayers));

        // No picture rather than a guess: the silhouette shows instead of someone
        // else's photo.
        string? portraitPath = _legends.PortraitPath(candidate);
        if (portraitPath is null)
        {
            ShowPortrait(null, "No picture is shipped for him.");
        }
        else
        {
            LoadLegendPortrait(portraitPath);
        }

        ResetHistory([]);
        IsLegend = true;
        Player = PlayerRowMapper.ToFoundPlayer(
            LegendProfile.ToRow(candidate, _database.SaveGameDate)
        );
        _loadedSubject = $"legend:{name}";
        StatusMessage =
            $"{candidate.Name} · FM Titans, read from the catalogue. He is not in any database: club, contract, value and reputation are blank because he does not have them yet.";
    }

    /// <summary>
    /// Reads the portrait off disk, off the main thread, and switches the panel to it
    /// if he is still the player on screen. The silhouette shows while it loads, so a
    /// slow disk never leaves an empty frame behind.
    /// </summary>
    private void LoadLegendPortrait(string path)
    {
        ShowPortrait(null, "Looking for his picture...");

        // The version at the time of the request; if it has moved by the time the bytes arrive,
        // the result is dropped.
        int version = _portraitVersion;
        Task.Run(async () =>
        {
            byte[]? bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (IOException)
            {
                bytes = null;
            }

            // ShowPortrait updates bound state, so it runs on the main thread even though the read
            // ran on the pool.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (version != _portraitVersion)
                {
                    return; // He was left for someone else while the disk was being read.
                }

                ShowPortrait(
                    bytes,
                    bytes is null ? "The picture could not be read." : "The catalogue's picture of him."
                );
            });
        });
    }

    /// <summary>
    /// Shows a confirmed youth intake player read from the save: his own portrait when
    /// he has an id to look it up by, the silhouette otherwise. He has no season
    /// history and none of the club, contract or value fields of a database row.
    /// </summary>
    private void LoadIntakePlayer(string row)
    {
        if (!int.TryParse(row, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rank))
        {
            StatusMessage = $"'{row}' is not an intake row.";
            return;
        }

        FoundPlayer? player = _intake.GetConfirmed(rank);
        if (player is null)
        {
            StatusMessage =
                "That intake player is no longer loaded. Refresh the Youth Intake page — the rows are read from your save and are not kept between reads.";
            return;
        }

        // The key holds his id as well as the rank, so a different player read into the same rank
        // is loaded, not skipped.
        if (IsAlreadyLoaded($"intake:{rank}:{player.UniqueId}"))
        {
            return;
        }

        IsIntakeCandidate = false;
        IsLegend = false;
        HasIntakeEdit = false;
        _loadedCandidate = null;
        _row = null;
        _snapshotRow = null;
        _likelyPrice = null;
        OnPropertyChanged(nameof(CanFindSimilarPlayers));

        string uid = player.UniqueId;
        // An empty id or "0" counts as no id, and the silhouette shows instead of a lookup.
        if (uid is not null && uid.Length > 0 && uid != "0")
        {
            // An age of 0 or less is passed as null, meaning unknown.
            LoadPortrait(uid, player.Age > 0 ? player.Age : null, player);
        }
        else
        {
            ShowPortrait(null, "No image for this player yet.");
        }

        ResetHistory([]);
        Player = player;
        _loadedSubject = $"intake:{rank}:{player.UniqueId}";
        StatusMessage =
            $"{player.Name} · your youth intake, read from your save. He was created after the open database was imported, so club, contract and value are blank.";
    }

    /// <summary>
    /// Shows one of the save's own youth-intake candidates. He never was a row in the
    /// open database, so everything the save does not hold for him comes back blank
    /// rather than guessed at: no club, no contract, no value, and no portrait, because
    /// his face is built by the game on intake day.
    /// </summary>
    private void LoadCandidate(string slot)
    {
        if (
            !int.TryParse(
                slot,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int slotIndex
            )
        )
        {
            StatusMessage = $"'{slot}' is not an intake slot.";
            return;
        }

        FoundPlayer? candidate = _intake.Get(slotIndex);
        // The very object already on screen: nothing to reload.
        if (candidate is not null && candidate == _loadedCandidate)
        {
            return;
        }

        if (candidate is null)
        {
            StatusMessage =
                "That youth candidate is no longer loaded. Refresh the Youth Intake page — the pool is read from your save and is not kept between reads.";
            return;
        }

        // He has no portrait yet: the game builds his face on intake day.
        ShowPortrait(null, "Not created yet — Football Manager builds his face on intake day.");

        _row = null;
        _snapshotRow = null;
        _likelyPrice = null;
        OnPropertyChanged(nameof(CanFindSimilarPlayers));
        _loadedCandidate = candidate;
        ResetHistory([]);

        // Overlaid with no edit, which matches HasIntakeEdit being false below.
        Player = IntakeCandidateProfile.Overlay(candidate, null);
        _loadedSubject = $"candidate:{slotIndex}";
        StatusMessage =
            $"{candidate.Name} · youth intake candidate {slotIndex + 1}, read from your save. He is not in any "
            + "database: club, contract and value are blank because he does not have them yet.";

        IsLegend = false;
        IsIntakeCandidate = true;
        HasIntakeEdit = false;
    }

    /// <summary>
    /// Whether this page is shown for a youth intake candidate - a player the game has
    /// generated but not yet signed.
    /// </summary>
    /// <remarks>
    /// Until <see cref="HasIntakeEdit"/> is set, his attributes, personality and media
    /// handling stay hidden (see <see cref="ShowHiddenValues"/>).
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSilhouette))]
    [NotifyPropertyChangedFor(nameof(CanGenerateFace))]
    [NotifyPropertyChangedFor(nameof(ShowHiddenValues))]
    [NotifyPropertyChangedFor(nameof(ShowIntakeHiddenNote))]
    public partial bool IsIntakeCandidate { get; set; }

    /// <summary>
    /// The silhouette is shown for a candidate (his portrait does not exist yet) and
    /// for anyone whose portrait could not be resolved - the page never borrows
    /// someone else's picture.
    /// </summary>
    public bool ShowSilhouette => IsIntakeCandidate || !HasFaceImage;

    /// <summary>
    /// Whether an intake candidate's hidden values have been filled in. Until then the
    /// page keeps them hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHiddenValues))]
    [NotifyPropertyChangedFor(nameof(ShowIntakeHiddenNote))]
    public partial bool HasIntakeEdit { get; set; }

    /// <summary>Whether the attributes, personality and media block are on screen.</summary>
    public bool ShowHiddenValues => !IsIntakeCandidate || HasIntakeEdit;

    /// <summary>Whether the page is still showing the hidden-values-unknown note.</summary>
    public bool ShowIntakeHiddenNote => IsIntakeCandidate && !HasIntakeEdit;

    private void Load(string playerId)
    {
        if (
            !long.TryParse(
                playerId,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long id
            )
        )
        {
            StatusMessage = $"'{playerId}' is not a player id.";
            return;
        }

        // Opening may switch to another save, which is why the generation is read only after this.
        if (!_database.EnsureOpen())
        {
            StatusMessage = _database.StatusLine;
            return;
        }

        // EnsureOpen may switch to another save, so the check carries the save's
        // generation: the SAME id in a DIFFERENT save is a different player, and
        // reading it again is right.
        if (IsAlreadyLoaded($"player:{_database.Generation}:{id}"))
        {
            return;
        }

        IsIntakeCandidate = false;
        IsLegend = false;
        HasIntakeEdit = false;
        _loadedCandidate = null;

        // Refreshed because EnsureOpen may have switched saves.
        SaveName = _database.SaveLabel;

        PlayerRow? found = _database.FindById(id);
        if (found is null)
        {
            StatusMessage = $"No player {id} in {Path.GetFileName(_database.DatabasePath)}.";
            return;
        }

        // The portrait lookup takes his age when it is known.
        LoadPortrait(playerId, found.Age > 0 ? found.Age : null, found.IsNewgen ? PlayerRowMapper.ToFoundPlayer(found) : null);
        _row = found;
        _snapshotRow = null;
        _likelyPrice = EstimateLikelyPrice(found);

        ResetHistory(_database.ListSeasonSnapshots(id));
        Player = PlayerRowMapper.ToFoundPlayer(found);
        StatusMessage = $"{found.Name} · {_database.StatusLine}";
        _loadedSubject = $"player:{_database.Generation}:{id}";
        // Raised after _row is set, since CanFindSimilarPlayers reads it.
        OnPropertyChanged(nameof(CanFindSimilarPlayers));
    }

    /// <summary>
    /// Whether this player can be used as a similar-player search target. Intake
    /// candidates and FM legends are synthetic records, so they intentionally do not
    /// expose the action.
    /// </summary>
    public bool CanFindSimilarPlayers => _row is not null && IsCurrentSnapshot;

    [RelayCommand]
    private async Task FindSimilarPlayersAsync()
    {
        // Nothing to search from for a candidate, intake player or legend, and no navigation
        // without a shell.
        if (_row is null || Shell.Current is null)
        {
            return;
        }

        // The similar-players page receives his UniqueId as a string.
        await Shell.Current.GoToAsync(
            "SimilarPlayers",
            new ShellNavigationQueryParameters { ["playerId"] = _row.UniqueId.ToString() }
        );
    }

    /// <summary>
    /// Whether the page is already showing this subject. <paramref name="subject"/> must
    /// identify him completely: two different databases can reuse an id, and checking
    /// only the number would leave the second database's player on screen.
    /// </summary>
    private bool IsAlreadyLoaded(string subject) =>
        Player is not null && subject.Equals(_loadedSubject, StringComparison.Ordinal);

    /// <summary>
    /// Everything the page shows that is worked out OUT of a player's attributes,
    /// recomputed together from a single reading so no number on the screen comes from
    /// a different set of attributes than the next one down.
    /// </summary>
    /// <param name="resetSelectedPosition">False when the position stays and only the numbers have moved.</param>
    private void RefreshFromAttributes(bool resetSelectedPosition)
    {
        // Read once, so the match-engine scores, position summaries and role lists all come from
        // the same attributes even if the reading changes meanwhile.
        PlayerAttributes attributes = Attributes;
        FoundPlayer? player = Player;

        OnPropertyChanged(nameof(Attributes));
        OnPropertyChanged(nameof(CurrentAbilityValue));
        OnPropertyChanged(nameof(CurrentAbilityCaption));
        OnPropertyChanged(nameof(CurrentAbilityRingLabel));
        OnPropertyChanged(nameof(ProjectedRangeText));
        OnPropertyChanged(nameof(AbilityRingTooltip));

        // Scored before the position summaries are rebuilt; the match-engine scores do not read
        // them.
        RefreshMatchEngineScores();
        _positionSummaries =
            player is null
                ? []
                : [
                    .. PlayerSuitabilityService.ScoreAllPositions(attributes, player.Position, player.Positions),
                ];
        // Best position first - the contractual one is not necessarily the best one,
        // and the top pill is the headline.
        _positionSummaries = [.. _positionSummaries.OrderByDescending(AssignmentScore)];
        // With no player the summaries are empty, and both the selected position and role become
        // null.
        if (resetSelectedPosition)
        {
            SelectedPositionId = _positionSummaries.FirstOrDefault()?.PositionId;
            SelectedRoleId = BestRoleKey(SelectedPositionId);
        }

        RefreshPositionSelection();
    }

    /// <summary>
    /// The role the player reads BEST in for <paramref name="positionId"/> - what
    /// Profile selects when the player taps that position's pill.
    /// </summary>
    private string? BestRoleKey(string? positionId)
    {
        PositionSuitabilitySummary? summary = _positionSummaries.FirstOrDefault(
            s => s.PositionId == positionId
        );
        if (summary is null)
        {
            return null;
        }

        // The best role is chosen across both phases. On a tie, the in-possession role wins
        // because it is concatenated first and the sort is stable.
        SuitabilityResult? best = summary
            .InPossessionResults.Concat(summary.OutOfPossessionResults)
            .OrderByDescending(r => r.AdjustedScore100)
            .FirstOrDefault();
        return best is null ? null : RoleKey(best);
    }

    /// <summary>
    /// The position- and mode-dependent side of the page only: the pills, both role
    /// lists and the tactic fit. Cheap, and always safe to call after
    /// <see cref="RefreshFromAttributes"/>.
    /// </summary>
    private void RefreshPositionSelection()
    {
        PositionScores = BuildPositionScores(_positionSummaries, SelectedPositionId, AssignmentScore);
        OnPropertyChanged(nameof(HasMorePositions));
        OnPropertyChanged(nameof(HasSelectedPosition));
        OnPropertyChanged(nameof(SelectedPositionScore));

        PositionSuitabilitySummary? selected = _positionSummaries.FirstOrDefault(
            s => s.PositionId == SelectedPositionId
        );
        InPossessionRoleScores = BuildRoleScores(
            selected?.InPossessionResults,
            SelectedRoleId,
            "IN",
            Score
        );
        OutOfPossessionRoleScores = BuildRoleScores(
            selected?.OutOfPossessionResults,
            SelectedRoleId,
            "OUT",
            Score
        );
        OnPropertyChanged(nameof(SelectedRoleScore));
        OnPropertyChanged(nameof(SelectedRoleButtonText));
        OnPropertyChanged(nameof(SelectedRolePhaseText));
        OnPropertyChanged(nameof(TopPositionScores));
        OnPropertyChanged(nameof(AttributeTierByKey));

        RefreshTacticFit();
    }

    /// <summary>
    /// Drops the future reading and returns the page to the player as he is.
    /// </summary>
    private void ResetFuture()
    {
        // Moving the version makes any projection still running discard its result rather than
        // land on the reset page.
        _trajectoryVersion++;
        _trajectory = null;
        _futureAttributes = null;
        _futureAbility = 0;
        _seasonsAhead = 0;
        // The plan returns to the first playing-time choice for both periods.
        NextSeasonPlaying = PlayingTimeChoices[0];
        LaterPlaying = PlayingTimeChoices[0];
        ProjectionStatus = string.Empty;
        ShowProjectionNote = false;
        OnPropertyChanged(nameof(CanProjectToAge));
        OnFutureChanged();
    }

    /// <summary>
    /// A projection is per plan, so a change of plan discards the one last loaded and
    /// asks again.
    /// </summary>
    private void PlayingTimeChanged()
    {
        // A projection is for one plan, so the in-flight one is voided as well as the stored one.
        _trajectoryVersion++;
        _trajectory = null;

        if (IsFutureReading)
        {
            ShowFutureSeason();
        }
        else if (IsProjected && CanProjectToAge)
        {
            // The previous projection was for the old plan.
            LoadTrajectoryAsync();
        }

        OnPropertyChanged(nameof(AgeText));
    }

    /// <summary>
    /// Shows or hides the projection explanation.
    /// </summary>
    [RelayCommand]
    private void ToggleProjectionNote()
    {
        ShowProjectionNote = !ShowProjectionNote;
    }

    /// <summary>
    /// The game edition of the save being read, from the first four digits of its
    /// database version: <c>2626</c> reads as 26. Zero when the meta is unreadable or
    /// older, which the projector takes as "unknown".
    /// </summary>
    private int GameEdition()
    {
        try
        {
            // Takes the first four characters as a number and keeps it only from 2600 up. For
            // example, "2630…" gives 2630 / 100 = 26. "2599" or anything shorter than four
            // characters gives 0.
            return _database.ReadMeta().TryGetValue("GameDatabaseVersion", out string? v)
                && v.Length >= 4
                && int.TryParse(v.AsSpan(0, 4), out int edition)
                && edition >= 2600
                    ? edition / 100
                    : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Projects him up to 40. Runs off the UI thread and drops the result if he was
    /// left for somebody else while the answer was being computed.
    /// </summary>
    private async Task LoadTrajectoryAsync()
    {
        // Claiming a new version here makes any earlier projection still in flight stale.
        // ResetFuture and PlayingTimeChanged also move it, which voids this one if the plan or
        // player changes before it returns.
        int version = ++_trajectoryVersion;
        FoundPlayer? player = Player;
        if (player is null || !CanProjectToAge)
        {
            ProjectionStatus = string.Empty;
            return;
        }

        // Null when he cannot be projected.
        HiddenProjectionInput? input = PlayerTrajectoryInput.From(player, GameEdition());
        if (input is null)
        {
            ProjectionStatus = string.Empty;
            return;
        }

        ProjectionStatus = "Projecting…";
        try
        {
            // Projected up to age 40 under the chosen two-part plan.
            PlayerTrajectory trajectory = await _trajectories.ProjectAsync(
                input,
                40,
                PlayerTrajectoryInput.Plan(NextSeasonPlaying, LaterPlaying)
            );
            // Checked after the await, because the projector may take long enough for the player
            // or plan to change.
            if (version != _trajectoryVersion)
            {
                return; // He was left for someone else while the answer was being computed.
            }

            _trajectory = trajectory;
            ProjectionStatus = PlayerTrajectoryInput.Describe(trajectory, player.Age);
            OnPropertyChanged(nameof(AgeText));
        }
        catch (ProjectionUnavailableException e)
        {
            // A stale failure is dropped too, so an old plan's error never replaces the current
            // status.
            if (version != _trajectoryVersion)
            {
                return;
            }

            ProjectionStatus = e.Message;
            return;
        }

        // Once it has arrived, a future reading is redrawn from it.
        if (IsFutureReading)
        {
            ShowFutureSeason();
        }
    }

    /// <summary>
    /// Scores him for the match engine off the row that matches the reading on screen:
    /// none for a future season, the projected row, the current one or the snapshot.
    /// </summary>
    private void RefreshMatchEngineScores()
    {
        bool projected = IsProjected && !IsFutureShown;
        // The row must match the reading on screen. A future season has no row and scores from
        // attributes alone. A projection uses the projected row. Otherwise it is the live row for
        // the current snapshot, or the past snapshot's row.
        PlayerRow? row = IsFutureShown ? null : projected ? _projectedRow : IsCurrentSnapshot ? _row : _snapshotRow;

        IReadOnlyList<MatchEngineScore> scores = MatchEngineScore.From(
            PlayerMatchEngineScorer.Score(
                Player,
                Attributes,
                row,
                row is null,
                projected && _projectedAbility > 0 ? _projectedAbility : null,
                GameEdition()
            )
        );
        // Raw mode flags every score to show its raw value and re-sorts by it. Otherwise the
        // scorer's order is kept.
        if (ShowRawMatchEngineScores)
        {
            scores = scores
                .Select(s => s with { ShowRaw = true })
                .OrderByDescending(s => s.Raw)
                .ToList();
        }

        MatchEngineScores = scores;
        RefreshStandoutSkills(row);
        OnPropertyChanged(nameof(TopMatchEngineScores));
        OnPropertyChanged(nameof(HasMoreMatchEngineScores));
        OnPropertyChanged(nameof(HasMatchEngineScores));
    }
}
