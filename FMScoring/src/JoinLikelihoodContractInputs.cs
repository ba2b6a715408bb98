using System.Globalization;
using FMTools.Models;

namespace FMScoring;

/// <summary>
/// Works out the contract inputs the estimate measures days, months and years against, as of a given day.
/// </summary>
public static class JoinLikelihoodContractInputs
{
    /// <summary>
    /// The same year length as the calculator, so its conversion from years back to days agrees.
    /// </summary>
    private const double DaysPerYear = 365.25;

    /// <summary>
    /// The years left on the contract, the months and days since he joined his club, and the days since
    /// his contract started, all counted from <paramref name="asOf"/>.
    /// </summary>
    public static JoinLikelihoodInputs ForContract(
        this JoinLikelihoodInputs inputs, DateOnly? expiry, DateOnly asOf, DateOnly? joinedClub = null, DateOnly? contractStart = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Any of these can be negative. Years go negative after expiry. Months and days go
        // negative when a date lies after asOf, and the calculator reads a negative month count as
        // joining another club.
        return inputs with
        {
            ContractYearsRemaining = expiry is { } date ? (date.DayNumber - asOf.DayNumber) / DaysPerYear : null,
            MonthsSinceJoinedClub = joinedClub is { } jd ? SignedMonthsBetween(jd, asOf) : null,
            DaysSinceJoinedClub = joinedClub is { } joinedDate ? asOf.DayNumber - joinedDate.DayNumber : null,
            DaysSinceContractStart = contractStart is { } contractDate ? asOf.DayNumber - contractDate.DayNumber : null,
        };
    }

    /// <summary>The same, from the user's current day and the save-side dates' ISO text.</summary>
    public static JoinLikelihoodInputs ForContract(
        this JoinLikelihoodInputs inputs, string? expiry, DateOnly asOf, string? joinedClub = null, string? contractStart = null) =>
        inputs.ForContract(ParseIso(expiry), asOf, ParseIso(joinedClub), ParseIso(contractStart));

    /// <summary>Parses the save's ISO day text, or reports nothing readable.</summary>
    public static DateOnly? ParseIso(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;

    // Whole months from one date to the other, one less while that day of the month has not been reached;
    // a date on the same day gives zero.
    private static int SignedMonthsBetween(DateOnly from, DateOnly to)
    {
        // From the 20th of one month to the 10th of the next gives 1, then 0 once the day check
        // applies.
        var months = (to.Year - from.Year) * 12 + to.Month - from.Month;
        if (to.Day < from.Day) months--;
        return months;
    }
}
