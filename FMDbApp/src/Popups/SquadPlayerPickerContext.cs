/*
 * Holds the bindable state behind a popup that picks a player for one squad slot, or a target for
 * a transfer bid. The constructor copies the request and builds one display row per player through
 * BuildRow. The squad, position group, foot and name filters and the sort choice only narrow and
 * reorder those cached rows, and they do so each time VisiblePlayers is read. Each setter raises
 * its own change and then goes through RaiseList, so the view queries the list again. Rows are
 * rebuilt only when the projection switch changes, because every score in a row depends on which
 * perspective is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using FMDbApp.Converters;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Popups;

// Extra-stat columns go through SquadPlannerViewModel.FormatColumn instead of being formatted a
// second time here.
public sealed class SquadPlayerPickerContext : INotifyPropertyChanged
{
    private readonly SquadPositionOption _position;
    private readonly SquadRoleOption _role;
    private readonly ScoringPhase _phase;
    private readonly string _positionGroup;
    private readonly bool _isFuture;
    private readonly bool _isTransfer;
    private readonly SquadStatColumnPair? _extras;
    /// <summary>
    /// The request's full player list. The filters never change it; they only choose from the rows
    /// built from it.
    /// </summary>
    private readonly IReadOnlyList<SquadPlannerPlayer> _players;
    /// <summary>
    /// Holds one row per player and is replaced only by ApplyProjection. The filters and the sort
    /// work on it lazily and never change it.
    /// </summary>
    private IReadOnlyList<SquadPlayerPickerRow> _rows;
    private bool _useProjection;
    /// <summary>
    /// When set, turning projection on must first be confirmed through this callback, which is
    /// cleared after a confirmed tick. While it is set, peak figures are withheld and extra columns
    /// are told the projection is still pending.
    /// </summary>
    private Func<Task<bool>>? _ensureProjection;
    /// <summary>
    /// Starts ticked, so the list opens narrowed to the slot's position group.
    /// </summary>
    private bool _justThisPosition = true;
    public SquadPlannerPlayer? CurrentPlayer { get; }

    // True when a player is standing AT THIS SLOT already, and never true when the slot is still
    // empty - which is the CurrentPlayer null case, not a special case for this at all.
    public bool HasCurrentPlayer => CurrentPlayer is not null;

    // Empty rather than shown as an empty label, so a grid row with no current player takes up no
    // room at all.
    public string CurrentPlayerLine => CurrentPlayer is null ? "" : $"Currently {CurrentPlayer.Name}";
    /// <summary>
    /// The list opens sorted by effective CA, highest first.
    /// </summary>
    private SquadPlayerPickerSort _sort = SquadPlayerPickerSort.EffectiveCa;
    private bool _sortDescending = true;

    // Held here rather than guessed at in the template.
    public SquadPlayerPickerSort Sort => _sort;
    private readonly FigureFormat _figures;
    /// <summary>
    /// Tapping the column already sorted flips its direction, and tapping another column switches
    /// to it and resets to descending. For example, EffectiveCa descending becomes ascending on a
    /// second tap, and a tap on RoleScore then gives RoleScore descending. All four captions are
    /// raised because the arrow moves between them.
    /// </summary>
    public void SortBy(SquadPlayerPickerSort sort)
    {
        if (_sort == sort) _sortDescending = !_sortDescending;
        else { _sort = sort; _sortDescending = true; }
        Raise(nameof(Sort));
        Raise(nameof(PositionScoreCaption));
        Raise(nameof(RoleScoreCaption));
        Raise(nameof(EffectiveCaCaption));
        Raise(nameof(PeakEffectiveCaCaption));
        RaiseList();
    }

    public string PositionScoreCaption => "Best" + SortArrow(SquadPlayerPickerSort.PositionScore);
    public string RoleScoreCaption => "Fit" + SortArrow(SquadPlayerPickerSort.RoleScore);
    public string EffectiveCaCaption => (_figures.ShowsAbility ? "Eff CA" : "Stars")
        + SortArrow(SquadPlayerPickerSort.EffectiveCa);
    public string PeakEffectiveCaCaption => "Peak" + SortArrow(SquadPlayerPickerSort.PeakEffectiveCa);
    /// <summary>
    /// Only the active column carries an arrow: ▾ for descending and ▴ for ascending.
    /// </summary>
    private string SortArrow(SquadPlayerPickerSort sort) => _sort == sort
        ? (_sortDescending ? " ▾" : " ▴") : "";

    private IEnumerable<SquadPlayerPickerRow> Ordered(IEnumerable<SquadPlayerPickerRow> rows)
    {
        // A missing value maps to negative infinity, so an unscored player sinks to the bottom
        // when sorting descending and rises to the top when ascending. Any sort value not matched
        // above falls through to role score.
        System.Func<SquadPlayerPickerRow, double> key = _sort switch
        {
            SquadPlayerPickerSort.EffectiveCa => r => r.EffectiveCa is null ? double.NegativeInfinity : (int)r.EffectiveCa,
            SquadPlayerPickerSort.PeakEffectiveCa => r => r.PeakEffectiveCa is null ? double.NegativeInfinity : (int)r.PeakEffectiveCa,
            SquadPlayerPickerSort.PositionScore => r => r.PositionScore ?? double.NegativeInfinity,
            _ => r => r.RoleScore ?? double.NegativeInfinity,
        };
        // A stable name order under it, so a tie never reshuffles itself between two taps
        return _sortDescending ? rows.OrderByDescending(key).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                               : rows.OrderBy(key).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    public SquadPlayerPickerContext(SquadAssignmentRequest request, Func<Task<bool>>? ensureProjection = null)
    {
        _ensureProjection = ensureProjection;
        Title = request.Title;
        _position = request.Position;
        _role = request.Role;
        _phase = request.Phase;
        _isFuture = request.IsFuture;
        _isTransfer = request.IsTransfer;
        _extras = request.ExtraColumns;
        CurrentPlayer = request.CurrentPlayer;
        _positionGroup = PositionGroupClassifier.Classify(request.Position);
        // Starts projected only when the request asks for projection and no confirmation callback
        // is given. With a callback, the user has to tick the box and confirm first.
        _useProjection = request.Projected && ensureProjection is null;
        _players = request.Players;
        _figures = request.Figures;
        // Built last, because BuildRow reads the position, phase, extras, figures and projection
        // flag set above.
        _rows = _players.Select(BuildRow).ToList();
    }

    public string Title { get; }
    public string PositionDisplayName => _position.DisplayName;
    public string PositionGroupDisplayName => PositionGroupClassifier.DisplayName(_positionGroup);

    // Named for what it means, not printed as the group's key
    public string JustThisPositionLabel => $"Just This Position ({PositionGroupDisplayName})";
    // A TRANSFER BID DOES NOT NEED A SLOT
    // -----------------------------------
    // A bid is made for a player, not for a slot, so neither the squad nor the position filter
    // is offered for one.
    public bool HasSquadFilter => !_isTransfer;
    public bool HasPositionFilter => !_isTransfer;

    /// <summary>
    /// The default squad is the youth squads for a future plan and the first team otherwise. It
    /// feeds both the Show All Squads label and the empty message.
    /// </summary>
    private string DefaultSquadDisplayName => _isFuture ? "U21 and U18" : "first team";
    public string ShowAllSquadsLabel => $"Show All Squads (now: {DefaultSquadDisplayName})";
    public bool ShowsExtras => _extras is not null;
    public string Extra1Caption => _extras?.First.Header ?? "";
    public string Extra2Caption => _extras?.Second.Header ?? "";
    public string? Extra1Name => _extras?.First.Name;
    public string? Extra2Name => _extras?.Second.Name;
    public double Extra1Width => ExtraWidth(_extras?.First);
    public double Extra2Width => ExtraWidth(_extras?.Second);

    /// <summary>
    /// Scales the column's own width by 1.9, rounds up and sets a floor of 44. Width 30 gives 57,
    /// while width 20 gives 38, which rises to 44. An absent column takes no room.
    /// </summary>
    private static double ExtraWidth(SquadStatColumn? column) => column is null ? 0 : Math.Max(44, Math.Ceiling(column.Width * 1.9));

    /// <summary>
    /// The checks run in order. First comes a transfer with no candidates at all, then a squad
    /// filter that alone leaves nobody. After that the message explains the remaining filters,
    /// naming Foot first when it is set.
    /// </summary>
    public string EmptyMessage
    {
        get
        {
            if (_isTransfer && _rows.Count == 0)
                return "Nobody monitored for this slot who is not already a target. Star players for it " +
                       "on the Scouting page, or let the Backroom's profile fill the monitoring list.";
            if (!_isTransfer && !_showAllSquads && !AfterSquadFilter(_rows).Any())
                return $"Nobody left in the {DefaultSquadDisplayName} to offer. Tick Show All Squads to see " +
                       "the rest of the club.";

            var who = _isTransfer ? "monitored here" : "in the squad";
            return _foot != SquadFoot.Either
                ? $"Nobody left {who} matches these filters. Set Foot to Either, or untick Just This Position, to see more."
                : !_justThisPosition || _isTransfer
                    ? $"Nobody {who} matches that filter."
                    : $"Nobody left {who} plays as one of the {PositionGroupDisplayName}. Untick " +
                      $"Just This Position to see everyone.";
        }
    }
    public bool JustThisPosition
    {
        get => _justThisPosition;
        set
        {
            // Like the other filter setters, this one ignores an unchanged value and also raises
            // EmptyMessage, because that wording depends on the filter state.
            if (_justThisPosition == value) return;
            _justThisPosition = value;
            Raise(nameof(JustThisPosition));
            Raise(nameof(EmptyMessage));
            RaiseList();
        }
    }

    private bool _showAllSquads;
    public bool ShowAllSquads
    {
        get => _showAllSquads;
        set
        {
            if (_showAllSquads == value) return;
            _showAllSquads = value;
            Raise(nameof(ShowAllSquads));
            Raise(nameof(EmptyMessage));
            RaiseList();
        }
    }

    private SquadFoot _foot = SquadFoot.Either;
    public SquadFoot Foot
    {
        get => _foot;
        set
        {
            if (_foot == value) return;
            _foot = value;
            Raise(nameof(Foot));
            Raise(nameof(IsFootEither));
            Raise(nameof(IsFootLeft));
            Raise(nameof(IsFootRight));
            Raise(nameof(EmptyMessage));
            RaiseList();
        }
    }
    /// <summary>
    /// These three booleans back radio buttons. Setting one to true selects that foot, and setting
    /// one to false is ignored, so a radio being cleared as another is chosen changes nothing.
    /// Foot's setter raises all three.
    /// </summary>
    public bool IsFootEither
    {
        get => _foot == SquadFoot.Either;
        set { if (value) Foot = SquadFoot.Either; }
    }
    public bool IsFootLeft
    {
        get => _foot == SquadFoot.PreferLeft;
        set { if (value) Foot = SquadFoot.PreferLeft; }
    }
    public bool IsFootRight
    {
        get => _foot == SquadFoot.PreferRight;
        set { if (value) Foot = SquadFoot.PreferRight; }
    }

    /// <summary>
    /// Ticking while a confirmation is pending hands off to AskForProjectionAsync and leaves the
    /// value as it is until an answer comes. Unticking, or ticking with no callback, applies at
    /// once.
    /// </summary>
    public bool UseProjection
    {
        get => _useProjection;
        set
        {
            if (_useProjection == value) return;
            if (value && _ensureProjection is not null) { _ = AskForProjectionAsync(); return; }
            ApplyProjection(value);
        }
    }

    // The confirmation happens on tick. Untick is never gated, and on cancel the radio snaps
    // back rather than pretending.
    private async Task AskForProjectionAsync()
    {
        // Once the user confirms, the callback is dropped, so later ticks apply at once and rows
        // may now show peaks. If the user refuses, only a change notice is raised, so the bound
        // control reads false again.
        var proceed = await _ensureProjection!();
        if (proceed)
        {
            _ensureProjection = null;
            ApplyProjection(true);
        }
        else
        {
            Raise(nameof(UseProjection));
        }
    }

    /// <summary>
    /// The rows are rebuilt rather than filtered again, because every score in a row comes from
    /// player.Perspective(_useProjection).
    /// </summary>
    private void ApplyProjection(bool value)
    {
        _useProjection = value;
        _rows = _players.Select(BuildRow).ToList();
        Raise(nameof(UseProjection));
        RaiseList();
    }
    private string _filter = "";
    public string Filter
    {
        get => _filter;
        set
        {
            if (_filter == value) return;
            _filter = value ?? "";
            Raise(nameof(Filter));
            RaiseList();
        }
    }

    /// <summary>
    /// Transfers skip the squad and position filters, while foot and name apply to every list. A
    /// filter made only of whitespace is ignored. Each read builds a fresh sorted list, so IsEmpty
    /// runs the whole pipeline again.
    /// </summary>
    public IReadOnlyList<SquadPlayerPickerRow> VisiblePlayers
    {
        get
        {
            IEnumerable<SquadPlayerPickerRow> rows = _isTransfer || _showAllSquads ? _rows : AfterSquadFilter(_rows);
            if (_justThisPosition && !_isTransfer)
                rows = rows.Where(r => PlaysThisPosition(r.Player));

            if (_foot != SquadFoot.Either)
                rows = rows.Where(r => SquadScoring.Plays(r.Player.Row, _foot));

            if (_filter.Trim().Length > 0)
                rows = rows.Where(r => NameSearch.Matches(r.Player.Name, _filter));

            return Ordered(rows).ToList();
        }
    }
    public bool IsEmpty => VisiblePlayers.Count == 0;

    private SquadPlayerPickerRow BuildRow(SquadPlannerPlayer player)
    {
        // Every score below is read from the projected or the current perspective, depending on
        // the switch.
        SquadPerspectiveScoresDto perspective = player.Perspective(_useProjection);
        double? positionScore = SquadScoring.PositionScore(perspective, _position, _phase);
        double? roleScore = SquadScoring.RoleScore(perspective, _position, _role, _phase);
        int? eff = SquadScoring.EffectiveCa(perspective, _position);
        var position = string.IsNullOrWhiteSpace(player.Row.PositionSummary) ? "-" : player.Row.PositionSummary;
        // A transfer row shows the player's club. Otherwise the row shows "On loan", or "Joins"
        // with a day and month for a known join date, or nothing, in which case the subtitle is
        // just the position summary, for example "ST" rather than "ST · On loan".
        var club = _isTransfer
            ? player.Row.ClubName
            : player.IsOnLoan ? "On loan"
            : player.JoiningOn is DateOnly joining ? $"Joins {joining:d MMM}"
            : null;
        var footedness = SquadScoring.Footedness(player.Row);
        var extra1 = Extra(_extras?.First, player);
        var extra2 = Extra(_extras?.Second, player);
        var (effText, effTone) = SquadFormat.EffectiveCa(eff, _position.Key, _figures);
        // The peak is read off the projected future scores, and only once no projection still
        // waits to be confirmed
        var peak = _ensureProjection is null && player.Scores.Future is { IsProjected: true } future
            ? SquadScoring.EffectiveCa(future, _position) : null;
        // Without a peak, the cell shows a dash in the muted colour.
        var (peakText, peakTone) = peak is null
            ? ("—", ScoreTone.None)
            : SquadFormat.EffectiveCa(peak, _position.Key, _figures);
        return new SquadPlayerPickerRow(
            player,
            string.IsNullOrEmpty(footedness) ? player.Name : $"{player.Name} ({footedness})",
            string.IsNullOrWhiteSpace(club) ? position : $"{position} · {club}",
            positionScore,
            ScoreText(positionScore),
            ScoreColor(positionScore),
            roleScore,
            ScoreText(roleScore),
            ScoreColor(roleScore),
            eff, effText, eff is null ? ThemeColors.TextMoreMuted : ScoreToneColorConverter.ColorOf(effTone),
            peak, peakText, peak is null ? ThemeColors.TextMoreMuted : ScoreToneColorConverter.ColorOf(peakTone),
            ShowsExtras, extra1.Text, ScoreToneColorConverter.ColorOf(extra1.Tone),
            extra2.Text, ScoreToneColorConverter.ColorOf(extra2.Tone),
            // TAKES THE WIDTH THIS ROW'S OWN EXTRAS ARE GIVEN, NOT A HARD-CODED ONE
            Extra1Width, Extra2Width);
    }

    // One extra column's cell, in the row's own flavour. Empty when there is no such column.
    private (string Text, ScoreTone Tone) Extra(SquadStatColumn? column, SquadPlannerPlayer player) =>
        column is null
            ? ("", ScoreTone.Default)
            : SquadPlannerViewModel.FormatColumn(
                column, player, _useProjection, _position, _role, _phase,
                prospect: false, _figures, _ensureProjection is null);

    /// <summary>
    /// A missing fit shows as a dash instead of a number.
    /// </summary>
    private static string ScoreText(double? fit) => fit is double score ? SquadFormat.Fit(score) : "—";

    /// <summary>
    /// The colour follows the fit's tone band, and a missing fit is drawn muted.
    /// </summary>
    private static Color ScoreColor(double? fit) =>
        fit is double score ? ScoreToneColorConverter.ColorOf(SquadFitTone.Of(score)) : ThemeColors.TextMoreMuted;

    /// <summary>
    /// Keeps loaned and incoming players whatever their squad. It then keeps youth-squad players
    /// for a future plan and first-team players otherwise.
    /// </summary>
    private IEnumerable<SquadPlayerPickerRow> AfterSquadFilter(IEnumerable<SquadPlayerPickerRow> rows) =>
        rows.Where(r => r.Player.IsOnLoan || r.Player.IsIncoming || (_isFuture ? r.Player.IsYouthSquad : r.Player.IsFirstTeam));

    /// <summary>
    /// A player counts when any group derived from his position summary equals the slot's group, so
    /// a player with several positions can appear under several slots.
    /// </summary>
    private bool PlaysThisPosition(SquadPlannerPlayer player) =>
        PositionGroupClassifier.ClassifyAll(player.Row.PositionSummary).Contains(_positionGroup);

    /// <summary>
    /// Every change that can alter the list ends here, so VisiblePlayers and IsEmpty are always
    /// raised together.
    /// </summary>
    private void RaiseList()
    {
        Raise(nameof(VisiblePlayers));
        Raise(nameof(IsEmpty));
    }

    private void Raise([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
