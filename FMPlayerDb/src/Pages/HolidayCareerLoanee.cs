/*
 * Immutable record that pairs a HolidayCareerPlayer with the id and name of a loan club.
 */
namespace FMPlayerDb.Pages;

public sealed record HolidayCareerLoanee(
    HolidayCareerPlayer Player,
    long LoanClubId,
    string LoanClub);
