using System;
using System.Linq;
using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
/// Decides whether a player, where both kinds of approach are on the table, is better approached about a transfer
/// or about a loan.
/// </summary>
/// <remarks>
/// The transfer and loan estimates share their gates, but otherwise answer independent questions. Each reading
/// is compared on the same measure, <see cref="Openness"/>.
/// </remarks>
public static class JoinEither
{
    /// <summary>
    /// Whichever reading is more open - a transfer reading in a tie - and which of the two it is.
    /// </summary>
    /// <remarks>
    /// Each reading is turned into a number by <see cref="Openness"/>, and a lower number is more open. A stored FM
    /// answer counts as -1 when its score is zero or more, and as 0.95 otherwise. An estimate counts as its refusal
    /// chance. A reading with no basis counts as 2, and a gate's reading counts as 3.
    /// </remarks>
    public static (JoinLikelihood Chosen, JoinInterestKind Kind) Combine(JoinLikelihood transfer, JoinLikelihood loan)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(loan);

        // Only a strictly more open loan reading takes the question - a tie goes to transfer.
        return Openness(loan) < Openness(transfer) ? (loan, JoinInterestKind.Loan) : (transfer, JoinInterestKind.Transfer);
    }

    /// <summary>
    /// A stored answer with a score of zero or more counts as -1 and beats every estimate, which
    /// lies from 0 to 1. A negative one counts as 0.95 and beats only an estimate above 95 %. A
    /// gate counts as 3 and ranks below a reading with no basis.
    /// </summary>
    internal static double Openness(JoinLikelihood result) => result.Basis switch
    {
        JoinBasis.FmStored => result.NativeScore >= 0 ? -1 : .95,
        // An estimate's openness is its refusal chance.
        JoinBasis.Estimate => result.Factors.FirstOrDefault(f => f.Name == JoinLoanLikelihoodCalculator.RefusalChanceFactor).Contribution / 100.0,
        JoinBasis.Gate => 3,
        _ => 2,
    };
}
