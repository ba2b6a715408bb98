/*
 * Maps a hair-colour group number to one of eight weight tables for eye colour and facial-hair
 * colour. It then either picks the heaviest entry or draws one entry from a per-id unit value.
 * ClassOf folds the group into a row index, the public accessors index both tables with it, and
 * Likeliest and Draw work on whatever row comes back. Every row's weights add up to 100, which
 * Draw relies on when it scales the unit value.
 */
namespace FMTools.Player;

using FMReader.Models;

public static class FmAppearanceColours
{
    /// <summary>
    /// The row index is the class from ClassOf. Row 0 catches every unmapped group and holds a
    /// single entry.
    /// </summary>
    private static readonly (EyeColour, int)[][] EyeWeights =
    [
        [(EyeColour.Brown, 100)],
        [(EyeColour.Blue, 60), (EyeColour.Brown, 10), (EyeColour.Green, 20), (EyeColour.Grey, 5), (EyeColour.Hazel, 5)],
        [(EyeColour.Blue, 25), (EyeColour.Brown, 50), (EyeColour.Green, 15), (EyeColour.Grey, 5), (EyeColour.Hazel, 5)],
        [(EyeColour.Blue, 15), (EyeColour.Brown, 60), (EyeColour.Green, 10), (EyeColour.Grey, 5), (EyeColour.Hazel, 10)],
        [(EyeColour.Blue, 20), (EyeColour.Brown, 10), (EyeColour.Green, 30), (EyeColour.Grey, 10), (EyeColour.Hazel, 30)],
        [(EyeColour.Blue, 5), (EyeColour.Brown, 75), (EyeColour.Green, 5), (EyeColour.Grey, 5), (EyeColour.Hazel, 10)],
        [(EyeColour.Blue, 20), (EyeColour.Brown, 50), (EyeColour.Green, 10), (EyeColour.Grey, 10), (EyeColour.Hazel, 10)],
        [(EyeColour.Blue, 50), (EyeColour.Brown, 20), (EyeColour.Green, 20), (EyeColour.Grey, 5), (EyeColour.Hazel, 5)],
    ];

    private static readonly (HairColour, int)[][] FacialHairColourWeightsByClass =
    [
        [(HairColour.Black, 100)],
        [(HairColour.Blonde, 30), (HairColour.Ginger, 5), (HairColour.LightBrown, 40), (HairColour.Brown, 15), (HairColour.White, 10)],
        [(HairColour.Blonde, 10), (HairColour.Red, 25), (HairColour.Ginger, 5), (HairColour.Brown, 50), (HairColour.White, 10)],
        [(HairColour.Black, 10), (HairColour.Red, 80), (HairColour.Ginger, 3), (HairColour.Brown, 2), (HairColour.White, 5)],
        [(HairColour.Blonde, 5), (HairColour.Red, 10), (HairColour.Ginger, 5), (HairColour.White, 80)],
        [(HairColour.Black, 95), (HairColour.Red, 3), (HairColour.Ginger, 1), (HairColour.White, 1)],
        [(HairColour.Black, 3), (HairColour.Blonde, 1), (HairColour.Red, 1), (HairColour.Ginger, 94), (HairColour.White, 1)],
        [(HairColour.Blonde, 40), (HairColour.Red, 15), (HairColour.Ginger, 5), (HairColour.LightBrown, 5), (HairColour.Brown, 25), (HairColour.White, 10)],
    ];

    /// <summary>
    /// Each draw hands the sampler its own salt, so the eye draw and the facial-hair draw for one
    /// id are keyed apart.
    /// </summary>
    private const ulong EyeSalt = 5065781405578121036UL;
    private const ulong FacialHairColourSalt = 5065782432042536018UL;

    public static IReadOnlyList<(EyeColour Value, int Weight)> EyeColourWeights(int hairColourGroup) => EyeWeights[ClassOf(hairColourGroup)];

    public static IReadOnlyList<(HairColour Value, int Weight)> FacialHairColourWeights(int hairColourGroup) => FacialHairColourWeightsByClass[ClassOf(hairColourGroup)];

    /// <summary>The single likeliest value.</summary>
    public static EyeColour LikeliestEyeColour(int hairColourGroup) => Likeliest(EyeColourWeights(hairColourGroup));

    /// <summary>The single likeliest value.</summary>
    public static HairColour LikeliestFacialHairColour(int hairColourGroup) => Likeliest(FacialHairColourWeights(hairColourGroup));

    /// <summary>
    /// Strict greater-than keeps the first of any tied weights. Eye class 4 has Green and Hazel at
    /// 30 each, and Green, listed first, is returned. Every table row has at least one entry, so
    /// weights[0] exists for all of them.
    /// </summary>
    private static T Likeliest<T>(IReadOnlyList<(T Value, int Weight)> weights)
    {
        var best = weights[0];
        foreach (var candidate in weights)
        {
            if (candidate.Weight > best.Weight) best = candidate;
        }

        return best.Value;
    }

    public static EyeColour DrawEyeColour(int hairColourGroup, long uniqueId) =>
        Draw(EyeColourWeights(hairColourGroup), AppearanceFallbackSampler.Unit(uniqueId, EyeSalt));

    public static HairColour DrawFacialHairColour(int hairColourGroup, long uniqueId) =>
        Draw(FacialHairColourWeights(hairColourGroup), AppearanceFallbackSampler.Unit(uniqueId, FacialHairColourSalt));

    /// <summary>
    /// Keeps a running total of weights and returns the first entry whose total exceeds unit × 100.
    /// For example, unit 0.72 on eye class 1 gives position 72: it passes totals 60 and 70 and
    /// stops at Green with 90.
    /// </summary>
    private static T Draw<T>(IReadOnlyList<(T Value, int Weight)> weights, double unit)
    {
        var position = unit * 100.0;
        var cumulative = 0;
        foreach (var candidate in weights)
        {
            cumulative += candidate.Weight;
            if (position < cumulative) return candidate.Value;
        }

        // Reached only when the position is at least the row total of 100, as with a unit of 1.0
        // or more; the last entry then takes it.
        return weights[^1].Value;
    }

    /// <summary>
    /// Groups pair up from 9 upward, so 9 and 10 join class 2, 11 and 12 join class 3, and so on.
    /// Groups 7 and 8 share class 7, and any other value falls to class 0, including 0, negatives
    /// and 19 or more.
    /// </summary>
    private static int ClassOf(int group) => group switch
    {
        1 => 1,
        2 or 9 or 10 => 2,
        3 or 11 or 12 => 3,
        4 or 13 or 14 => 4,
        5 or 15 or 16 => 5,
        6 or 17 or 18 => 6,
        7 or 8 => 7,
        _ => 0,
    };
}
