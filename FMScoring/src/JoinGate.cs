/*
 * Join gate reasons, with None as the zero default value.
 */
namespace FMScoring;

public enum JoinGate
{
    None,
    Retiring,
    JoiningAnotherClub,
    NoClubToLoanFrom,
    AlreadyOutOnLoan,
}
