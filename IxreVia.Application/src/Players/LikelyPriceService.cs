using System.Globalization;
using FMPlayerDb;
using FMScoring;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;

namespace IxreVia.Application.Players;

/// <summary>
/// One player's likely asking price, worked out on demand the way <see cref="LikelyPricePass"/>
/// prices the whole database: the save's own value when it holds one, else the calculator's
/// estimate at the save's game date and his division's reputation.
/// </summary>
public static class LikelyPriceService
{
    public static LikelyPriceDto Estimate(string databasePath, PlayerRow row, IReadOnlyDictionary<string, string> meta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(row);

        DateOnly? gameDate = meta is not null && meta.TryGetValue("SaveGameDate", out var text)
            && DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null;
        var price = new LikelyPriceCalculator().Calculate(
            LikelyPriceMapper.ToInputs(row, gameDate, DivisionReputation(databasePath, row.ClubId)));
        return new LikelyPriceDto(
            row.UniqueId,
            price.PriceGbp,
            price.IsEstimate,
            price.Basis.ToString(),
            [.. price.Factors.Select(factor => factor.Reason)]);
    }

    /// <summary>The reputation of the division his club plays in; null when unknown or zero.</summary>
    private static int? DivisionReputation(string databasePath, long clubId)
    {
        if (clubId <= 0)
        {
            return null;
        }

        using var connection = DuckCareer.Open(databasePath);
        if (!DuckCareer.TableExists(connection, "club_state")
            || !DuckCareer.TableExists(connection, "competitions")
            || !DuckCareer.Columns(connection, "club_state").Contains("DivisionId"))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT NULLIF(d.Reputation, 0) FROM club_state cs JOIN competitions d ON d.Id = cs.DivisionId "
            + "WHERE cs.ClubId = $club LIMIT 1;";
        command.Parameters.AddNamed("$club", clubId);
        return command.ExecuteScalar() is { } value and not DBNull ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : null;
    }
}
