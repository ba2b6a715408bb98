/*
 * Turns a youth-summary row and this season's optional game counts into one display row for the
 * hub. Starts and substitute appearances become a compact games cell with a tooltip, the placement
 * picks the status colour, and the rating, held as hundredths, becomes a two-decimal figure with a
 * tone colour.
 */
using System.Globalization;
using System.Windows.Input;
using FMDbApp.Controls;
using IxreVia.ViewModels.SeasonReview;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.ViewModels;

/// <summary>One prospect of the hub's youth summary: where he plays, and his games and rating this season.</summary>
public sealed record HubYouthPlayer(
    long UniqueId,
    string Name,
    string Detail,
    string Status,
    Color StatusColor,
    string StatusTip,
    string Games,
    string GamesTip,
    int? RatingX100)
{
    /// <summary>The command that opens the player.</summary>
    public ICommand? Open { get; init; }

    public bool HasRating => RatingX100 is not null;
    /// <summary>
    /// The rating is stored times 100, so 712 shows as "7.12" in the current culture.
    /// </summary>
    public string Rating => RatingX100 is { } r ? (r / 100.0).ToString("0.00", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>
    /// Good ratings show green and poor ones amber; any other tone keeps the primary text colour.
    /// </summary>
    public Color RatingColor => SeasonReviewViewModel.RatingTone(RatingX100) switch
    {
        SeasonTone.Good => ThemeColors.Green,
        SeasonTone.Poor => ThemeColors.Amber,
        _ => ThemeColors.TextPrimary,
    };

    /// <summary>A summary row with this season's (starts, substitute appearances, rating × 100), when he has any.</summary>
    public static HubYouthPlayer From(YouthSummaryRow row, (int Starts, int Substitutes, int? RatingX100)? games)
    {
        ArgumentNullException.ThrowIfNull(row);
        // For example, 5 starts and 2 substitute appearances give "5 (2)", and 5 starts with none
        // give "5". No counts, or a zero total, leave both text and tip empty.
        var (text, tip) = games is { } g && g.Starts + g.Substitutes > 0
            ? (g.Substitutes > 0 ? $"{g.Starts} ({g.Substitutes})" : g.Starts.ToString(CultureInfo.CurrentCulture),
               $"{g.Starts} starts and {g.Substitutes} appearances as a substitute this season")
            : (string.Empty, string.Empty);
        var color = row.Placement switch
        {
            YouthPlacement.Loan => ThemeColors.AccentLight,
            YouthPlacement.Available => ThemeColors.Green,
            YouthPlacement.FirstTeamOnly => ThemeColors.Amber,
            _ => ThemeColors.TextMuted,
        };
        // The rating is kept only when the games text is non-empty, which guarantees games has a
        // value here. A player with no appearances shows no rating, even if one was passed.
        return new HubYouthPlayer(
            row.UniqueId,
            row.Name,
            $"{row.Age} · {row.Position} · {row.Slots}",
            row.Status,
            color,
            row.Tip,
            text,
            tip,
            text.Length > 0 ? games!.Value.RatingX100 : null);
    }
}
