using System.Collections.ObjectModel;
using System.Globalization;
using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One position marker, ready to draw: where the position sits on the
/// canvas, its rating and tone, its usage, and the roles played there,
/// which ride behind the arrow in the tooltip.
/// </summary>
public sealed record PositionMarker(
    string Position,
    double Left,
    double Top,
    string Rating,
    SeasonTone Tone,
    string Appearances,
    string Detail,
    bool InTactic,
    IReadOnlyList<PositionRoleLine> Roles)
{
    /// <summary>Whether there is anything to say behind the arrow.</summary>
    public bool HasRoles => Roles.Count > 0;

    /// <summary>Place a position line's numbers on the canvas.</summary>
    public static PositionMarker From(SeasonPositionLineDto line) =>
        From(line, PitchWindow.Whole);

    /// <summary>
    /// Place a position line's numbers on a zoomed window's canvas. Markers
    /// outside the window are kept — the pitch clips to its own bounds.
    /// </summary>
    public static PositionMarker From(SeasonPositionLineDto line, PitchWindow pitch)
    {
        var position = line.Position;
        var left = pitch.X(line.Left);
        var top = pitch.Y(line.Top);
        // Rating and tone both come from the raw ×100 value, so tone never depends on rounding or
        // culture; 734 reads "7.34".
        var rating = Format(line.RatingX100);
        var tone = SeasonReviewViewModel.RatingTone(line.RatingX100);
        // Only a count of exactly 1 drops the "s", so 0 reads "0 apps · 0 starts".
        var appearances = $"{line.Appearances} app{(line.Appearances == 1 ? "" : "s")} · {line.Starts} start{(line.Starts == 1 ? "" : "s")}";
        // Minutes group by the current culture, e.g. 1234 as "1,234" in English; the tactic note
        // appears only when the position is outside the tactic.
        var detail = $"{line.Minutes:N0} minutes" + (line.InTactic ? string.Empty : " · not in your Squad Planner tactic");
        var inTactic = line.InTactic;
        var roles = new List<PositionRoleLine>();
        // Roles keep the order they arrive in.
        roles.AddRange(line.Roles.Select(r => new PositionRoleLine(
            r.Role,
            Format(r.RatingX100),
            SeasonReviewViewModel.RatingTone(r.RatingX100),
            r.Appearances.ToString(CultureInfo.CurrentCulture))));
        return new PositionMarker(position, left, top, rating, tone, appearances, detail, inTactic, new ReadOnlyCollection<PositionRoleLine>(roles));
    }

    /// <summary>FM rating ×100 to the two decimals a person reads.</summary>
    private static string Format(int ratingX100) =>
        (ratingX100 / 100.0).ToString("0.00", CultureInfo.CurrentCulture);
}

/// <summary>
/// One role's numbers at a position, shown behind a marker.
/// </summary>
public sealed record PositionRoleLine(string Role, string Rating, SeasonTone Tone, string Appearances);
