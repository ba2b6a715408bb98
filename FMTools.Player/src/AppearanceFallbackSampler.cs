/*
 * Fills in eye colour, facial hair length and facial hair colour when the request does not supply
 * them, by drawing from count tables held as text. Each table is parsed once, on first use, into
 * counts for every key prefix. Distribution blends those counts from the overall totals down to
 * the longest matching prefix. Draw maps a hash of the unique id and a per-field salt onto that
 * distribution, so the same id and inputs always give the same result. Sample's flags report which
 * fields were drawn rather than supplied.
 */
namespace FMTools.Player;

using FMReader.Models;

/// <summary>Samples any appearance field the DAT leaves unknown from recorded distributions, with a draw that is fixed per unique id.</summary>
public static class AppearanceFallbackSampler
{
    /// <summary>
    /// Pseudo-count weight given to the previous, shorter-prefix estimate at each backoff step; for
    /// a cell totalling 22, its own counts weigh 22/30 and the prior weighs 8/30.
    /// </summary>
    private const double Alpha = 8.0;
    /// <summary>
    /// Each field has its own salt, so one id yields a separate hash draw for each of the three
    /// fields.
    /// </summary>
    private const ulong EyeSalt = 5006108616194544978UL, FacialHairLengthSalt = 5064381641527874632UL,
        FacialHairColourSalt = 5064371788839867730UL;
    /// <summary>
    /// Each line reads key:class=count. Eye rows are keyed by hair colour alone and hold 9 classes
    /// starting at 0, which are cast straight to EyeColour.
    /// </summary>
    private static readonly Lazy<BackoffTable> EyeTable = new(() => BackoffTable.Parse("0:2=24,3=424,4=24,5=30,6=52\n1:2=13,3=3,4=6,5=1,6=1\n2:2=30,3=135,4=29,5=7,6=29\n3:2=2,3=2,4=1,5=2\n4:2=9,3=1,4=9,5=2,6=1\n5:2=39,3=62,4=14,5=5,6=11\n6:2=1,4=2", 9));
    /// <summary>
    /// Keys follow FacialHairLengthKey's order (sex, age band, hair length, ethnicity, skin
    /// bucket), and counts cover 4 length classes from 0.
    /// </summary>
    private static readonly Lazy<BackoffTable> FacialHairLengthTable = new(() => BackoffTable.Parse("0.0.1.0.0:0=10\n0.0.1.0.1:0=11\n0.0.1.1.0:0=2\n0.0.1.1.1:0=7\n0.0.1.1.2:0=6\n0.0.1.1.4:1=2\n0.0.1.2.4:0=1\n0.0.1.3.6:0=1\n0.0.1.3.7:0=5,1=1\n0.0.1.3.8:0=3\n0.0.1.4.4:0=1\n0.0.1.9.3:0=1\n0.0.1.9.4:0=1\n0.0.2.0.2:0=6\n0.0.2.1.2:0=7\n0.0.2.1.3:0=9\n0.0.2.3.8:0=3\n0.0.2.4.5:0=1\n0.0.2.4.6:0=1\n0.0.3.0.2:0=1\n0.0.3.1.4:1=1\n0.0.3.9.6:2=1\n0.1.1.0.0:0=29\n0.1.1.0.1:0=15\n0.1.1.0.2:1=1,2=1\n0.1.1.1.0:0=4\n0.1.1.1.1:0=25,1=1\n0.1.1.1.2:0=11,1=1\n0.1.1.1.3:0=1\n0.1.1.1.4:1=1\n0.1.1.1.7:0=1\n0.1.1.1.8:0=1\n0.1.1.2.1:0=1\n0.1.1.2.2:0=4\n0.1.1.2.3:0=5\n0.1.1.3.6:0=5,1=1\n0.1.1.3.7:0=11,1=1\n0.1.1.3.8:0=9,1=2\n0.1.1.3.9:2=2\n0.1.1.5.3:0=1\n0.1.1.5.4:0=1\n0.1.1.7.3:0=1\n0.1.1.7.4:0=1\n0.1.1.7.5:0=2\n0.1.1.9.4:0=2\n0.1.1.9.5:0=3\n0.1.1.10.3:0=4\n0.1.2.0.1:0=4\n0.1.2.0.2:0=7\n0.1.2.1.2:0=3\n0.1.2.1.3:0=21,1=2\n0.1.2.2.4:0=3\n0.1.2.3.8:0=5,1=1,2=1\n0.1.2.7.5:0=2\n0.1.2.7.6:0=2\n0.1.2.9.6:0=3,1=4\n0.1.3.0.2:0=1,1=1\n0.1.3.1.3:0=1\n0.1.3.1.4:0=2\n0.1.3.2.5:0=1\n0.1.3.3.9:1=5\n0.2.1.0.0:0=15,1=2\n0.2.1.0.1:0=6,1=1\n0.2.1.1.0:0=14,1=1\n0.2.1.1.1:0=32,1=2,2=1\n0.2.1.1.2:0=16\n0.2.1.1.4:0=1,2=1\n0.2.1.1.6:0=1\n0.2.1.2.1:0=2\n0.2.1.2.3:0=1,2=1\n0.2.1.2.4:1=1\n0.2.1.3.6:0=2\n0.2.1.3.7:0=6,1=2,2=3\n0.2.1.3.8:0=1,1=5\n0.2.1.3.9:2=2\n0.2.1.5.3:0=1\n0.2.1.7.3:0=2\n0.2.1.7.5:0=4,1=1\n0.2.1.9.3:0=2\n0.2.1.9.4:0=2,1=1\n0.2.1.9.5:0=1,1=4\n0.2.1.9.6:0=1\n0.2.1.10.0:0=1\n0.2.1.10.1:0=1\n0.2.1.10.3:0=1\n0.2.1.10.4:0=1\n0.2.2.0.1:0=5\n0.2.2.0.2:0=1,1=10\n0.2.2.1.2:0=4,1=5\n0.2.2.1.3:0=1,1=19\n0.2.2.1.6:0=1\n0.2.2.1.9:0=1\n0.2.2.2.4:1=1\n0.2.2.2.5:2=2\n0.2.2.3.8:1=10\n0.2.2.3.9:2=1\n0.2.2.5.6:0=1\n0.2.2.7.5:0=2,1=1\n0.2.2.9.6:1=4\n0.2.2.10.3:0=1\n0.2.3.0.2:1=3\n0.2.3.1.3:1=2\n0.2.3.1.4:2=2\n0.2.3.3.9:2=2\n0.2.3.7.6:2=1\n0.3.1.0.0:0=5\n0.3.1.0.1:0=2,1=8\n0.3.1.1.0:0=2\n0.3.1.1.1:0=18,1=1\n0.3.1.1.2:0=7,1=4,2=2\n0.3.1.1.4:2=1\n0.3.1.1.5:0=1\n0.3.1.2.2:1=1,2=1\n0.3.1.2.3:2=1\n0.3.1.2.6:3=1\n0.3.1.3.6:0=2\n0.3.1.3.7:0=3,1=1\n0.3.1.3.8:1=6\n0.3.1.7.4:0=1\n0.3.1.9.3:0=1,2=1\n0.3.1.9.4:0=2\n0.3.1.9.5:1=2\n0.3.2.0.1:0=1,1=2\n0.3.2.0.2:0=2,1=6,2=1\n0.3.2.1.2:1=7\n0.3.2.1.3:1=2,2=5\n0.3.2.3.8:1=3,2=1,3=1\n0.3.2.7.5:1=1\n0.4.1.0.1:1=3\n0.4.1.1.1:0=3\n0.4.2.1.2:1=2\n0.4.2.1.3:1=1\n0.4.3.1.4:0=1\n0.5.1.0.0:0=2,2=1\n0.5.1.0.1:1=1,2=5\n0.5.1.0.2:2=1\n0.5.1.1.0:0=1,3=1\n0.5.1.1.1:0=3,1=6,2=1\n0.5.1.1.2:0=1,1=1,2=3\n0.5.1.1.4:0=1\n0.5.1.2.1:0=1\n0.5.1.2.2:0=2,1=1,2=1,3=1\n0.5.1.2.3:1=3\n0.5.1.3.6:0=1\n0.5.1.3.8:3=1\n0.5.1.5.3:0=1\n0.5.1.7.4:1=1\n0.5.1.7.5:0=1,1=1\n0.5.1.9.3:2=1\n0.5.1.9.4:0=1\n0.5.2.0.1:2=1\n0.5.2.1.2:2=5\n0.5.2.1.3:0=1,2=3,3=3\n0.5.2.3.8:2=1,3=2\n0.5.2.10.4:0=1\n0.5.3.1.3:3=2\n0.5.3.1.4:3=1\n0.5.3.3.9:0=1,3=1\n0.5.3.7.6:1=1,2=1\n0.6.1.0.0:0=1,1=5,2=1\n0.6.1.0.1:1=4,2=4\n0.6.1.1.0:0=1\n0.6.1.1.1:0=1,1=6\n0.6.1.1.2:1=4,2=1,3=1\n0.6.1.2.2:1=2\n0.6.1.2.3:2=1\n0.6.1.2.4:3=1\n0.6.1.3.6:2=2\n0.6.1.3.7:1=3,2=3\n0.6.1.3.8:0=1,2=6\n0.6.1.3.9:3=1\n0.6.1.4.4:0=1\n0.6.1.5.4:0=1\n0.6.1.6.5:0=1\n0.6.1.6.6:1=1\n0.6.1.9.4:0=1\n0.6.1.9.5:1=1\n0.6.2.0.1:3=1\n0.6.2.0.2:2=1\n0.6.2.1.2:1=4,2=3\n0.6.2.1.3:3=1\n0.6.2.3.8:3=6\n0.6.2.5.5:0=1\n0.6.3.0.2:1=1,2=2\n0.6.3.1.4:1=1,2=1,3=1\n0.6.3.2.5:2=1,3=1\n0.6.3.2.6:3=1\n0.6.3.3.9:3=1\n0.6.3.4.7:0=1\n0.6.3.5.6:0=1\n0.6.3.9.6:3=1\n0.7.0.0.2:0=1\n0.7.0.2.6:3=1\n0.7.0.9.7:3=1\n0.7.1.0.0:1=8,2=2,3=1\n0.7.1.0.1:1=1,2=3\n0.7.1.1.0:3=1\n0.7.1.1.1:0=3,1=7\n0.7.1.1.2:1=4,3=1\n0.7.1.2.2:2=1\n0.7.1.2.4:2=1\n0.7.1.3.6:0=2,1=2,2=1\n0.7.1.3.7:1=4\n0.7.1.3.8:1=1,2=1,3=2\n0.7.1.4.3:0=1\n0.7.1.4.4:0=1,2=1\n0.7.1.5.4:0=3\n0.7.1.9.4:1=1,3=1\n0.7.1.10.3:0=2\n0.7.2.0.1:1=1,2=1\n0.7.2.0.2:2=3\n0.7.2.1.2:1=2,2=1\n0.7.2.1.3:2=2,3=1\n0.7.2.2.4:3=2\n0.7.2.2.5:3=1\n0.7.2.3.8:1=1,2=3,3=1\n0.7.2.3.9:0=1\n0.7.2.4.5:0=1\n0.7.2.4.6:0=1\n0.7.2.7.5:1=2,2=1\n0.7.2.7.6:2=1\n0.7.2.9.6:2=1,3=1\n0.7.3.0.2:0=1,2=1,3=1\n0.7.3.1.4:0=1\n0.7.3.2.5:2=1,3=2\n0.7.3.3.9:2=1,3=4\n0.7.3.8.7:0=1\n1.0.1.7.3:0=1\n1.0.2.0.0:0=1\n1.0.2.3.7:0=1\n1.0.2.3.8:0=1\n1.0.3.1.3:0=2\n1.1.1.0.0:0=2\n1.1.1.1.1:0=1\n1.1.1.1.3:0=1\n1.1.1.4.4:0=1\n1.1.1.10.2:0=1\n1.1.2.0.1:0=3\n1.1.2.2.4:0=1\n1.1.2.3.7:0=2\n1.1.2.3.8:0=1\n1.1.2.5.4:0=2\n1.1.3.0.2:0=3\n1.2.1.0.0:0=1\n1.2.1.1.1:0=3\n1.2.1.3.7:0=1\n1.2.1.9.4:0=1\n1.2.1.10.2:0=2\n1.2.2.0.1:0=3\n1.2.2.1.2:0=1\n1.2.2.2.4:0=1\n1.2.2.3.7:0=1\n1.2.3.0.1:0=1\n1.2.3.0.2:0=2\n1.2.3.1.3:0=1\n1.2.3.3.8:0=1\n1.3.1.5.3:0=1\n1.3.2.1.1:0=1\n1.3.2.1.2:0=1\n1.3.3.0.2:0=2\n1.4.3.0.2:0=1\n1.5.1.0.0:0=2\n1.5.1.1.1:0=1\n1.5.2.0.0:0=1\n1.5.2.0.1:0=1\n1.5.2.1.2:0=2\n1.5.2.3.7:0=2\n1.5.2.4.4:0=1\n1.5.2.5.4:0=1\n1.5.2.7.5:0=1\n1.5.3.0.2:0=2\n1.5.3.2.5:0=1\n1.5.3.3.8:0=2\n1.6.1.0.0:0=1\n1.6.1.1.1:0=1\n1.6.1.2.1:0=1\n1.6.1.2.3:0=1\n1.6.1.3.7:0=1\n1.6.2.0.1:0=2\n1.6.2.1.1:0=1\n1.6.2.10.3:0=2\n1.6.3.3.9:0=2\n1.6.3.10.4:0=1\n1.7.3.7.6:0=1", 4));
    /// <summary>
    /// Classes here are offsets from the player's hair colour, -6 to 6 across 13 slots, keyed by
    /// hair colour then sex; a label of -2 is stored at index 4.
    /// </summary>
    private static readonly Lazy<BackoffTable> FacialHairColourTable = new(() => BackoffTable.Parse("0.0:0=484,2=19,3=2,6=6\n0.1:0=43\n1.0:0=13,1=3,2=1,3=2,4=4,5=1\n2.0:-2=19,0=172,1=1,3=4,4=13\n2.1:-2=21\n3.0:-3=1,0=5,3=1\n4.0:-3=5,-1=1,0=7,1=6,2=1\n4.1:-4=2\n5.0:-5=4,-4=14,-3=33,-2=1,0=60,1=5\n5.1:-5=14\n6.0:-5=1,-4=1,0=1", 13, -6));

    /// <summary>
    /// Packs its arguments into a request and leaves the Known fields unset.
    /// </summary>
    public static AppearanceFallbackResult Sample(long uniqueId, Ethnicity? ethnicity, int? skinTone, HairColour hairColour, HairLength hairLength,
        int age, int? heightCm = null, int? weightKg = null, bool isFemale = false)
        => Sample(new AppearanceFallbackRequest
        {
            UniqueId = uniqueId, Age = age, HairColour = hairColour, HairLength = hairLength, Ethnicity = ethnicity,
            SkinTone = skinTone, HeightCm = heightCm, WeightKg = weightKg, IsFemale = isFemale,
        });

    public static AppearanceFallbackResult Sample(AppearanceFallbackRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Starts empty and gains one bit for each field that is filled by a draw.
        SampledAppearanceFields sampled = SampledAppearanceFields.None;
        // A supplied eye colour is used as is and no draw is made; otherwise the hair-colour key
        // selects the distribution.
        EyeColour eye = request.KnownEyeColour ?? (EyeColour)Draw(EyeTable.Value, EyeKey(request), request.UniqueId, EyeSalt);
        if (request.KnownEyeColour is null) sampled |= SampledAppearanceFields.EyeColour;

        FacialHairLength length = request.KnownFacialHairLength
            ?? (FacialHairLength)Draw(FacialHairLengthTable.Value, FacialHairLengthKey(request), request.UniqueId, FacialHairLengthSalt);
        if (request.KnownFacialHairLength is null) sampled |= SampledAppearanceFields.FacialHairLength;

        HairColour colour;
        if (request.KnownFacialHairColour is HairColour known) colour = known;
        else
        {
            // Only offsets that keep hair plus delta within Black..PartiallyGrey are eligible.
            // With hair equal to Black, for example, every negative delta is excluded, and Draw
            // rescales over the offsets that remain.
            int hair = (int)request.HairColour;
            int offset = Draw(FacialHairColourTable.Value, FacialHairColourKey(request), request.UniqueId, FacialHairColourSalt,
                delta => hair + delta is >= (int)HairColour.Black and <= (int)HairColour.PartiallyGrey);
            colour = (HairColour)(hair + offset);
            sampled |= SampledAppearanceFields.FacialHairColour;
        }
        // Face detail is never sampled here and always comes back as FaceDetail.None.
        return new AppearanceFallbackResult(eye, length, colour, FaceDetail.None, sampled);
    }

    /// <summary>
    /// Gives the smoothed probabilities that Draw would use, indexed by eye class; each call builds
    /// a new array that sums to 1.
    /// </summary>
    public static IReadOnlyList<double> EyeColourDistribution(AppearanceFallbackRequest request)
        => EyeTable.Value.Distribution(EyeKey(request), Alpha);
    public static IReadOnlyList<double> FacialHairLengthDistribution(AppearanceFallbackRequest request)
        => FacialHairLengthTable.Value.Distribution(FacialHairLengthKey(request), Alpha);
    private static int[] EyeKey(AppearanceFallbackRequest r) => [(int)r.HairColour];
    private static int[] FacialHairLengthKey(AppearanceFallbackRequest r)
    {
        // The order matters because tables are matched by prefix: leaving off trailing parts backs
        // off to broader cells.
        List<int> key = [r.IsFemale ? 1 : 0, AgeBand(r.Age), (int)r.HairLength];
        // The skin bucket is only added after an ethnicity, so a tone given without a usable
        // ethnicity is dropped rather than taking the ethnicity slot.
        if (r.Ethnicity is { } ethnicity and not Ethnicity.DoNot)
        {
            key.Add((int)ethnicity);
            if (r.SkinTone is { } tone) key.Add(SkinBucket(tone));
        }
        return key.ToArray();
    }
    private static int[] FacialHairColourKey(AppearanceFallbackRequest r) => [(int)r.HairColour, r.IsFemale ? 1 : 0];

    /// <summary>
    /// For example, age 17 falls in band 1, age 30 in band 5, and any age over 44 in band 7.
    /// </summary>
    public static int AgeBand(int age) => age switch { <= 16 => 0, <= 18 => 1, <= 20 => 2, <= 22 => 3, <= 25 => 4, <= 34 => 5, <= 44 => 6, _ => 7 };
    /// <summary>
    /// Halves, then clamps: tone 7 gives 3, tone 25 gives 12 and then 9, and tone -3 gives -1 and
    /// then 0.
    /// </summary>
    public static int SkinBucket(int skinTone) => Math.Clamp(skinTone / 2, 0, 9);

    /// <summary>
    /// Picks a class by cumulative probability, using only classes that feasible allows, where
    /// class = index + ClassOffset. For example, with probabilities [0.2,0.5,0.3], all allowed, and
    /// a draw of 0.6, running goes 0.2 then 0.7, so class 1 is returned.
    /// </summary>
    private static int Draw(BackoffTable table, int[] key, long uniqueId, ulong salt, Func<int, bool>? feasible = null)
    {
        double[] distribution = table.Distribution(key, Alpha);
        double draw = Unit(uniqueId, salt), cumulative = 0.0;
        // The first pass adds up the allowed probabilities so the draw is spread over those
        // classes only.
        for (int i = 0; i < distribution.Length; i++) if (feasible is null || feasible(i + table.ClassOffset)) cumulative += distribution[i];
        double scaled = draw * cumulative;
        double running = 0.0;
        int fallback = table.ClassOffset;
        for (int i = 0; i < distribution.Length; i++)
        {
            int cls = i + table.ClassOffset;
            if (feasible is not null && !feasible(cls)) continue;
            // Records the last allowed class, which is returned if rounding leaves scaled at or
            // above the final running sum; if no class is allowed, ClassOffset is returned.
            fallback = cls;
            running += distribution[i];
            if (scaled < running) return cls;
        }
        return fallback;
    }

    /// <summary>Stateless hash of the id and salt, mapped into [0, 1).</summary>
    public static double Unit(long uniqueId, ulong salt)
    {
        // Arithmetic wraps modulo 2^64, so the adds and multiplies never throw even in a checked
        // context.
        unchecked
        {
            ulong x = (ulong)(uniqueId ^ (long)salt) + 0x9e3779b97f4a7c15UL;
            // Xor-shift and multiply rounds mix the bits of the id and salt across the whole word.
            x = (x ^ (x >> 30)) * 0xbf58476d1ce4e5b9UL;
            x = (x ^ (x >> 27)) * 0x94d049bb133111ebUL;
            // Keeps the top 53 bits and scales by 2^-53, so the largest result is (2^53-1)/2^53
            // and never reaches 1.
            return ((x ^ (x >> 31)) >> 11) * (1.0 / (1UL << 53));
        }
    }

    /// <summary>
    /// Holds counts for every key prefix plus overall class totals; a class label minus ClassOffset
    /// gives its array index.
    /// </summary>
    private sealed class BackoffTable(Dictionary<string, int[]> cells, int[] marginal, int classCount, int classOffset = 0)
    {
        public int ClassCount { get; } = classCount;
        public int ClassOffset { get; } = classOffset;

        public static BackoffTable Parse(string table, int classCount, int classOffset = 0)
        {
            Dictionary<string, int[]> cells = new(StringComparer.Ordinal);
            int[] marginal = new int[classCount];
            foreach (string raw in table.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length is 0)
                    continue;
                // Text before ':' is the dotted key; a line with no ':' makes the range slice
                // throw.
                int split = line.IndexOf(':', StringComparison.Ordinal);
                string[] key = line[..split].Split('.');
                int[] counts = new int[classCount];
                foreach (string pair in line[(split + 1)..].Split(','))
                {
                    int equal = pair.IndexOf('=', StringComparison.Ordinal);
                    // Labels are shifted by classOffset, so -6 in the colour table goes to index
                    // 0; a label outside the class range throws.
                    int index = int.Parse(pair[..equal]) - classOffset;
                    counts[index] = int.Parse(pair[(equal + 1)..]);
                }
                // Every prefix of the key receives this line's counts, so 0.1.2 adds to 0, 0.1 and
                // 0.1.2, and repeated keys accumulate.
                for (int prefix = 1; prefix <= key.Length; prefix++)
                {
                    string id = string.Join('.', key, 0, prefix);
                    if (!cells.TryGetValue(id, out int[]? accumulated))
                        cells[id] = accumulated = new int[classCount];
                    for (int i = 0; i < classCount; i++)
                        accumulated[i] += counts[i];
                }
                // The marginal adds each line once, whatever its key length.
                for (int i = 0; i < classCount; i++) marginal[i] += counts[i];
            }
            return new BackoffTable(cells, marginal, classCount, classOffset);
        }

        /// <summary>Starts from the smoothed marginal and shrinks each observed key prefix, shortest first, toward the previous estimate by alpha.</summary>
        public double[] Distribution(int[] key, double alpha)
        {
            int totalBase = 0;
            foreach (int count in marginal) totalBase += count;
            double[] best = new double[ClassCount];
            // One pseudo-count spread evenly keeps every class above zero; for an empty table,
            // each class gets 1/ClassCount.
            for (int i = 0; i < ClassCount; i++) best[i] = (marginal[i] + 1.0 / ClassCount) / (totalBase + 1.0);
            for (int prefix = 1; prefix <= key.Length; prefix++)
            {
                // A missing prefix leaves the estimate unchanged; Parse stores every prefix of
                // each key, so once a prefix is missing, no longer one is found.
                if (!cells.TryGetValue(string.Join('.', key.Take(prefix)), out int[]? counts)) continue;
                int total = 0;
                foreach (int count in counts) total += count;
                // Takes a weighted average of the cell's own frequencies and the previous
                // estimate, weighted by total and alpha, so the array still sums to 1.
                for (int i = 0; i < ClassCount; i++) best[i] = (counts[i] + alpha * best[i]) / (total + alpha);
            }
            return best;
        }
    }
}
