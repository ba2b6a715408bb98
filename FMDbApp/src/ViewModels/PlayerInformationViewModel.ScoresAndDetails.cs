using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using FMDbApp.Models;
using FMDbApp.Services;
using FMReader.Models;
using FMTools.Player;
using FMTools.Projection;

namespace FMDbApp.ViewModels;

public sealed partial class PlayerInformationViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGeneratedFace), nameof(ShowFaceHistory), nameof(FaceHistoryTooltip))]
    public partial System.Collections.Generic.IReadOnlyList<GeneratedFaceRecord> FaceRecords { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAgeFace), nameof(AgeFaceTooltip))]
    public partial FaceAgeingOffer AgeingOffer { get; set; }

    /// <summary>
    /// FaceRecords must never be null, because Count is read here and in the tooltip without a null
    /// check.
    /// </summary>
    public bool HasGeneratedFace => CanGenerateFace && FaceRecords.Count > 0;

    public bool ShowAgeFace => HasGeneratedFace;

    public bool CanAgeFace
    {
        // A null AgeingOffer fails the property pattern, so the button is off until an offer
        // arrives.
        get { return ShowAgeFace && AgeingOffer is { CanAge: true }; }
    }

    public string AgeFaceTooltip => AgeingOffer?.Summary ?? "Age his face.";

    public bool ShowFaceHistory => HasGeneratedFace && FaceRecords.Count > 1;

    /// <summary>
    /// The count includes the face shown now, hence the minus one: 4 records read "3 earlier
    /// faces". A count of 0 or 1 falls to the generic text, though ShowFaceHistory is false then.
    /// </summary>
    public string FaceHistoryTooltip => FaceRecords.Count switch
    {
        > 2 => $"{FaceRecords.Count - 1} earlier faces for this player.",
        2 => "One earlier face for this player.",
        _ => "Earlier faces for this player.",
    };

    public string ClubLine
    {
        get
        {
            var player = Player;
            if (player is null)
            {
                return string.Empty;
            }
            if (player.Club is { Length: > 0 } club)
            {
                return club;
            }
            // With no club name, a positive id still yields a line such as "Club 42". An id of
            // zero or below gives an empty string, which also turns HasClub off.
            return player.ClubId > 0 ? $"Club {player.ClubId}" : string.Empty;
        }
    }

    public bool HasClub => ClubLine.Length > 0;

    public System.Collections.Generic.IReadOnlyList<RatingScore> PositionScores
    {
        get => _positionScores;
        private set => SetProperty(ref _positionScores, value);
    }

    /// <summary>
    /// Up to four rings: the top three, plus the selected position as a fourth when it ranks lower.
    /// A selected id found nowhere in PositionScores adds nothing.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PositionRing> TopPositionScores
    {
        get
        {
            var scores = PositionScores.Take(3).ToList();
            if (SelectedPositionId is { } selected && scores.All(score => score.Id != selected))
            {
                if (PositionScores.FirstOrDefault(score => score.Id == selected) is { } selectedScore)
                {
                    scores.Add(selectedScore);
                }
            }

            var roleButton = SelectedRoleButtonText;
            var rolePhase = SelectedRolePhaseText;
            return scores
                .Select(score => new PositionRing(score, roleButton, rolePhase)
                {
                    SelectCommand = SelectPositionCommand,
                    ShowRolesCommand = ShowRolesCommand,
                })
                .ToList();
        }
    }

    public bool HasMorePositions => PositionScores.Count > 1;

    public System.Collections.Generic.IReadOnlyList<MatchEngineScore> MatchEngineScores
    {
        get => _matchEngineScores;
        private set => SetProperty(ref _matchEngineScores, value);
    }

    public System.Collections.Generic.IReadOnlyList<MatchEngineScore> TopMatchEngineScores =>
        [.. MatchEngineScores
            .Take(3)
            .Select(score => score with { BreakdownCommand = ShowMatchEngineBreakdownCommand })];

    public bool HasMoreMatchEngineScores => EffectiveCaScores.Count > 1;

    /// <summary>
    /// Only positions with an Effective CA to show count, highest first.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<MatchEngineScore> EffectiveCaScores =>
        [.. MatchEngineScores
            .Where(score => score.ShownEffectiveCa is not null)
            .OrderByDescending(score => score.ShownEffectiveCa)];

    /// <summary>
    /// The selected ring is always in TopPositionScores when its id exists in PositionScores, so
    /// the fallback to the first ring covers no selection or an unknown id.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PositionRing> HeadlinePositionScore =>
        TopPositionScores.FirstOrDefault(ring => ring.Score.Id == SelectedPositionId)
            is { } selected
        ? [selected]
        : [.. TopPositionScores.Take(1)];

    public System.Collections.Generic.IReadOnlyList<MatchEngineScore> HeadlineMatchEngineScore =>
        [.. EffectiveCaScores
            .Take(1)
            .Select(score => score with { BreakdownCommand = ShowMatchEngineBreakdownCommand })];

    /// <summary>
    /// Any score other than PSC or CA fills the headline, so this is true only when every score is
    /// a PSC or CA entry the filter drops.
    /// </summary>
    public bool LacksEffectiveCa => HasMatchEngineScores && HeadlineMatchEngineScore.Count == 0;

    public bool HasMatchEngineScores => MatchEngineScores.Count > 0;

    [ObservableProperty]
    public partial bool ShowRawMatchEngineScores { get; set; }

    [ObservableProperty]
    public partial string SelectedPositionId { get; set; }

    public System.Collections.Generic.IReadOnlyList<RatingScore> InPossessionRoleScores
    {
        get => _inPossessionRoleScores;
        private set => SetProperty(ref _inPossessionRoleScores, value);
    }

    public System.Collections.Generic.IReadOnlyList<RatingScore> OutOfPossessionRoleScores
    {
        get => _outOfPossessionRoleScores;
        private set => SetProperty(ref _outOfPossessionRoleScores, value);
    }

    public bool HasSelectedPosition => SelectedPositionId is not null;

    public RatingScore SelectedPositionScore => PositionScores.FirstOrDefault(score => score.Id == SelectedPositionId);

    public RatingScore SelectedRoleScore =>
        InPossessionRoleScores.Concat(OutOfPossessionRoleScores).FirstOrDefault(score => score.Id == SelectedRoleId);

    public string SelectedRoleButtonText
        => SelectedRoleScore is { } score
        ? $"{score.Label} · {score.Value.ToString("0.0")}"
        : "Role";

    public bool HasSelectedRoleScore => SelectedRoleScore is not null;

    /// <summary>
    /// Any selected id missing from the in-possession list reads "Out of possession", even one
    /// found in neither list.
    /// </summary>
    public string SelectedRolePhaseText
        => SelectedRoleId is null
        ? string.Empty
        : InPossessionRoleScores.Any(score => score.Id == SelectedRoleId)
        ? "In possession"
        : "Out of possession";

    /// <summary>
    /// Pairs an in-possession role with the out-of-possession role of the same label into one cell,
    /// in-possession first. Cells follow the higher value of each pair, since the stronger half is
    /// met first in the sorted walk.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<ScorePickerCell> RolePickerCells
    {
        get
        {
            var cells = new System.Collections.Generic.List<ScorePickerCell>();
            var consumed = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var score in InPossessionRoleScores.Concat(OutOfPossessionRoleScores)
                .OrderByDescending(score => score.Value)
                .ToList())
            {
                // Scores without an id cannot be selected, so they get no cell.
                if (score.Id is null || consumed.Contains(score.Id))
                {
                    continue;
                }

                var inPossession = InPossessionRoleScores.Contains(score);
                var counterpart = (inPossession ? OutOfPossessionRoleScores : InPossessionRoleScores)
                    .FirstOrDefault(candidate => candidate.Label == score.Label);
                if (counterpart?.Id is null)
                {
                    cells.Add(new ScorePickerCell(score, null));
                    continue;
                }

                // Marking the counterpart stops it from opening a second cell when the walk
                // reaches it.
                consumed.Add(counterpart.Id);
                cells.Add(inPossession
                    ? new ScorePickerCell(score, counterpart)
                    : new ScorePickerCell(counterpart, score));
            }

            return cells;
        }
    }

    [ObservableProperty]
    public partial string SelectedRoleId { get; set; }

    public double LeftFootRating => ParseFoot(Player?.LeftFoot);

    public double RightFootRating => ParseFoot(Player?.RightFoot);

    public string LeftFootText => FootText(Player?.LeftFoot);

    public string RightFootText => FootText(Player?.RightFoot);

    /// The centimetres alone - the 'cm' is the brand card's own mark, so it
    /// sits next to the figure as its own line rather than inside the number.
    /// When the projection is on and the boy is still growing this is the
    /// height he is *expected* to reach; the range he is like to land in is
    /// carried in <see cref="ProjectedHeightText"/>.
    public string HeightText
    {
        get
        {
            var player = Player;
            // Order of precedence: a projected height while he may still grow, then the appearance
            // centimetres, then the free-text height. The invariant culture keeps the digits the
            // same under every locale.
            if (IsProjected && _projectedHeight is { MayGrow: true } projected)
            {
                return projected.ExpectedCm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (player?.Appearance.HeightCm is { } cm and > 0)
            {
                return cm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            var height = player?.Height.Trim() ?? string.Empty;
            // The text form may carry its own unit, so "183 cm" becomes "183" to match the other
            // two sources.
            return height.Length == 0
                ? string.Empty
                : height.EndsWith("cm", System.StringComparison.OrdinalIgnoreCase)
                    ? height[..^2].Trim()
                    : height;
        }
    }

    public bool HasHeight => HeightText.Length > 0;

    /// The 80% range the total arithmetic gives, for the '(low–high)' beside
    /// the projected height. Empty when the figure shown is not a projection -
    /// the boy's height is read, or he is no longer expected to grow at all -
    /// because there is then no range, only a height or nothing.
    public string ProjectedHeightText
    {
        get
        {
            if (!IsProjected || _projectedHeight is not { MayGrow: true } projected)
            {
                return string.Empty;
            }

            return $"({projected.LowCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}–{projected.HighCm.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
        }
    }

    public bool HasProjectedHeight => ProjectedHeightText.Length > 0;

    /// Where the boy will end up - is the question, not where he is today
    /// ('Current at 21 seems false: they will get taller'). Held as data; the
    /// page renders it as a tooltip.
    public string ProjectedHeightTooltip
    {
        get
        {
            if (!IsProjected || _projectedHeight is not { MayGrow: true } projected)
            {
                // Null rather than empty, so no tooltip text at all when the figure is not a
                // projection.
                return null;
            }

            return $"Expected adult height; today {projected.CurrentCm.ToString(System.Globalization.CultureInfo.InvariantCulture)} cm. " +
                $"80% of boys of his age and build settle between {projected.LowCm.ToString(System.Globalization.CultureInfo.InvariantCulture)} and {projected.HighCm.ToString(System.Globalization.CultureInfo.InvariantCulture)} cm.";
        }
    }

    public string LikelyPriceText
    {
        get
        {
            // Price, squad fit and work permit belong to the open save only. Any other snapshot
            // shows nothing.
            var price = IsCurrentSnapshot ? _likelyPrice : null;
            if (price?.AskingPriceGbp is not { } gbp)
            {
                return string.Empty;
            }
            // The not-for-sale marker is checked before formatting, so it never shows as a money
            // figure.
            if (IxreVia.Contracts.LikelyPriceColumns.IsNotForSale(gbp))
            {
                return "Not available";
            }
            // N0 groups by the current culture: 1250000 shows as "£1,250,000", or "£1,250,000
            // (estimate)".
            return price.IsEstimate ? $"£{gbp:N0} (estimate)" : $"£{gbp:N0}";
        }
    }

    public bool HasLikelyPrice => LikelyPriceText.Length > 0;

    public string SquadFitText => IsCurrentSnapshot &&
        _row?.SquadFitRank is { } rank
        ? IxreVia.Contracts.SquadFitColumns.Wording(rank)
        : "";

    /// The point the save cannot say, turned into the point it can: a player
    /// FM itself has not entered work-permit rules for is not "refused", he is
    /// short of a computation the save holds no input for at all. Empty when
    /// the player is not of this save's game.
    public string WorkPermitText => IsCurrentSnapshot &&
        _row?.WorkPermitStatus is { Length: > 0 } status
        ? IxreVia.Contracts.WorkPermitColumns.Display(status)
        : "";

    /// The work-permit line turns on together with the rest of the
    /// unreleased block, so a build without it never shows the placeholder.
    public bool HasWorkPermit => IxreVia.Contracts.ReleaseFeatures.WorkPermits && WorkPermitText.Length > 0;

    /// None of this is FM's verdict: FM's work-permit calculation is a black
    /// box the save carries no input for. So the decision is ours, with the
    /// basis for it laid out here.
    public string WorkPermitTooltip
    {
        get
        {
            var row = _row;
            if (row is null)
            {
                return "";
            }

            const string sep = "\n\n";
            var parts = new[]
            {
                row.WorkPermitReason,
                "Our estimate, not FM's own verdict. It follows FM's points system over FM's own record of his matches, his club's results and his internationals. FM's answer has no middle: \"Will get a permit\" and \"Won't get a permit\" are the ones we are sure of, \"Likely\" passes him narrowly and \"Long shot\" fails him on what we can see. Against FM's Work Permit Chance filter it agreed on about 24 players in 25 (96 %): least reliable for players aged 18 to 20. \"Not needed\" and \"No permit system\" come straight from FM's rule files. Check FM's own screen before you bid.",
                row.WorkPermitNation is { Length: > 0 } nation ? "Measured against " + nation + "." : null,
            };
            // Reason and nation are optional. Null or blank parts are dropped, leaving the fixed
            // text between blank lines.
            return string.Join(sep, parts.Where(t => !string.IsNullOrWhiteSpace(t)));
        }
    }

    public static bool OffersSquadFitBreakdown => false;

    /// <summary>
    /// Stays false while OffersSquadFitBreakdown is false, whatever SquadFitText holds.
    /// </summary>
    public bool HasSquadFit => OffersSquadFitBreakdown && SquadFitText.Length > 0;

    [RelayCommand]
    async Task ShowSquadFitBreakdownAsync()
    {
        // Read once into a local, so a row change during the await cannot mix two players' names
        // and ids.
        var row = _row;
        if (row is null || !HasSquadFit)
        {
            return;
        }

        var path = _database.DatabasePath;
        var uid = (uint)row.UniqueId;
        FMScoring.SquadFitBreakdownText text = null;
        try
        {
            // Re-opens the snapshot read-only and re-runs the side pass on a worker;
            // the same path the work-permit dialog takes, and the same reason.
            text = await Task.Run(() =>
            {
                var breakdown = FMScoring.SquadFitPass.Explain(path, uid);
                // A null breakdown leaves text null: no dialog opens and no status message is set.
                return breakdown is null ? null : FMScoring.SquadFitWording.Describe(breakdown);
            });
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException or DuckDB.NET.Data.DuckDBException)
        {
            StatusMessage = "Could not work out his squad fit: " + ex.Message;
        }

        // Outside the catch: see ShowWorkPermitDialogAsync.
        if (text is not null)
        {
            await _scoreDialogs.ShowSquadFitBreakdownAsync(row.Name, text);
        }
    }

    public string LikelyPriceTooltip
    {
        get
        {
            // HasLikelyPrice is false outside the open save, so the tooltip is null there too.
            if (!HasLikelyPrice || _likelyPrice is not { } price)
            {
                return null;
            }

            var lines = new System.Collections.Generic.List<string>();
            if (price.IsEstimate && price.Basis is { Length: > 0 } basis)
            {
                lines.Add("Estimate (" + basis + ") - the save holds no asking price for him");
            }
            lines.AddRange(price.Reasons);
            // A price that is neither an estimate with a basis nor backed by reasons gets no
            // tooltip.
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }
    }

    /// The app's own answer to "what would I have to pay for him" when the save
    /// carries no asking price for this player. Null when that is not possible:
    /// a database failure is a missing price rather than a page fault.
    IxreVia.Contracts.Players.LikelyPriceDto EstimateLikelyPrice(PlayerRow row)
    {
        try
        {
            return IxreVia.Application.Players.LikelyPriceService.Estimate(_database.DatabasePath, row, _database.ReadMeta());
        }
        catch (System.Exception ex) when (ex is DuckDB.NET.Data.DuckDBException or System.InvalidOperationException)
        {
            return null;
        }
    }

    public bool HasTraits => Player?.Traits is { Count: > 0 };
}
