using System.Data;

namespace FMScoring;

/// <summary>
/// Builds the join calculation's inputs from a player row, with the contract dates the save stored
/// measured from a given day.
/// </summary>
public static class JoinLikelihoodMapper
{
    /// <summary>The columns a reader must project to supply the contract context.</summary>
    public static readonly string[] RequiredColumns =
    {
        "UniqueId", "CurrentReputation", "ClubId", "ContractExpiryDate", "ContractJoinedDate",
    };

    /// <summary>The game's own date, read from the save's meta table; null if absent.</summary>
    public static DateOnly? ReadGameDate(System.Data.Common.DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        // Reads only the one fixed key.
        command.CommandText = "SELECT Value FROM meta WHERE Key = 'SaveGameDate'";
        // Only a string value is read. Any other type, or text that does not parse, gives null.
        return command.ExecuteScalar() is string value && DateOnly.TryParse(value, out var date)
            ? date : null;
    }

    /// <summary>
    /// Builds inputs from one player row, measured from <paramref name="on"/>, with the player's own
    /// reputation taken from the row.
    /// </summary>
    /// <remarks>
    /// <paramref name="currentClubReputation"/> is the caller's reading of the player's club's reputation and
    /// <paramref name="currentClubIsExtendedPool"/> marks that reading as suspect.
    /// </remarks>
    public static JoinLikelihoodInputs From(
        IDataRecord row, DateOnly? on,
        int? ourClubReputation, int? currentClubReputation, bool currentClubIsExtendedPool = false)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Only reputation, club and the two contract figures come from the row. The day counts for
        // settling in are not set, so SettlingIn adds nothing for these inputs. A reputation of
        // zero reads as absent, and a null or zero ClubId means not at a club.
        return new()
        {
            OurClubReputation = ourClubReputation,
            CurrentClubReputation = currentClubReputation,
            CurrentClubReputationIsSuspect = currentClubIsExtendedPool,
            PlayerReputation = Int(row, "CurrentReputation") is > 0 and int reputation ? reputation : null,
            IsAtClub = Int(row, "ClubId") is > 0,
            ContractYearsRemaining = YearsBetween(on, Date(row, "ContractExpiryDate")),
            MonthsSinceJoinedClub = SignedMonthsSince(on, Date(row, "ContractJoinedDate")),
        };
    }

    /// <summary>Years between two dates, never negative; null if either is absent.</summary>
    public static double? YearsBetween(DateOnly? on, DateOnly? expiry) =>
        on is { } start && expiry is { } end ? Math.Max(0, (end.DayNumber - start.DayNumber) / 365.25) : null;

    /// <summary>
    /// Whole months since a date, one less while that day of the month has not been reached;
    /// a date on the same day gives zero. Null if either is absent.
    /// </summary>
    public static int? SignedMonthsSince(DateOnly? on, DateOnly? since)
    {
        if (on is not { } from || since is not { } to) return null;

        // Measured from the join date to on, so a join date after on gives a negative count, which
        // the gate reads as joining another club.
        var months = (from.Year - to.Year) * 12 + from.Month - to.Month;
        if (from.Day < to.Day) months--;   // not yet at that day of the month
        return months;
    }

    private static int? Int(IDataRecord row, string column)
    {
        var ordinal = row.GetOrdinal(column);
        // Convert.ToInt32 takes any integer width or numeric text. A value outside the Int32 range
        // throws OverflowException.
        return row.IsDBNull(ordinal) ? null : Convert.ToInt32(row.GetValue(ordinal));
    }

    private static DateOnly? Date(IDataRecord row, string column)
    {
        var ordinal = row.GetOrdinal(column);
        // Needs a text column. Text that does not parse reads as absent.
        return row.IsDBNull(ordinal) || !DateOnly.TryParse(row.GetString(ordinal), out var date) ? null : date;
    }
}
