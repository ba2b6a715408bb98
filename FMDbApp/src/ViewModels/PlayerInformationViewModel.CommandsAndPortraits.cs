/*
 * Reads a player's projected attributes from the database, opens the score picker dialogs for
 * positions, roles and match-engine Effective CA, and resolves his portrait. Display properties
 * read the current figure format through Figures, and OnNonCheatChanged re-raises them whenever
 * that format changes. Attach and Detach subscribe and unsubscribe the entitlement,
 * database-update and figure-change handlers, each of which marshals its work onto the main
 * thread. Portrait loading runs on a background task and uses the _portraitVersion counter so that
 * only the newest load, or a portrait already shown, reaches the page. Static builders turn
 * suitability summaries into the RatingScore lists and attribute tier maps the page binds to.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.Application.Players;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMDbApp.Controls;
using FMDbApp.Models;
using FMReader.Models;
using FMTools.Graphics;
using FMTools.Player;
using FMTools.Projection;
using IxreVia.Application.Squad;
using FMScoring;
using FMTools.Suitability;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FMDbApp.ViewModels
{
    [QueryProperty(nameof(PlayerId), "playerId")]
    [QueryProperty(nameof(IntakeCandidate), "intakeCandidate")]
    [QueryProperty(nameof(IntakePlayer), "intakePlayer")]
    [QueryProperty(nameof(Legend), "legend")]
    public sealed partial class PlayerInformationViewModel : ObservableObject
    {
        /// <summary>
        /// Returns the projected attributes to show, or null when the player is missing, his
        /// UniqueId does not parse as a long, or the database has no projected row for him.
        /// </summary>
        private FMReader.Models.PlayerAttributes Project(FMReader.Models.FoundPlayer player)
        {
            // The projection fields are cleared before any early return, so a player without a
            // projection never keeps the previous player's ability, row or height.
            _projectedAbility = 0;
            _projectedRow = null;
            _projectedHeight = null;
            if (player == null) return null;
            if (!long.TryParse(player.UniqueId, out var uid)) return null;
            var projected = _database.FindProjected(uid);
            if (projected == null) return null;

            var (row, ability) = projected.Value;
            var shown = PlayerRowMapper.ToFoundPlayer(row);
            _projectedAbility = ability;
            _projectedRow = row;
            // A height projection is kept only when the player's own height parses to a positive
            // figure and the projected row is taller. For example, 180 cm against a 183 cm row
            // gives a gap of 183 - 180 = 3; a 183 cm row against a 185 cm player gives none.
            var target = FMTools.Projection.GeneratedPerson.ParseHeightCm(player.Height);
            _projectedHeight = target > 0 && row.HeightCm > target
                ? new FMTools.Projection.HeightProjectionResult(target, row.HeightCm, row.HeightCm, row.HeightCm, row.HeightCm - target)
                : null;
            return shown.Attributes;
        }

        private static int ProjectionTarget(FMReader.Models.FoundPlayer player) => FMTools.Projection.PotentialTarget.For(player);

        /// <summary>
        /// Tapping the position that is already selected clears the selection to null.
        /// </summary>
        [RelayCommand]
        private void SelectPosition(string positionId) =>
            SelectedPositionId = SelectedPositionId == positionId ? null : positionId;

        // Every role at the selected position, best first; picking one selects it and lights its attributes.
        [RelayCommand]
        private async Task ShowRolesAsync()
        {
            // Roles are listed per position, so nothing opens until a position is selected.
            if (SelectedPositionId == null) return;
            string position = SelectedPositionScore?.Label ?? "this position";
            string picked = await _scoreDialogs.PickAsync(title: $"{position} roles",
                subtitle: $"{Player?.Name} · every role FM defines here, best first; a role he can play in both phases stands as a pair, in possession on the left. Picking one lights exactly its attributes below.",
                emptyText: "There are no roles to score at this position - his record carries too few of the attributes they are built on.",
                scores: RolePickerCells);
            // A dismissed dialog returns null, which leaves the current role selection as it was.
            if (picked != null) SelectedRoleId = picked;
        }

        // Every position at once; picking one selects it.
        [RelayCommand]
        private async Task ShowAllPositionsAsync()
        {
            string picked = await _scoreDialogs.PickAsync(title: "All position scores",
                subtitle: Player == null ? "No player loaded." : $"{Player.Name} · every position group, scored on the roles FM defines there.",
                emptyText: "This player cannot be scored against any position - his record carries too few of the attributes the roles are built on.",
                scores: PositionScores);
            if (picked != null) SelectedPositionId = picked;
        }

        // Every position his attributes are worth to the match engine. Picking one shows the working behind it once
        // this dialog has closed.
        [RelayCommand]
        private async Task ShowAllMatchEngineScoresAsync()
        {
            // Each Effective CA is shown on a 200 scale rather than the 20 used for position and
            // role scores, and its position key becomes the id the picker returns.
            var choice = new List<RatingScore>(EffectiveCaScores.Select(s => new RatingScore(s.Label, s.ShownEffectiveCa!.Value, 200, s.PositionKey)));
            string picked = await _scoreDialogs.PickAsync(
                title: "All Effective CA",
                subtitle: Player == null ? "No player loaded." : $"{Player.Name} · the CA his attributes are worth at each position to the match engine. Pick one for the working behind it.",
                emptyText: "There is no Effective CA for this reading - it is read against the imported population, which a projection, a snapshot or an intake candidate is not part of.",
                scores: choice);
            // The breakdown opens only after the picker's task has completed, so the two dialogs
            // never overlap.
            if (picked != null) await ShowMatchEngineBreakdownAsync(picked);
        }

        // One position's working, as the scorer explains it.
        [RelayCommand]
        private async Task ShowMatchEngineBreakdownAsync(string positionKey)
        {
            // The scorer receives both the current and the projected data along with the game
            // edition. When it returns null, no dialog is shown.
            var explanation = PlayerMatchEngineScorer.Explain(Player, _projectedAttributes, _projectedAbility, _row, positionKey, _projectedRow, GameEdition());
            if (explanation != null) await _scoreDialogs.ShowMatchEngineBreakdownAsync(MatchEngineBreakdown.From(explanation));
        }

        [RelayCommand]
        private void ToggleProjected() => IsProjected = !IsProjected;

        /// <summary>True for a real player rather than a generated one: the database row's
        /// newgen flag when there is a row, otherwise an id below the generated range.</summary>
        public bool IsRealPlayer
        {
            get
            {
                // The database row's flag takes precedence over the id test below.
                if (_row != null) return !_row.IsNewgen;
                var uid = Player?.UniqueId;
                // An empty, unparsable or zero id counts as generated, and so does any id from
                // 2,000,000,000 upward. For example, "1500" is real, while "2000000001" and "abc"
                // are not. This is the inverse of IsGeneratedUniqueId except for a null id, which
                // neither test treats as real.
                return !string.IsNullOrEmpty(uid) && uint.TryParse(uid, out var raw) && raw != 0 && raw < 2_000_000_000U;
            }
        }

        // Not for a real player, an intake candidate or a legend, and only on the current snapshot.
        public bool CanGenerateFace => Player != null && !IsRealPlayer && !IsIntakeCandidate && !IsLegend && IsCurrentSnapshot;

        /// <summary>
        /// A missing name is passed as an empty string.
        /// </summary>
        [RelayCommand]
        private Task ShowFaceHistoryAsync() => _faceHistoryDialogs.ShowAsync(Player?.Name ?? "", FaceRecords);

        /// <summary>
        /// Raises change notifications for both face-ageing properties so the button re-reads its
        /// state.
        /// </summary>
        private void RefreshFaceButton()
        {
            OnPropertyChanged(nameof(ShowAgeFace));
            OnPropertyChanged(nameof(CanAgeFace));
        }

        // The page object outlives a single visit, so Attach re-subscribes whatever Detach dropped.
        public void Attach()
        {
            // Because += adds a handler again on every call, each Attach must be matched by a
            // Detach before the next Attach.
            _entitlements.Changed += OnPassChanged;
            _saves.DatabaseUpdated += OnDatabaseUpdated;
            _nonCheat.Changed += OnNonCheatChanged;
            // Running the handler once brings figure-dependent bindings up to date with the
            // current setting, even if no change event fires.
            OnNonCheatChanged();
            // The figures are fetched without awaiting; when they arrive, the Changed event
            // refreshes the bindings through OnNonCheatChanged.
            _ = _nonCheat.FiguresAsync();
        }

        public void Detach()
        {
            // Detach removes exactly the three handlers that Attach added.
            _entitlements.Changed -= OnPassChanged;
            _saves.DatabaseUpdated -= OnDatabaseUpdated;
            _nonCheat.Changed -= OnNonCheatChanged;
        }

        // A page left open across a pass change would otherwise keep the button state it was built with until the next
        // navigation.
        private void OnPassChanged() => MainThread.BeginInvokeOnMainThread(() =>
        {
            // The pass affects the history state as well as whether projection is offered or needs
            // a pass.
            RefreshHistoryState();
            OnPropertyChanged(nameof(ProjectionNeedsPass));
            OnPropertyChanged(nameof(CanProjectToAge));
        });

        private void OnDatabaseUpdated(BuildOutcome outcome) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A reload happens only when projection is currently unavailable, the user holds
                // the "projection" entitlement, and a "player:" subject is loaded. Any other
                // subject, or a page that can already project, is left alone.
                if (CanProject || !_entitlements.Has("projection") || _loadedSubject?.StartsWith("player:", StringComparison.Ordinal) != true)
                {
                    return;
                }
                // The id is everything after the last colon; for example, "player:12345" yields
                // "12345".
                var uid = _loadedSubject[(_loadedSubject.LastIndexOf(':') + 1)..];
                _loadedSubject = null; // Cleared so the same subject is loaded again.
                Load(uid);
            });

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasStandoutSkills))]
        public partial IReadOnlyList<StandoutSkillChip> StandoutSkills { get; private set; }

        public bool HasStandoutSkills => StandoutSkills.Count > 0;

        /// <summary>
        /// Read on every access, so each property below follows the current setting once its change
        /// notification is raised.
        /// </summary>
        private FigureFormat Figures => _nonCheat.Figures;

        public bool IsNonCheat => Figures.IsNonCheat;
        public bool ShowsAbilityFigures => Figures.ShowsAbility;
        public bool ShowsHiddenAttributes => Figures.ShowsHiddenAttributes;

        // Every position he scores at, not just the headline one - only when there are more and ability is shown.
        public bool ShowsAllMatchEngineScores => HasMoreMatchEngineScores && Figures.ShowsAbility;

        // The development score itself outside non-cheat mode; in non-cheat mode, the band it falls in.
        public bool ShowsDevelopmentScore => HasDevelopmentScore && !IsNonCheat;
        public bool ShowsDevelopmentBand => HasDevelopmentScore && IsNonCheat;
        /// <summary>
        /// Maps the numeric development score into the band text supplied by the current figure
        /// format.
        /// </summary>
        public string DevelopmentBandText => Figures.Development(DevelopmentScore);
        public string DevelopmentBandTooltip =>
            "How well his personality supports developing towards his potential, in four bands of our own score: Excellent (about the top tenth of players), Good, Average and Poor.";

        // Only cheat mode calls the first number under the player's name Effective CA.
        public string EffectiveCaEyebrow => IsNonCheat ? "RATING" : "EFFECTIVE CA";

        // The headline score, formatted the way the current figure setting reads it.
        public string HeadlineStarsText
        {
            get
            {
                // An empty headline list yields empty text rather than a formatted zero.
                var score = HeadlineMatchEngineScore.FirstOrDefault();
                return score == null ? string.Empty : Figures.EffectiveCa(score.ShownEffectiveCa, score.PositionKey);
            }
        }
        public string HeadlineStarsCaption
        {
            get
            {
                var score = HeadlineMatchEngineScore.FirstOrDefault();
                // The caption stays empty when the figure format gives no star rating for this
                // score.
                if (score == null || Figures.EffectiveCaStars(score.ShownEffectiveCa, score.PositionKey) is not { } stars) return string.Empty;
                return $"{StarRating.Describe(stars)} as {score.Label}, {Figures.Stars.Against(score.PositionKey)}";
            }
        }

        // Only on a current, unprojected reading with a projected row behind it.
        private int? PeakEffectiveCa
        {
            get
            {
                // Projected, future and past-snapshot readings are excluded, as is any player
                // without a projected row.
                if (IsProjected || IsFutureReading || !IsCurrentSnapshot || _projectedRow == null) return null;
                var score = HeadlineMatchEngineScore.FirstOrDefault();
                if (score == null) return null;
                // ShowRaw decides which column is read from the projected row: the plain Effective
                // CA column or its "now" variant for the position.
                var column = score.ShowRaw ? MatchEngineScoreColumns.EffectiveCa(score.PositionKey) : MatchEngineScoreColumns.EffectiveCaNow(score.PositionKey);
                return SquadScoring.ReadInt(_projectedRow, column);
            }
        }

        /// <summary>
        /// Hidden whenever PeakEffectiveCa is null or there is no headline score, because both
        /// cases make the text empty.
        /// </summary>
        public bool ShowsPeakEffectiveCa => PeakEffectiveCaText.Length > 0;

        // Formatted like the headline score, at the headline position.
        public string PeakEffectiveCaText =>
            PeakEffectiveCa is { } peak && HeadlineMatchEngineScore.FirstOrDefault() is { } score
                ? Figures.EffectiveCa(peak, score.PositionKey)
                : string.Empty;

        public string PeakEffectiveCaTooltip
        {
            get
            {
                var score = HeadlineMatchEngineScore.FirstOrDefault();
                return score == null
                    ? string.Empty
                    : $"His effective CA as {score.Label} at his peak, from his attribute projection: read it beside today's the way you read PA beside CA.";
            }
        }

        /// <summary>
        /// Lists every property that reads Figures. A new figure-dependent property must be added
        /// here, or it will not update when the setting changes.
        /// </summary>
        private void OnNonCheatChanged() => MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(PeakEffectiveCaText));
            OnPropertyChanged(nameof(ShowsPeakEffectiveCa));
            OnPropertyChanged(nameof(IsNonCheat));
            OnPropertyChanged(nameof(ShowsAbilityFigures));
            OnPropertyChanged(nameof(ShowsHiddenAttributes));
            OnPropertyChanged(nameof(ShowsDevelopmentScore));
            OnPropertyChanged(nameof(ShowsDevelopmentBand));
            OnPropertyChanged(nameof(DevelopmentBandText));
            OnPropertyChanged(nameof(ShowsAllMatchEngineScores));
            OnPropertyChanged(nameof(EffectiveCaEyebrow));
            OnPropertyChanged(nameof(HeadlineStarsText));
            OnPropertyChanged(nameof(HeadlineStarsCaption));
        });

        private void LoadPortrait(string uniqueId, int? age, FoundPlayer? subject = null)
        {
            // Each load takes a new version number; the background task compares against it before
            // touching the page.
            var version = Interlocked.Increment(ref _portraitVersion);
            _faceSubject = subject;
            // The old portrait and its face records are cleared immediately, so the page shows the
            // search status rather than the previous player's face.
            _currentPortrait = null;
            _currentPortraitStatus = "Looking for an image...";
            PlayerFaceImageBytes = null;
            PlayerFaceStatus = _currentPortraitStatus;
            SetFaceRecords(Array.Empty<GeneratedFaceRecord>(), age);
            _ = Task.Run(async () =>
            {
                // The id test runs off the main thread; only generated ids get drawn-face history.
                var generate = IsGeneratedUniqueId(uniqueId);
                // The user's own pictures and the game's graphics folder come first; without one, his face is drawn.
                var portrait = _portraits.Resolve(uniqueId);
                // A player read from the save is looked up again here rather than taken from Player, which the
                // caller sets only after this starts.
                var who = subject ?? (long.TryParse(uniqueId, out var rowId) && _database.FindById(rowId) is { } row
                    ? PlayerRowMapper.ToFoundPlayer(row) : null);
                // A resolved portrait's PNG wins. Only when there is none is a face drawn locally
                // for the player, which may also yield null.
                var bytes = portrait?.Png ?? await _localFaces.PortraitAsync(who);
                // A drawn face of a generated player is kept in his face history, once.
                if (portrait is null && generate && bytes is not null)
                    await _faceHistory.EnsureRecordedAsync(uniqueId, bytes, age, "drawn");
                // Face history is read only for drawn faces of generated players; any found image
                // gets no records.
                var records = portrait is null && generate ? _faceHistory.For(uniqueId) : [];
                var ageText = age is { } ageYears ? $" Age {ageYears}." : string.Empty;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Checked on the main thread, because a newer load can start in between.
                    if (Volatile.Read(ref _portraitVersion) != version)
                    {
                        return;
                    }
                    // With no image at all, only the status changes and the face records stay
                    // empty.
                    if (bytes is null)
                    {
                        _currentPortraitStatus = PlayerFaceStatus = "No image for this player yet.";
                        return;
                    }
                    // The status joins the source description, a suffix from StatusSuffix and the
                    // age text, for example "Generated portrait." followed by the suffix and " Age
                    // 19.".
                    ShowPortrait(bytes, (portrait is null ? "Generated portrait." : Describe(portrait)) + StatusSuffix(who, age, opening: records.Count > 0) + ageText);
                    // ShowPortrait has just cleared the records, so they are set again afterwards.
                    if (records.Count > 0) SetFaceRecords(records, age);
                });
            });
        }

        private void SetFaceRecords(IReadOnlyList<GeneratedFaceRecord> records, int? age)
        {
            FaceRecords = records;
            // The ageing offer is computed from the last record's age, the first record's age and
            // the current age, which falls back to 0 when unknown.
            AgeingOffer = records.Count == 0 ? null : FaceAgeingPlanner.OfferBand(records[^1].Age, records[0].Age, age ?? 0);
            OnPropertyChanged(nameof(ShowAgeFace));
            OnPropertyChanged(nameof(CanAgeFace));
        }

        private static bool IsGeneratedUniqueId(string uniqueId) => !uint.TryParse(uniqueId, out var id) || id == 0 || id >= 2_000_000_000U;

        /// <summary>
        /// Used both by the background load and directly by callers. Incrementing the version makes
        /// any load that started earlier drop its result.
        /// </summary>
        private void ShowPortrait(byte[] bytes, string status)
        {
            // Supersedes any portrait load still in flight.
            Interlocked.Increment(ref _portraitVersion);
            _currentPortrait = bytes;
            _currentPortraitStatus = status;
            PlayerFaceImageBytes = bytes;
            PlayerFaceStatus = status;
            SetFaceRecords(Array.Empty<GeneratedFaceRecord>(), null);
        }

        /// <summary>
        /// Any source not listed falls back to the generic "Image found.".
        /// </summary>
        private static string Describe(PlayerPortrait portrait) => portrait.Source switch
        {
            PlayerPortraitSource.CustomImage => "Custom image.",
            PlayerPortraitSource.UserGraphicsFolder => "From your Football Manager graphics folder.",
            PlayerPortraitSource.LicensedGameData => "Football Manager's own player photo.",
            _ => "Image found.",
        };

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads as 1.5 whatever the device locale;
        /// text that does not parse becomes 0.
        /// </summary>
        private static double ParseFoot(string value) =>
            double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;

        /// <summary>
        /// Shows at most one decimal, so 2.0 prints as "2" and 1.5 as "1.5".
        /// </summary>
        private static string FootText(string value) => ParseFoot(value).ToString("0.#", CultureInfo.InvariantCulture);

        private static IReadOnlyList<RatingScore> BuildPositionScores(
            IReadOnlyList<PositionSuitabilitySummary> summaries,
            string? selectedPositionId,
            Func<PositionSuitabilitySummary, double> score)
        {
            // Keeps the summaries' order, scores each on a 20 scale, and marks the entry whose id
            // equals the selected position.
            return summaries
                .Select(s => new RatingScore(s.PositionDisplayName, score(s), 20,
                    s.PositionId, s.PositionId == selectedPositionId))
                .ToList();
        }

        private static IReadOnlyList<RatingScore> BuildRoleScores(IReadOnlyList<SuitabilityResult>? results, string selectedRoleId, string ringLabel, Func<SuitabilityResult, double> score)
        {
            // A null result list gives an empty list, so the picker shows its empty text.
            if (results is null) return new List<RatingScore>();
            // Sorted best first by the given score, which is computed again when each entry is
            // built. Ties keep their incoming order because OrderByDescending is stable.
            return results
                .Select(r => (Result: r, Score: score(r)))
                .OrderByDescending(r => r.Score)
                .Select(x => x.Result)
                .Select(r => new RatingScore(r.RoleDisplayName, score(r), 20,
                    RoleKey(r), RoleKey(r) == selectedRoleId, ringLabel))
                .ToList();
        }

        /// <summary>
        /// Position, phase and role together form the key, so the same role id in both phases stays
        /// distinct, for example "ST|InPossession|X" versus "ST|OutOfPossession|X".
        /// </summary>
        private static string RoleKey(SuitabilityResult result) => $"{result.PositionId}|{result.Phase}|{result.RoleId}";

        private static IReadOnlyDictionary<string, AttributeTier> BuildAttributeTierMap(
            IReadOnlyList<PositionSuitabilitySummary> summaries,
            string? selectedPositionId,
            string? selectedRoleId)
        {
            // No position, an unknown position or no matching role each yield an empty map, which
            // lights no attributes.
            if (selectedPositionId is null)
            {
                return new Dictionary<string, AttributeTier>();
            }

            var summary = summaries.FirstOrDefault(s => s.PositionId == selectedPositionId);
            if (summary is null)
            {
                return new Dictionary<string, AttributeTier>();
            }

            // With no role picked, the stronger of the best in-possession and out-of-possession
            // roles by AdjustedScore100 is used. With a role picked, both phase lists are searched
            // for its key.
            var role = selectedRoleId is null
                ? new[] { summary.BestInPossession, summary.BestOutOfPossession }
                    .Where(r => r is not null)
                    .OrderByDescending(r => r!.AdjustedScore100)
                    .FirstOrDefault()
                : summary.InPossessionResults.Concat(summary.OutOfPossessionResults).FirstOrDefault(r => RoleKey(r) == selectedRoleId);
            if (role is null)
            {
                return new Dictionary<string, AttributeTier>();
            }

            var map = new Dictionary<string, AttributeTier>();
            foreach (var breakdown in role.TierBreakdowns)
            {
                foreach (var contribution in breakdown.Contributions)
                {
                    // When an attribute appears in several breakdowns, the last breakdown's tier
                    // is the one kept.
                    map[contribution.AttributeName] = contribution.Tier;
                }
            }

            return map;
        }

        /// <summary>
        /// Looks up the property once and caches it by name alone, so the first row type seen
        /// decides which property is used. A missing property is cached as null and gives a null
        /// result.
        /// </summary>
        private static double? Percentile(object row, string property)
        {
            System.Reflection.PropertyInfo? pi;
            lock (SkillProperties)
            {
                if (!SkillProperties.TryGetValue(property, out pi))
                {
                    SkillProperties[property] = pi = row.GetType().GetProperty(property);
                }
            }

            var value = pi?.GetValue(row);
            // Numeric values of any type are widened to double, read with the invariant culture.
            return value is null ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private void RefreshStandoutSkills(PlayerRow? population)
        {
            // The standout skills are read at the first Effective CA position. With no population
            // row or no position, the list is set empty rather than null, which keeps
            // HasStandoutSkills valid.
            var position = EffectiveCaScores.FirstOrDefault()?.PositionKey;
            if (population is null || position is null)
            {
                StandoutSkills = Array.Empty<StandoutSkillChip>();
                return;
            }
            // Falls back to the raw position key when no scored position matches it.
            var name = ScoredPositions.All.FirstOrDefault(p => p.Key == position)?.DisplayName ?? position;
            // Only skills at or above the strong band are kept, best first. A null percentile
            // drops out because comparing null with a number is false.
            StandoutSkills = MatchEngineSkillScoreColumns.Skills
                .Select(skill => (
                    Skill: skill,
                    Score: Percentile(population, MatchEngineSkillScoreColumns.SurplusPercentile(skill, position))))
                .Where(x => x.Score >= IxreVia.ViewModels.Players.SkillBands.StrongFrom)
                .OrderByDescending(x => x.Score)
                .Select(x => new StandoutSkillChip(SkillDisplayName(x.Skill), (double)x.Score!, name))
                .ToList();
        }

        /// <summary>
        /// Setting the tactic list also notifies HasTacticFitTactics.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTacticFitTactics))]
        public partial IReadOnlyList<TacticFitTab> TacticFitTactics { get; private set; }

        /// <summary>
        /// Setting the slot list also notifies HasTacticFitSlots.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTacticFitSlots))]
        public partial IReadOnlyList<TacticFitTab> TacticFitSlots { get; private set; }
    }
}
