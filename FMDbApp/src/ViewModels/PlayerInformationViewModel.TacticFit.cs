/*
 * Builds the tactic-fit block from the player's role suitability, and handles the property-change
 * hooks for the rest of the view model. EnsureTactics caches the saved tactics and their slot
 * panels in _tactics, rereading them only when the database generation changes. RefreshTacticFit
 * then rebuilds the tactic tabs, up to three slot tabs and the two phase cards, keeping
 * _tacticFitTactic and _tacticFitSlot valid. The two select commands change those keys and
 * refresh. All twenty-point figures go through RoleResult and Score, which prefer the shown row's
 * saved match-engine column and otherwise fall back to the suitability score.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Application.Squad;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;
using FMDbApp.Models;
using FMPlayerDb;
using FMReader.Models;
using FMTools.Suitability;

namespace FMDbApp.ViewModels;

/// <summary>
/// The TacticFit block: every saved tactic, then up to three distinct slots of the selected
/// tactic, resolved to their in- and out-of-possession phases rated on the player's own role fit.
/// </summary>
public sealed partial class PlayerInformationViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTacticFit))]
    public partial IReadOnlyList<TacticFitPhase> TacticFitPhases { get; private set; } = [];

    public bool HasTacticFit => TacticFitPhases.Count > 0;

    /// <summary>
    /// True only with more than one tab, so a single tactic offers no choice; HasTacticFitSlots
    /// applies the same rule to slots.
    /// </summary>
    public bool HasTacticFitTactics => TacticFitTactics.Count > 1;

    public bool HasTacticFitSlots => TacticFitSlots.Count > 1;

    /// <summary>Selected tactic and slot, as in "5-4-1 Low Block · Libero".</summary>
    public string TacticFitCaption
    {
        get
        {
            var tactic = TacticFitTactics.FirstOrDefault(t => t.IsSelected);
            var slot = TacticFitSlots.FirstOrDefault(s => s.IsSelected);
            // Empty when either list has no selected tab, as after RefreshTacticFit clears both
            // lists.
            return tactic is null || slot is null ? string.Empty : $"{tactic.Label} · {slot.Label}";
        }
    }

    [RelayCommand]
    private void SelectTacticFitTactic(TacticFitTab tab)
    {
        // Reselecting the current tactic is ignored, so no rebuild happens.
        if (tab is null || tab.Key == _tacticFitTactic)
        {
            return;
        }

        _tacticFitTactic = tab.Key;
        // Slot keys are panel indices of the previous tactic, so the slot is cleared and
        // RefreshTacticFit falls back to the new tactic's top-ranked card.
        _tacticFitSlot = null;
        RefreshTacticFit();
    }

    [RelayCommand]
    private void SelectTacticFitSlot(TacticFitTab tab)
    {
        if (tab is null || tab.Key == _tacticFitSlot)
        {
            return;
        }

        _tacticFitSlot = tab.Key;
        RefreshTacticFit();
    }

    // Read once per database generation: the saved tactics, then each one's slots.
    private void EnsureTactics()
    {
        // The generation check makes repeated refreshes cheap and rereads only after the database
        // changes.
        if (_tacticsGeneration == _database.Generation)
        {
            return;
        }

        _tacticsGeneration = _database.Generation;
        // Reset before reading, so tactics from an older generation never mix with the new ones.
        _tactics = [];
        try
        {
            foreach (var tactic in _database.Read(
                static q => q.SavedTactics()) ?? Array.Empty<SavedTacticChoice>())
            {
                var slots = _database.Read(
                    q => q.SavedTacticSlots(tactic.Index))
                    ?? Array.Empty<SavedTacticSlotDto>();
                // Tactics whose slots build no panels are left out, so positions in _tactics need
                // not match the saved Index; tabs are keyed by Index for that reason.
                var panels = SquadTacticImport.Build(slots);
                if (panels is not null)
                {
                    _tactics.Add((tactic, panels));
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Damaged tactic slots are unreadable, and the page goes on without them.
            _tactics = [];
        }
    }

    /// <summary>
    /// Cards are ranked by average effective CA (a missing value counts as -1, so it sorts last),
    /// then by average role fit. When the figures already show current ability, every CA key is 0
    /// and only fit decides.
    /// </summary>
    private void RefreshTacticFit()
    {
        EnsureTactics();
        // With no player, no position summaries or no tactics, everything is emptied and the
        // caption is re-raised so it reads empty.
        if (Player is null || _positionSummaries.Count == 0 || _tactics.Count == 0)
        {
            TacticFitTactics = Array.Empty<TacticFitTab>();
            TacticFitSlots = Array.Empty<TacticFitTab>();
            TacticFitPhases = Array.Empty<TacticFitPhase>();
            OnPropertyChanged(nameof(TacticFitCaption));
            return;
        }

        // An unmatched or unset key yields the default tuple, whose null panels select the first
        // cached tactic instead.
        var (savedTactic, panels) = _tactics.FirstOrDefault(t => Key(t.Tactic) == _tacticFitTactic);
        if (panels is null)
        {
            (savedTactic, panels) = _tactics[0];
        }

        // Stores the fallback tactic's key so that the tab flags below and later selections agree
        // with what is shown.
        _tacticFitTactic = Key(savedTactic);
        // A blank name falls back to the one-based index, e.g. Index 0 gives "Tactic 1".
        TacticFitTactics = _tactics.Select(t => new TacticFitTab(
            Key(t.Tactic),
            string.IsNullOrWhiteSpace(t.Tactic.Name) ? $"Tactic {t.Tactic.Index + 1}" : t.Tactic.Name,
            Key(t.Tactic) == _tacticFitTactic,
            "")).ToList();

        // Slots with the same position and role in both phases would show the same figures,
        // so only the first of each is kept.
        var cards = panels.Select((panel, index) => (Panel: panel, Number: index))
            .DistinctBy(p => (p.Panel.InPossession.PositionTypeName, p.Panel.InPossession.RoleId,
                p.Panel.OutOfPossession.PositionTypeName, p.Panel.OutOfPossession.RoleId))
            .Select(p => (p.Panel, p.Number, Ability: SlotAbility(p.Panel), Fit: SlotFit(p.Panel)))
            .OrderByDescending(c => _nonCheat.Figures.ShowsCurrentAbility ? 0 : c.Ability ?? -1)
            .ThenByDescending(c => c.Fit)
            .Take(3)
            .ToList();
        // Applies when the stored slot is not among the kept cards: a new tactic, or a slot
        // removed by DistinctBy or Take. The top-ranked card is then chosen. Number is the panel
        // index from before deduplication, so keys stay stable across refreshes.
        if (cards.All(c => c.Number.ToString() != _tacticFitSlot))
        {
            _tacticFitSlot = cards[0].Number.ToString();
        }

        TacticFitSlots = cards.Select(c => new TacticFitTab(
            c.Number.ToString(),
            c.Panel.Label,
            c.Number.ToString() == _tacticFitSlot,
            SlotTooltip(c.Panel, c.Ability, c.Fit))).ToList();
        // Always matches, because _tacticFitSlot was just checked or set against these cards.
        var selected = cards.First(c => c.Number.ToString() == _tacticFitSlot).Panel;
        TacticFitPhases =
        [
            PhaseOf("IN POSSESSION", selected.InPossession, RolePhase.InPossession),
            PhaseOf("OUT OF POSSESSION", selected.OutOfPossession, RolePhase.OutOfPossession)
        ];
        OnPropertyChanged(nameof(TacticFitCaption));
    }

    /// <summary>
    /// Shared key for tabs and _tacticFitTactic: the saved Index as text.
    /// </summary>
    private static string Key(SavedTacticChoice tactic) => tactic.Index.ToString();

    /// <summary>Average shown effective CA over the slot's positions in both phases, or null when none is known.</summary>
    private double? SlotAbility(SquadTacticPanel panel)
    {
        // Distinct counts a position once when both phases use it. For example, 120 in possession
        // and 110 out gives 115, while the same position in both phases gives its single value.
        // OfType drops positions with no shown effective CA.
        var effective = new[] { panel.InPossession.PositionTypeName, panel.OutOfPossession.PositionTypeName }
            .Distinct(StringComparer.Ordinal)
            .Select(name => SquadPositions.Resolve(name).Key)
            .Select(key => MatchEngineScores.FirstOrDefault(s => s.PositionKey == key)?.ShownEffectiveCa)
            .OfType<int>()
            .ToList();
        return effective.Count == 0 ? null : effective.Average();
    }

    /// <summary>Average role fit of both phases on the twenty-point scale.</summary>
    private double SlotFit(SquadTacticPanel panel)
    {
        var inPossession = RoleResult(panel.InPossession, RolePhase.InPossession);
        var outOfPossession = RoleResult(panel.OutOfPossession, RolePhase.OutOfPossession);
        // A phase with no role result counts as 0, e.g. 14.0 and nothing gives 7.0.
        return ((inPossession is null ? 0.0 : Score(inPossession)) + (outOfPossession is null ? 0.0 : Score(outOfPossession))) / 2;
    }

    /// <summary>
    /// The CA part is left out when no ability is known, when the figures already show current
    /// ability, or in non-cheat mode.
    /// </summary>
    private string SlotTooltip(SquadTacticPanel panel, double? ability, double fit) =>
        $"{SquadPositions.Resolve(panel.InPossession.PositionTypeName).DisplayName} with the ball, " +
        $"{SquadPositions.Resolve(panel.OutOfPossession.PositionTypeName).DisplayName} without it. " +
        $"{(ability.HasValue && !_nonCheat.Figures.ShowsCurrentAbility && !IsNonCheat ? $"Effective CA {ability.Value:0}, " : "")}" +
        $"role fit {fit:0.0}/20 on average";

    private SuitabilityResult? RoleResult(SquadTacticPhase phase, RolePhase rolePhase)
    {
        // Prefers the slot's own role in the matching phase, then the best-scoring role of that
        // phase. Returns null when the position has no summary or that phase has no results.
        var summary = _positionSummaries.FirstOrDefault(s => s.PositionId == phase.PositionTypeName);
        var results = rolePhase == RolePhase.InPossession ? summary?.InPossessionResults : summary?.OutOfPossessionResults;
        return results?.FirstOrDefault(r => r.RoleId == phase.RoleId)
            ?? results?.OrderByDescending(Score).FirstOrDefault();
    }

    /// <remarks>
    /// Twenty-point role fit: the shown row's saved match-engine column, scaled by the
    /// position's familiarity unless raw scores are shown; otherwise the suitability score.
    /// </remarks>
    private double Score(SuitabilityResult result)
    {
        var positionKey = SquadPositions.Resolve(result.PositionId).Key;
        var phase = result.Phase == RolePhase.InPossession ? ScoringPhase.InPossession : ScoringPhase.OutOfPossession;
        // Picks the row: none while the future is shown, the projected row while projecting, the
        // current row for a current snapshot, otherwise none, so the suitability fallback is used.
        var row = IsFutureShown ? null : IsProjected ? _projectedRow : IsCurrentSnapshot ? _row : null;
        if (row is not null)
        {
            var weighted = IxreVia.Application.Squad.SquadScoring.ReadDouble(row, MatchEngineRoleFitColumns.Column(positionKey, phase, result.RoleId));
            if (weighted is { } score)
            {
                var familiarity = ShowRawMatchEngineScores
                    ? 1d
                    : MatchEngineScores.FirstOrDefault(s => s.PositionKey == positionKey)?.FamiliarityMultiplier ?? 1;
                // For example, a saved 16.4 with familiarity 0.9 gives 14.76, clamped to 0–20 and
                // rounded to 14.8.
                return Math.Round(Math.Clamp(score * familiarity, 0, 20), 1);
            }
        }

        // Converts the hundred-point score to twenty points, e.g. 73 becomes 14.6.
        return Math.Round((ShowRawMatchEngineScores ? result.AttributeScore100 : result.AdjustedScore100) / 5d, 1);
    }

    /// <remarks>Same twenty-point figure as <see cref="Score"/>, no tooltip.</remarks>
    private TacticFitPhase PhaseOf(string name, SquadTacticPhase phase, RolePhase rolePhase)
    {
        var position = SquadPositions.Resolve(phase.PositionTypeName);
        var assignment = _positionSummaries.FirstOrDefault(s => s.PositionId == phase.PositionTypeName);
        var role = RoleResult(phase, rolePhase);
        // A position with no summary shows 0 for the assignment bar. The role bar is labelled with
        // the position name when no role result exists.
        var assignmentScore = assignment is null ? 0 : AssignmentScore(assignment);
        return new TacticFitPhase(
            name,
            position.Key,
            role?.RoleDisplayName ?? position.DisplayName,
            new RatingScore(position.DisplayName, assignmentScore, 20, null, false, ""),
            new RatingScore(role?.RoleDisplayName ?? position.DisplayName, role is null ? 0 : Score(role), 20, null, false, ""));
    }

    /// <remarks>Best role fit in each phase, averaged over the phases the position has.</remarks>
    private double AssignmentScore(PositionSuitabilitySummary summary)
    {
        var inPossession = summary.InPossessionResults.Select(Score).DefaultIfEmpty(0).Max();
        var outOfPossession = summary.OutOfPossessionResults.Select(Score).DefaultIfEmpty(0).Max();
        // For example, a best of 15.2 in possession and 13.0 out gives 14.1. A position with roles
        // in only one phase uses that phase alone.
        return Math.Round(summary.InPossessionResults.Count == 0 ? outOfPossession
            : summary.OutOfPossessionResults.Count == 0 ? inPossession
            : (inPossession + outOfPossession) / 2, 1);
    }

    partial void OnPlayerChanged(FoundPlayer? value)
    {
        // Attributes are projected only for a current snapshot; otherwise every piece of
        // projection state is cleared, so nothing stale from the previous player remains.
        if (IsCurrentSnapshot)
        {
            _projectedAttributes = Project(value);
        }
        else
        {
            _projectedAttributes = null;
            _projectedAbility = 0;
            _projectedRow = null;
            _projectedHeight = null;
        }

        OnPropertyChanged(nameof(AgeText));
        OnPropertyChanged(nameof(ClubLine));
        OnPropertyChanged(nameof(HasClub));
        OnPropertyChanged(nameof(LeftFootRating));
        OnPropertyChanged(nameof(RightFootRating));
        OnPropertyChanged(nameof(LeftFootText));
        OnPropertyChanged(nameof(RightFootText));
        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(HasHeight));
        OnPropertyChanged(nameof(HasTraits));
        OnPropertyChanged(nameof(HasNoTraits));
        OnPropertyChanged(nameof(DevelopmentScore));
        OnPropertyChanged(nameof(DevelopmentScoreValue));
        OnPropertyChanged(nameof(HasDevelopmentScore));
        OnPropertyChanged(nameof(PotentialAbilityValue));
        OnPropertyChanged(nameof(CanProject));
        OnPropertyChanged(nameof(ProjectTooltip));
        OnPropertyChanged(nameof(IsGoalkeeper));
        OnPropertyChanged(nameof(IsRealPlayer));
        OnPropertyChanged(nameof(CanGenerateFace));
        OnPropertyChanged(nameof(HasGeneratedFace));
        OnPropertyChanged(nameof(ShowAgeFace));
        OnPropertyChanged(nameof(CanAgeFace));
        OnPropertyChanged(nameof(ShowFaceHistory));
        OnPropertyChanged(nameof(LikelyPriceText));
        OnPropertyChanged(nameof(HasLikelyPrice));
        OnPropertyChanged(nameof(LikelyPriceTooltip));
        OnPropertyChanged(nameof(SquadFitText));
        OnPropertyChanged(nameof(HasSquadFit));
        OnPropertyChanged(nameof(WorkPermitText));
        OnPropertyChanged(nameof(HasWorkPermit));
        OnPropertyChanged(nameof(WorkPermitTooltip));
        // Resetting IsProjected runs OnIsProjectedChanged only if it was true.
        // RefreshFromAttributes(true) below then recomputes for the new player either way.
        IsProjected = false;
        OnPropertyChanged(nameof(CanProjectToAge));
        OnPropertyChanged(nameof(HistoryButtonText));
        OnPropertyChanged(nameof(HistoryButtonTooltip));
        OnPropertyChanged(nameof(CanOpenHistory));
        OpenHistoryCommand.NotifyCanExecuteChanged();
        ShowNewerCommand.NotifyCanExecuteChanged();
        RefreshFromAttributes(true);
    }

    partial void OnPlayerIdChanged(string? value)
    {
        // These string properties act as one-shot requests. Loading is followed by a reset to
        // null, which re-enters the handler and returns here.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        Load(value);
        PlayerId = null;
    }

    partial void OnIntakeCandidateChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        LoadCandidate(value);
        IntakeCandidate = null;
    }

    partial void OnIntakePlayerChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        LoadIntakePlayer(value);
        IntakePlayer = null;
    }

    partial void OnLegendChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        LoadLegend(value);
        Legend = null;
    }

    partial void OnIsProjectedChanged(bool value)
    {
        RefreshFromAttributes(false);
        OnPropertyChanged(nameof(AgeText));
        // The trajectory is requested only on switching to projected, when none is cached and
        // projecting to age is allowed. It is started without waiting for it.
        if (value && _trajectory is null && CanProjectToAge)
        {
            LoadTrajectoryAsync();
        }

        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(ProjectedHeightText));
        OnPropertyChanged(nameof(HasProjectedHeight));
        OnPropertyChanged(nameof(ProjectedHeightTooltip));
    }

    partial void OnNextSeasonPlayingChanged(string value)
    {
        // Both playing-time choices go through the same recalculation.
        PlayingTimeChanged();
    }

    partial void OnLaterPlayingChanged(string value)
    {
        PlayingTimeChanged();
    }

    partial void OnProjectionStatusChanged(string value)
    {
        // The banner is derived from the status text, so it is re-raised with it.
        OnPropertyChanged(nameof(ProjectionBanner));
    }
}
