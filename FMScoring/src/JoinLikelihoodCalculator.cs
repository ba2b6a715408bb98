using System.Globalization;
using FMTools.Models;

namespace FMScoring;

/// <summary>
/// An estimate of how likely a player is to agree to join one of the user's clubs.
/// </summary>
public sealed class JoinLikelihoodCalculator
{
    /// <summary>FM's own scale for player interest: -100000 not interested to 100000 definitely interested.</summary>
    public const int NativeScale = 100_000;

    /// <summary>The band when there is not enough data to put the player in one.</summary>
    public const string UnknownBand = "Unknown";

    /// <summary>The band when the move cannot happen at all.</summary>
    public const string RuledOutBand = "Ruled out";

    /// <summary>The top band of FM's four.</summary>
    public const string DefinitelyInterestedBand = "Definitely interested";

    /// <summary>The second band of FM's four.</summary>
    public const string LikelyInterestedBand = "Likely interested";

    /// <summary>The third band of FM's four.</summary>
    public const string UnlikelyBand = "Unlikely";

    /// <summary>The bottom band of FM's four.</summary>
    public const string NotInterestedBand = "Not interested";

    /// <summary>
    /// The word for any score below the lowest FmWords edge of -20000.
    /// </summary>
    private const string FmBottomBand = "Extremely Uninterested";
    /// <summary>
    /// The average year length including leap years, so years times DaysPerYear comes back to days:
    /// 0.5 years is about 183 days.
    /// </summary>
    private const double DaysPerYear = 365.25;

    private readonly JoinEstimateWeights _weights;

    /// <param name="weights">IxreVia's configured weights; null uses the built-in defaults.</param>
    public JoinLikelihoodCalculator(JoinEstimateWeights? weights = null)
    {
        // Null falls back to the defaults here, so the rest of the class never sees a null
        // _weights.
        _weights = weights ?? JoinEstimateWeights.Default;
    }

    /// <summary>
    /// Works out how likely the player is to agree to join us, and says why. Where the save already holds
    /// FM's own verdict, that verdict is what is shown; otherwise a move that cannot happen is ruled out,
    /// and any other player gets an estimate.
    /// </summary>
    public JoinLikelihood Calculate(JoinLikelihoodInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // FM's own verdict wins where the save holds one.
        if (inputs.SaveInterest is { } stored and not InterestNotReceived)
        {
            // Clamped so an out-of-range stored value still maps to a band and a percent: 150000
            // reads as 100000, which is 100%.
            var score = Math.Clamp(stored, -NativeScale, NativeScale);
            // Invariant culture keeps the month name and digits the same on every machine.
            var source = inputs.SaveInterestReportDate is { } on
                ? $"FM's own verdict, '{FmWordFor(score)}', from our scout report of {on.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}"
                : $"FM's own verdict, '{FmWordFor(score)}', stored in the save";
            return new JoinLikelihood(
                score, ToPercent(score), FmBandFor(score), JoinBasis.FmStored, JoinGate.None,
                JoinConfidence.High, new[] { new JoinFactor("SaveInterest", score, source) },
                inputs.SaveInterestReportDate);
        }

        // Gates are checked only when there is no stored verdict, so a stored verdict is shown
        // even for a retiring player.
        var gate = FindGate(inputs);
        if (gate != JoinGate.None)
            return new JoinLikelihood(
                NativeScore: null, Percent: null, RuledOutBand, JoinBasis.Gate, gate, JoinConfidence.High,
                new[] { new JoinFactor(gate.ToString(), 0, GateReason(gate)) });

        // The estimate can still come back Unknown when too little is known.
        return Estimate(inputs);
    }

    /// <summary>Percentage for a PLAYER_INTEREST value.</summary>
    public static int ToPercent(int nativeScore) =>
        (int)Math.Round((Math.Clamp(nativeScore, -NativeScale, NativeScale) + (double)NativeScale)
                        / (2.0 * NativeScale) * 100.0);

    /// <summary>
    /// FM's own four-band reading of a score
    /// ("Definitely interested", "Likely interested", "Unlikely", "Not interested").
    /// </summary>
    public static string FmBandFor(int nativeScore)
    {
        // Thresholds run highest first and the first one reached wins, so their order matters:
        // 5000 misses 10000, meets 0, and reads "Likely interested".
        foreach (var (threshold, band) in FmFourBands)
            if (nativeScore >= threshold) return band;
        // Anything below -10000.
        return NotInterestedBand;
    }

    /// <summary>
    /// FM's own word for a score, on its finer scale.
    /// </summary>
    public static string FmWordFor(int nativeScore)
    {
        // Same first-match rule: -3000 misses -2000, meets -5000, and reads "Dubious".
        foreach (var (threshold, band) in FmWords)
            if (nativeScore >= threshold) return band;
        return FmBottomBand;
    }

    /// <summary>
    /// The short wording for a gate that rules a move out; null when there is no gate.
    /// </summary>
    public static string? RuledOutWording(JoinGate gate) => gate switch
    {
        JoinGate.JoiningAnotherClub => "Ruled out - joining another club",
        JoinGate.Retiring => "Ruled out - retiring",
        JoinGate.NoClubToLoanFrom => "Ruled out - free agent, so no loan",
        JoinGate.AlreadyOutOnLoan => "Ruled out - already out on loan",
        _ => null,
    };

    /// <summary>
    /// The word for the route the figure came by, for its badge; null when there is none.
    /// </summary>
    public static string? BasisWording(JoinBasis basis) => basis switch
    {
        JoinBasis.FmStored => "FM",
        JoinBasis.Gate => "Rule",
        JoinBasis.Estimate => "Estimate",
        _ => null,
    };

    // The rules that rule a move out, in the order they are checked.
    private static JoinGate FindGate(JoinLikelihoodInputs inputs)
    {
        // Retiring is checked first, so it is reported even when the join date also lies ahead.
        if (inputs.IsRetiring)
            return JoinGate.Retiring;

        // A negative month count means the join date is after the measuring day, so a move is
        // already agreed. A null count does not match.
        if (inputs.MonthsSinceJoinedClub is < 0)
            return JoinGate.JoiningAnotherClub;

        return JoinGate.None;
    }

    // The sentence each gate gives as its reason.
    internal static string GateReason(JoinGate gate) => gate switch
    {
        JoinGate.JoiningAnotherClub => "Is joining another club",
        JoinGate.Retiring => "Is retiring from football",
        JoinGate.NoClubToLoanFrom => "Has no club to loan him from",
        JoinGate.AlreadyOutOnLoan => "Is already out on loan at another club",
        _ => "",
    };

    /// <summary>The estimated refusal chance, mapped to FM's four bands.</summary>
    public static string EstimateBandFor(double refusalChance)
    {
        // Refusal chances run highest first, and a higher chance gives a worse band: 0.6 gives
        // Unlikely, and under 0.1 falls through to Definitely interested.
        foreach (var (chance, band) in EstimateBands)
            if (refusalChance >= chance) return band;
        return DefinitelyInterestedBand;
    }

    /// <summary>
    /// Adds the configured terms to the intercept and turns the total into a refusal chance with
    /// the logistic curve.
    /// </summary>
    private JoinLikelihood Estimate(JoinLikelihoodInputs inputs)
    {
        // Unknown without our reputation, or when the player is neither a free agent nor at a
        // club.
        if (inputs.OurClubReputation is not { } ourReputation || !(inputs.IsFreeAgent || inputs.IsAtClub))
            return new JoinLikelihood(null, null, UnknownBand, JoinBasis.None, JoinGate.None,
                                      JoinConfidence.None, Array.Empty<JoinFactor>());

        // A null result here also means no FmInterest term is added below.
        var theirMargin = FmInterestSum.Score(inputs, inputs.OurSquad);

        // No save reading falls back to the weights kept for that case, where there are any.
        var weights = theirMargin is null ? _weights.WhenNoFmInterest ?? _weights : _weights;

        // Terms that raise the refusal chance.
        var raisers = new List<(string Id, double Amount, string Source)>(9);
        // Counts figures that are present, not terms added, so a figure that adds nothing still
        // counts toward confidence.
        var basedOn = 0;

        if (inputs.PlayerReputation is { } yourReputation)
        {
            basedOn++;
            // ReputationMargin lets a slightly smaller name count too: ours 7000, his 6500, margin
            // 1000 gives an excess of 0.5 thousand.
            var excess = Math.Max(0, yourReputation - ourReputation + weights.ReputationMargin) / 1000.0;
            if (excess > 0)
                raisers.Add(("ReputationNearOrAboveOurs", weights.PerThousandReputationOver * excess,
                            yourReputation >= ourReputation
                                ? "A bigger name than our club"
                                : "About as big a name as our club"));
        }

        // The figures the estimate can rest on: a free agent has only his reputation.
        var maxFactors = inputs.IsFreeAgent ? 1 : 4;

        // A club player always gets the UnderContract term, but it never counts toward basedOn.
        if (!inputs.IsFreeAgent)
        {
            // How far our division is toward a top flight, from nothing to full.
            var ourLevel = inputs.OurDivisionReputation is { } level
                ? Math.Clamp((double)(level - weights.TopFlightNone) / (weights.TopFlightFull - weights.TopFlightNone), 0, 1)
                : 0;

            // Under contract at his club, adjusted for our reputation and our division.
            raisers.Add(("UnderContract",
                         weights.UnderContract
                         + weights.UnderContractPerOurThousand * (ourReputation - 7000) / 1000.0
                         + weights.UnderContractTopFlight * ourLevel,
                         ourLevel > 0
                             ? "Under contract at his club (which counts for less against a top-flight club)"
                             : "Under contract at his club"));

            // Both divisions must be known. The figure counts even when his division is not above
            // ours.
            if (inputs.CurrentDivisionReputation is { } theirLevel /* the player's league, read the same way */
                && inputs.OurDivisionReputation is { } ourClubDivision)
            {
                basedOn++;
                if (theirLevel > ourClubDivision)
                    raisers.Add(("DivisionAboveOurs", weights.DivisionAboveOurs, "Plays in a bigger division than ours"));
            }

            if (inputs.ContractYearsRemaining is { } years)
            {
                basedOn++;
                // Capped both ways, so an expired contract adds nothing: with a cap of 3, 4.5
                // years gives 3 times PerContractYear.
                var capped = Math.Clamp(years, 0, weights.ContractYearsCap);
                if (capped > 0)
                    raisers.Add(("ContractYears", weights.PerContractYear * capped,
                                 $"{years:0.#} years left on his deal"));
                // Added on top of ContractYears. The day count is at least 1, so the sentence
                // never says 0 days.
                if (years > 0 && years * DaysPerYear <= weights.ContractExpiringDays)
                    raisers.Add(("ContractExpiring", weights.ContractExpiring,
                                 $"His contract ends in {Math.Max(1, (int)Math.Round(years * DaysPerYear))} days"));
            }

            if (inputs.MonthsSinceJoinedClub is { } joined)
            {
                basedOn++;
                // Only one of the two applies. Negative counts never get here, because the gate
                // has already caught them.
                if (joined < 3)
                    raisers.Add(("JustJoined", weights.JoinedUnderThreeMonths, "Joined his club less than three months ago"));
                else if (joined < 8)
                    raisers.Add(("RecentlyJoined", weights.JoinedUnderEightMonths, "Joined his club less than eight months ago"));
            }

            // The pull of a recent move or a freshly signed contract, while its window lasts.
            var staying = SettlingIn(inputs, weights);
            // Drag is counted per ten thousand: a Drag of 5000 adds half of
            // PerTenThousandSettlingIn.
            if (staying.Drag > 0)
                raisers.Add(("SettlingIn", weights.PerTenThousandSettlingIn * staying.Drag / TenThousand,
                             staying.Renewed
                                 ? $"Signed a new contract {staying.ElapsedDays} days ago"
                                 : $"Only joined his club {staying.ElapsedDays} days ago"));

            // YoungAge is inclusive.
            if (inputs.Age is { } age && age <= weights.YoungAge)
                raisers.Add(("YoungUnderContract", weights.YoungUnderContract, $"{age} and under contract"));
        }

        if (theirMargin is { } fs)
        {
            // FM's own interest arithmetic is one term among the others.
            var (knob, pulls) = fs.Largest;
            // A zero weight drops the term even when FM's margin is known.
            if (weights.PerFmInterestLog != 0)
                raisers.Add(("FmInterest", weights.PerFmInterestLog * FmInterestSum.Squashed(fs.Margin),
                             string.Create(CultureInfo.InvariantCulture,
                                 $"FM's own interest arithmetic {(fs.Margin >= 0 ? "clears" : "falls short of")} its mark by {Math.Abs(fs.Margin):N0} (largest part: {knob}, {pulls:+#,0;-#,0;0})")));
        }

        // The FmInterest term does not count toward basedOn, so with no other figure the result is
        // Unknown even when FM's margin is known.
        if (basedOn == 0)
            return new JoinLikelihood(null, null, UnknownBand, JoinBasis.None, JoinGate.None,
                                      JoinConfidence.None, Array.Empty<JoinFactor>());

        // The logistic curve: a total of 0 gives 0.5, and a total of 2.2 gives about 0.9.
        var total = weights.Intercept + raisers.Sum(t => t.Amount);
        var refusalChance = 1 / (1 + Math.Exp(-total));

        // A youngster held back for his development refuses at least as often as the configured floor.
        var youthDevelopment = theirMargin is { YouthDevelopment: true };
        // Applied after the curve, so it can only raise the chance, never lower it.
        if (youthDevelopment && refusalChance < weights.YouthDevelopmentRefusal)
            refusalChance = weights.YouthDevelopmentRefusal;

        // A club player with 3 of 4 figures is at 0.75, High; with 2 he is Medium. A free agent
        // with his reputation is at 1 of 1, High.
        var confidence = (basedOn / (double)maxFactors) switch
        {
            >= 0.75 => JoinConfidence.High,
            >= 0.5 => JoinConfidence.Medium,
            _ => JoinConfidence.Low,
        };

        var factors = new List<JoinFactor> { new("RefusalChance", (int)Math.Round(refusalChance * 100),
            $"Estimated {refusalChance:P0} chance he would refuse to talk to us") };
        if (youthDevelopment)
            factors.Add(new JoinFactor("YouthDevelopment", 0,
                "A youngster whose potential is above our squad's level: FM's rule is that he does not feel joining is the right move for his development"));
        // Sorted by size whatever the sign. Amounts are shown times 100, rounded.
        factors.AddRange(raisers
            .OrderByDescending(t => Math.Abs(t.Amount))
            .Select(t => new JoinFactor(t.Id, (int)Math.Round(t.Amount * 100), t.Source)));

        // Score and Percent stay null: the estimate is a refusal chance, not a value on FM's
        // scale.
        return new JoinLikelihood(null, null, EstimateBandFor(refusalChance), JoinBasis.Estimate,
                                  JoinGate.None, confidence, factors);
    }

    /// <summary>
    /// The settling-in pull of a recent move or a recently signed contract: the days left in its window,
    /// plus one, times his loyalty (or the default), times 100, up to the configured cap. Where both apply,
    /// the one with more days left counts.
    /// </summary>
    /// <param name="Drag">The pull; zero once the window has passed.</param>
    /// <param name="ElapsedDays">How many days ago the move or the contract was, for his reason's sentence.</param>
    /// <param name="Renewed">True when the pull is the just-signed contract's rather than his move's.</param>
    public static (int Drag, int ElapsedDays, bool Renewed) SettlingIn(
        JoinLikelihoodInputs inputs, JoinEstimateWeights weights)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(weights);

        // -1 marks no open window. An open window always leaves at least 1 day, because the
        // elapsed count is below its length.
        var daysLeft = -1;
        var elapsedDays = 0;
        var renewed = false;

        // The window runs from the join day up to, but not including, SettlingInDaysAfterJoining.
        if (inputs.DaysSinceJoinedClub is { } sinceJoined && sinceJoined >= 0
                                                          && sinceJoined < weights.SettlingInDaysAfterJoining)
        {
            daysLeft = weights.SettlingInDaysAfterJoining - sinceJoined;
            elapsedDays = sinceJoined;
        }

        // A contract that starts no later than RenewalAfterArrivalDays after he joined counts as
        // part of the move, not as a renewal.
        if (inputs.DaysSinceContractStart is { } sinceContractStart
            && sinceContractStart >= 0
            && sinceContractStart < weights.SettlingInDaysAfterRenewal
            && !(inputs.DaysSinceJoinedClub is { } j0
                 && sinceContractStart >= j0 - weights.RenewalAfterArrivalDays))
        {
            var left = weights.SettlingInDaysAfterRenewal - sinceContractStart;
            // Strictly greater, so on a tie the move's window is the one kept.
            if (left > daysLeft)
            {
                daysLeft = left;
                elapsedDays = sinceContractStart;
                renewed = true;
            }
        }

        if (daysLeft < 0)
            return (0, 0, false);

        // Zero or negative loyalty counts as absent.
        var loyaltyToApply = inputs.Loyalty is { } loyalty && loyalty > 0 ? loyalty : weights.DefaultLoyalty;
        // Worked in long so the product cannot overflow before the cap. The +1 keeps a pull on the
        // last day: 10 days left at loyalty 15 gives 11 * 15 * 100 = 16500, before the cap.
        return ((int)Math.Min(((long)daysLeft + 1) * loyaltyToApply * 100, weights.SettlingInCap),
                elapsedDays, renewed);
    }

    private const double TenThousand = 10000;

    // The value the save holds when no interest reading has been received.
    private const int InterestNotReceived = -111111;

    // Lower edge of each band, FM's own word and FM's own boundaries.
    private static readonly (int Score, string Band)[] FmWords =
    {
        (50000, "Incredibly Interested"), (30000, "Extremely Interested"), (10000, "Very Interested"),
        (5000, "Interested"), (0, "Slightly Interested"), (-2000, "Unsure"), (-5000, "Dubious"),
        (-10000, "Doubtful"), (-20000, "Extremely Doubtful"),
    };

    private static readonly (double Lower, string Band)[] EstimateBands =
    {
        (0.9, NotInterestedBand),
        (0.5, UnlikelyBand),
        (0.1, LikelyInterestedBand),
    };

    // FM's four bands on the native scale, highest first.
    private static readonly (int Lower, string Band)[] FmFourBands =
    {
        (10000, "Definitely interested"), (0, "Likely interested"), (-10000, "Unlikely"),
    };
}
