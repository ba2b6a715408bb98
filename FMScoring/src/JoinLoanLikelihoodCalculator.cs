using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
/// Estimates how likely a player is to refuse talks about a loan move, from a few gathered facts. It follows the
/// same chain that <see cref="JoinLikelihoodCalculator"/> follows for a transfer.
/// </summary>
/// <remarks>
/// <para>
/// The estimate first runs <see cref="JoinLikelihoodCalculator"/>'s gates, without the stored save interest.
/// It then adds two rulings of its own. A player without a club (<see cref="JoinGate.NoClubToLoanFrom"/>) has
/// nowhere to be loaned from. A player already out on loan (<see cref="JoinGate.AlreadyOutOnLoan"/>) cannot be
/// loaned again.
/// </para>
/// <para>
/// The statistical fit is in <see cref="JoinLoanEstimateWeights"/>.
/// </para>
/// </remarks>
public sealed class JoinLoanLikelihoodCalculator
{
    /// <summary>
    /// The one <see cref="JoinLikelihood.Factors"/> entry that carries the whole estimate. Its Contribution is the
    /// estimated chance of a refusal, in per cent, so that <see cref="JoinEither.Openness"/> can read it back.
    /// </summary>
    internal const string RefusalChanceFactor = "RefusalChance";

    private readonly JoinLoanEstimateWeights _weights;
    private readonly JoinLikelihoodCalculator _gates = new();

    public JoinLoanLikelihoodCalculator(JoinLoanEstimateWeights? weights = null) =>
        _weights = weights ?? JoinLoanEstimateWeights.Default;

    /// <summary>
    /// What these gathered facts say of the chance of a player refusing loan talks. The result is a definite band
    /// where a gate holds, otherwise a graded estimate with its per-factor account, otherwise unknown.
    /// </summary>
    public JoinLikelihood Calculate(JoinLikelihoodInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // --------------------------------- The player's own club --------------------------------
        // A player already at our club is not one we would take on loan.
        if (inputs.IsAtOurClub)
        {
            return Unknown;
        }

        // The transfer gates run without the stored save interest and its report date.
        var result = _gates.Calculate(inputs with { SaveInterest = null, SaveInterestReportDate = null });
        // A gate from the transfer chain settles the loan question too, so it is returned before
        // the loan-only rulings are checked.
        if (result.Basis == JoinBasis.Gate)
        {
            return result;
        }

        // A player with no club has no club to loan him from; a player out on loan is already out on one.
        if (inputs.IsFreeAgent)
        {
            // Free agency is checked first, so a player flagged both free and out on loan is ruled
            // out as having no club.
            return RuledOut(JoinGate.NoClubToLoanFrom);
        }

        if (inputs.IsOutOnLoan)
        {
            return RuledOut(JoinGate.AlreadyOutOnLoan);
        }

        return Estimate(inputs);
    }

    // ----------------------------------- Decided and graded bands --------------------------------
    private static JoinLikelihood Unknown { get; } = new(null, null, "Unknown", JoinBasis.None,
        JoinGate.None, JoinConfidence.None, []);

    private static JoinLikelihood RuledOut(JoinGate gate) => new(null, null,
        "Ruled out", JoinBasis.Gate, gate, JoinConfidence.High,
        [new JoinFactor(gate.ToString(), 0, JoinLikelihoodCalculator.GateReason(gate))]);

    private JoinLikelihood Estimate(JoinLikelihoodInputs inputs)
    {
        // A squad status of zero or less counts as none recorded.
        var squadStatus = inputs.SquadStatus is > 0 ? inputs.SquadStatus : null;
        if (!inputs.IsAtClub || (inputs.CurrentAbility is null && squadStatus is null))
        {
            // Only a player at a club, with his ability or his squad status known, can be estimated.
            return Unknown;
        }

        var weights = _weights;
        var terms = new List<(string Name, double LogOdds, string Reason)>(5);
        // Counts the known facts among ability, status, age and months since joining. The check
        // above leaves at least one, so 3 or 4 gives High confidence, 2 Medium and 1 Low.
        var evidence = 0;

        if (inputs.CurrentAbility is { } ability)
        {
            evidence++;
            // Ability 120 over the default hinge of 80 gives 40 / 20 = 2.0, so the term is 2.0 ×
            // 0.74 = 1.48 log-odds.
            var aboveHinge = Math.Max(0, ability - weights.AbilityHinge) / 20.0;
            // At or below the hinge, ability adds nothing.
            if (aboveHinge > 0)
            {
                terms.Add(("Ability", weights.PerTwentyAbilityOver * aboveHinge,
                    "A good player: less likely to drop down on loan"));
            }
        }

        if (squadStatus is { } status)
        {
            evidence++;
            // A known status outside the key set still counts as evidence, though it adds no term.
            if (weights.KeyPlayerStatuses.Contains(status))
            {
                var reason = status == 1
                    ? "A star player at his club: more than a loan place offers"
                    : "An important player at his club: more than a loan place offers";
                terms.Add((nameof(JoinLoanEstimateWeights.KeyPlayer), weights.KeyPlayer, reason));
            }
        }

        // Age counts twice: once for a young player, and per year for a player past the settled age.
        if (inputs.Age is { } age)
        {
            evidence++;
            // The two age terms exclude each other, and under the defaults an 18-year-old adds
            // neither. Age 28 adds 0.10 × 10 / 5 = 0.2.
            if (age <= weights.YoungAge)
            {
                terms.Add((nameof(weights.Young), weights.Young, $"{age}: young to move on loan"));
            }
            else if (age > weights.SettledAge)
            {
                terms.Add(("Older",
                    weights.PerFiveYearsOlder * (age - weights.SettledAge) / 5.0,
                    $"{age}: less open to a loan with every year past {weights.SettledAge}"));
            }
        }

        if (inputs.MonthsSinceJoinedClub is { } months)
        {
            evidence++;
            if (months < 3)
            {
                terms.Add(("JustJoined", weights.JoinedUnderThreeMonths,
                    "Joined his club less than three months ago"));
            }
        }

        // Division tier and loan listing add terms but never count as evidence.
        if (inputs.CurrentDivisionTier is { } tier && tier >= weights.LowTier)
        {
            terms.Add((nameof(weights.LowDivision), weights.LowDivision,
                $"His club plays in tier {tier} of its country's leagues"));
        }

        // A null flag adds nothing, the same as false.
        if (inputs.IsLoanListed == true)
        {
            terms.Add((nameof(weights.LoanListed), weights.LoanListed, "His club has listed him for loan"));
        }

        // With no terms, the default intercept gives about 47.5 %. A key player alone gives about
        // 98.7 %.
        var refusal = 1.0 / (1.0 + Math.Exp(-(weights.Intercept + terms.Sum(t => t.LogOdds))));

        // Confidence falls as evidence runs thin.
        var confidence = (evidence / 4.0) switch
        {
            >= 0.75 => JoinConfidence.High,
            >= 0.5 => JoinConfidence.Medium,
            _ => JoinConfidence.Low,
        };

        // The refusal chance goes first, rounded to a whole per cent, which Openness reads back.
        // The other terms follow largest weight first, in hundredths of log-odds, so 1.48 becomes
        // 148.
        var factors = new List<JoinFactor>(terms.Count + 1)
        {
            new(RefusalChanceFactor, (int)Math.Round(refusal * 100),
                $"Estimated {refusal:P0} chance he would refuse to talk to us about a loan")
        };
        factors.AddRange(terms
            .OrderByDescending(t => Math.Abs(t.LogOdds))
            .Select(t => new JoinFactor(t.Name, (int)Math.Round(t.LogOdds * 100), t.Reason)));

        return new JoinLikelihood(null, null, JoinLikelihoodCalculator.EstimateBandFor(refusal), JoinBasis.Estimate,
            JoinGate.None, confidence, factors);
    }
}
