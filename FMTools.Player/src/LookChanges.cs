using FMReader.Models;

namespace FMTools.Player;

/// <summary>
/// Where along a legend's career their hair changes — a cut, a grown or shaved beard, a dye —
/// so that a legend's look doesn't stay the same for a whole career.
/// </summary>
/// <remarks>
/// Deterministic, so that the same legend always gets the same timeline. Only a hairstyle of a
/// known length gets one; a change only ever moves between hair lengths, between facial hair
/// lengths, and between hair colours.
/// </remarks>
public static class LookChanges
{
    /// <summary>The age the chances run from.</summary>
    public const int FirstAge = 17;

    /// <summary>One season in this many brings a change.</summary>
    public const int OneIn = 10;

    /// <summary>The most changes a timeline holds.</summary>
    public const int MaxChanges = 3;

    /// <summary>
    /// No year after 45 rolls a change, however old the player is.
    /// </summary>
    private const int LastAge = 45;
    /// <summary>
    /// Mixed into every seed. Changing it reshuffles every timeline already shown.
    /// </summary>
    private const ulong Salt = 5507743375780507239UL;

    /// <summary>
    /// What their timeline says they look like at <see cref="LocalFaceAppearance.Age"/>. The
    /// changes that would land after that are left out.
    /// </summary>
    public static LocalFaceAppearance Apply(LocalFaceAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        return Apply(appearance, out _);
    }

    /// <summary>
    /// As <see cref="Apply(LocalFaceAppearance)"/>, and reports the changes made up to that age.
    /// </summary>
    public static LocalFaceAppearance Apply(LocalFaceAppearance appearance, out IReadOnlyList<LookChange> changes)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        var list = new List<LookChange>();
        // Set before any early return, so callers always get a list, empty when nothing applies.
        changes = list;

        // Too young, or a hair length outside ShavedOff to Long: no timeline, and the same
        // appearance comes back.
        if (appearance.Age < FirstAge || appearance.HairLengthCode is < (int)HairLength.ShavedOff or > (int)HairLength.Long)
            return appearance;

        var hairLength = appearance.HairLengthCode;
        // Held to 0 to 3, the codes NewFacialHair and BeardName handle.
        var facialHair = Math.Clamp(appearance.FacialHairLength, 0, 3);
        var hairColour = appearance.HairColourCode;
        var facialHairColour = appearance.FacialHairColourCode;
        var salt = Seed(appearance.Uid, appearance.Holder);
        var allowsDarks = ShadesOfHair.Contains(appearance.EthnicityCode);

        for (var year = FirstAge; year <= Math.Min(appearance.Age, LastAge) && list.Count < MaxChanges; year++)
        {
            // Each year's roll depends only on the seed and the year. The timeline at 25 is
            // therefore the start of the one at 35, and ageing never rewrites earlier changes.
            var roll = Mix(salt ^ Mix((ulong)year * 0x9E3779B97F4A7C15uL));
            // About one eligible year in OneIn brings a change.
            if (roll % OneIn != 0)
                continue;

            // The roll is already known to be a multiple of OneIn, so kind and detail come from
            // further mixes, not from its own remainders.
            var pick = Mix(roll);
            // Women are never given a facial-hair change.
            var kind = Kind(pick % 100, !appearance.Female, allowsDarks);
            var detail = Mix(pick);

            switch (kind)
            {
                case LookChangeKind.HairLength:
                    var length = NewHairLength(hairLength, detail);
                    list.Add(new LookChange(year, kind, hairLength, length));
                    hairLength = length;
                    break;

                case LookChangeKind.FacialHair:
                    var facial = NewFacialHair(facialHair, detail);
                    list.Add(new LookChange(year, kind, facialHair, facial));
                    facialHair = facial;
                    break;

                case LookChangeKind.HairColour:
                    // 65 in 100 colour changes go darker.
                    var colour = NewHairColour(hairColour, darker: detail % 100 < 65);
                    // Grey comes back unchanged, yet still uses up one of MaxChanges. IsVisible is
                    // false for such a change.
                    list.Add(new LookChange(year, kind, hairColour, colour));

                    // Facial hair that matched the hair on his head changes with it; where the
                    // colours already differ, it keeps its own.
                    if (facialHairColour == hairColour)
                        facialHairColour = colour;
                    // Assigned only after the beard check, which must compare against the old
                    // colour.
                    hairColour = colour;
                    break;
            }
        }

        // With no changes, the caller gets the very same instance back.
        if (list.Count == 0)
            return appearance;

        return appearance with
        {
            HairLengthCode = hairLength,

            // A woman's face shows no beard, though her hair can change.
            FacialHairLength = appearance.Female ? 0 : facialHair,
            HairColourCode = hairColour,
            FacialHairColourCode = facialHairColour,
        };
    }

    /// <summary>What a legend's timeline holds — for drawing the legend view's over-time row without redrawing the portrait.</summary>
    public static IReadOnlyList<LookChange> For(LocalFaceAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        Apply(appearance, out var changes);
        return changes;
    }

    private static LookChangeKind Kind(ulong percent, bool facialHairAllowed, bool colourCanChange)
    {
        // Hair length can always change; facial hair and colour only where they're allowed.
        ulong weightFacial = facialHairAllowed ? 40UL : 0UL;
        const ulong weightLength = 40UL;
        ulong weightColour = colourCanChange ? 20UL : 0UL;

        var total = weightFacial + weightLength + weightColour;
        // Scales 0–99 onto the combined weight. For a man with no colour change, the total is 80:
        // points 0–39 give facial hair, 40–79 give length. For a woman with colour allowed, the
        // total is 60: points 0–39 give length, 40–59 give colour.
        var point = percent * total / 100UL;
        if (point < weightFacial)
            return LookChangeKind.FacialHair;
        return point >= weightFacial + weightLength ? LookChangeKind.HairColour : LookChangeKind.HairLength;
    }

    private static int NewHairLength(int from, ulong detail)
    {
        // Shaved hair grows out and long hair gets cut; the rest go either way, mostly by one step.
        var growOut = from switch
        {
            (int)HairLength.ShavedOff => true,
            (int)HairLength.Long => false,
            _ => detail % 2 == 0,
        };

        // Medium always moves one step. Other lengths move two steps one time in four, and the
        // clamp keeps the result between ShavedOff and Long.
        var step = from == (int)HairLength.Medium || (detail >> 8) % 4 != 0 ? 1 : 2;
        return Math.Clamp(from + (growOut ? step : -step), (int)HairLength.ShavedOff, (int)HairLength.Long);
    }

    /// <summary>
    /// From none: stubble 60 in 100, otherwise a short beard. From any beard, half the time it's
    /// shaved off. Different bits of detail drive each choice so they don't move together.
    /// </summary>
    private static int NewFacialHair(int from, ulong detail) => from switch
    {
        // Grew stubble, or a short beard.
        0 => detail % 100 < 60 ? 1 : 2,

        // Shaved it off, or let it up to a full beard.
        _ when (detail >> 8) % 2 == 0 => 0,
        1 => 2,
        3 => 2,
        _ => (detail >> 16) % 2 == 0 ? 1 : 3,
    };

    private static int NewHairColour(int from, bool darker)
    {
        // Red sits outside the run of shades: darker it goes light brown, lighter it goes blond.
        if (from == (int)HairColour.Red)
            return darker ? (int)HairColour.LightBrown : (int)HairColour.Blond;

        // Colours off the run, such as Grey, stay as they are.
        var index = Array.IndexOf(Shades, from);
        if (index < 0)
            return from;

        // One step darker or lighter; at either end of the run it goes the other way.
        var step = darker ? 1 : -1;
        // Lightening LightBlond gives Blond; darkening Black gives Brown.
        if (index + step < 0 || index + step >= Shades.Length)
            step = -step;

        return Shades[index + step];
    }

    /// <summary>
    /// Hair colour changes only for these ethnicity codes.
    /// </summary>
    private static readonly HashSet<int> ShadesOfHair =
    [
        (int)Ethnicity.BrazilianWhite,
        (int)Ethnicity.Japanese,
        (int)Ethnicity.BlackAfrican,
    ];

    // From lightest to darkest: LightBlond -> Blond -> LightBrown -> Brown -> Black. Grey and
    // Red aren't on it.
    private static readonly int[] Shades =
    [
        (int)HairColour.LightBlond,
        (int)HairColour.Blond,
        (int)HairColour.LightBrown,
        (int)HairColour.Brown,
        (int)HairColour.Black,
    ];

    private static ulong Seed(string uid, int holder)
    {
        // FNV-1a over the UID's UTF-16 characters, so the same UID always seeds the same way.
        ulong h = 14695981039346656037UL;
        foreach (var c in uid)
        {
            h ^= c;
            h *= 1099511628211UL;
        }

        // The holder goes into the high bits, so one UID under two holders gets two timelines. The
        // uint cast stops a negative holder from filling the top bits with ones.
        return Mix(h ^ Salt ^ ((ulong)(uint)holder << 40));
    }

    // SplitMix64's finaliser: well-mixed from a poorly-distributed seed, which a hash of a UID
    // is, and unlike System.Random, stable across framework versions — a look already chosen
    // mustn't change out from under a user.
    private static ulong Mix(ulong z)
    {
        // These constants fix every existing timeline. Changing any of them changes looks already
        // chosen.
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
