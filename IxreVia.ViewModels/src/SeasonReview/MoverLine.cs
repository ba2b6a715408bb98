using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One mover as a data line: who, where he stands now, where he stood, and how far he has come
/// in between.
/// </summary>
public sealed record MoverLine(long UniqueId, string Name, string Detail, int Start, int Now, int Change, double Bar)
{
    /// <summary>
    /// The spread a change is answered against: a 14-point swing fills the bar, and anything
    /// past it clamps.
    /// </summary>
    public const double FullBar = 14;

    public SeasonTone Tone => SeasonReviewViewModel.ChangeTone(Change);
    public string ChangeText => Change > 0 ? $"+{Change}" : Change < 0 ? $"−{-Change}" : "±0";
    public string Range => $"{Start} → {Now}";

    public static MoverLine From(SeasonPlayerDto p)
    {
        // A missing change counts as zero: flat tone, "±0" and an empty bar. A change of −7 fills
        // half the bar, and 20 clamps to full.
        var ca = p.EffectiveCaChange ?? 0;
        // The rating is held times 100, so 675 shows as 6.75.
        var rating = p.RatingX100 is { } r ? $" · {r / 100.0:0.00} av" : string.Empty;
        return new MoverLine(
            p.UniqueId,
            p.Name,
            $"{p.Age} · {p.Position} · {p.Minutes:N0}'{rating}",
            p.EffectiveCaStart ?? 0,
            p.EffectiveCaNow ?? 0,
            ca,
            Math.Min(1.0, Math.Abs(ca) / FullBar));
    }
}
