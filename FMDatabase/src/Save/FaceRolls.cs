/*
 * Turns a person's 32-bit uid and age into repeatable cosmetic face values, and keeps no state, so
 * the same arguments always give the same answer. Seed spreads the uid into a 64-bit state, Step
 * advances it, Output mixes a state down to 32 bits, and Roll scales that output into a range.
 * FacialHairLength and FaceDetail each walk their own chain of states from the seed.
 * ProvablyUnrolled calls both across a run of past dates, using AgeOn to turn each date into an
 * age.
 */
using System.Numerics;

namespace FMDatabase.Save;

// The sim-seeded cosmetic face-detail rolls for a Person. Each roll is one PCG-style step off a 64-bit
// seed derived from the uid.
public static class FaceRolls
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong SeedMultiplier = 11882592973509459757UL;
    private const ulong SeedIncrement = 6364136223846793006UL;

    /// <summary>
    /// The uint widens to 64 bits and the arithmetic wraps, while the callers' uid * 4 and uid
    /// &lt;&lt; 3 wrap at 32 bits before they reach here.
    /// </summary>
    public static ulong Seed(uint value) => value * SeedMultiplier + SeedIncrement;

    public static ulong Step(ulong state) => state * Multiplier + 1UL;

    /// <summary>
    /// Xors two shifted copies of the state, keeps the low 32 bits and rotates them right by the
    /// state's top five bits.
    /// </summary>
    public static uint Output(ulong state) => BitOperations.RotateRight((uint)((state >> 45) ^ (state >> 27)), (int)(state >> 59));

    /// <summary>
    /// Multiply-high scaling into 0 to n-1: an output of 0x80000000 with n = 10000 gives 5000, so
    /// "Roll &lt; 20" passes for about 20 states in 10000.
    /// </summary>
    private static uint Roll(ulong state, uint n) => (uint)((ulong)Output(state) * n >> 32);

    // The Person's completed years on that date
    public static int AgeOn(DateOnly born, DateOnly on)
    {
        var age = on.Year - born.Year;
        // Drops a year while the birthday is still ahead in on's year, e.g. a month-6 day-15 birth
        // checked on month 6 day 14 of a later year.
        if (on.Month < born.Month || (on.Month == born.Month && on.Day < born.Day))
            age--;

        return age;
    }

    // The selected facial hair length index
    public static int FacialHairLength(int ethnicity, int age, uint uid)
    {
        // The uint cast also sends negative values past the end, so they return 0 rather than
        // throw.
        if ((uint)ethnicity >= (uint)FacialHairTableByEthnicity.Length)
            return 0;

        // Keeps a - 15 within the 27 rows per table, and other ages reuse the end rows.
        var a = Math.Clamp(age, 15, 41);
        var sim = Seed(uid);
        var decide = Output(sim);

        // from age 18 a second-step coin gate, then a third step over the 24 ages 18-41
        if (a >= 18)
        {
            sim = Step(sim);
            if ((Output(sim) & 0x80000000U) != 0)
            {
                sim = Step(sim);
                // The scaled value is 0-23, so the threshold is 18-41; with a threshold of 30,
                // only ages 30 and up take a third-step output as decide.
                if (18 + (int)((Output(sim) * 24UL >> 32) & 31) <= a)
                {
                    sim = Step(sim);
                    decide = Output(sim);
                }
            }
        }

        var percent = (int)(decide * 100UL >> 32);
        // Row start is (table * 27 + a - 15) * 4, so table 1 at age 20 starts at (27 + 5) * 4 =
        // 128.
        var weight = FacialHairWeights.Slice((FacialHairTableByEthnicity[ethnicity] * ageRange + a - 15) * lengthCount, lengthCount);
        var cumulative = 0;
        // Returns the first length whose running sum exceeds percent: weights 97, 3, 0, 0 give
        // length 0 for percent 96 and length 1 for percent 98.
        for (var length = 0; length < lengthCount; length++)
        {
            cumulative += weight[length];
            if (cumulative > percent)
                return length;
        }

        return 0;
    }

    // The cosmetic wrinkle/age-appearance detail; group = DefaultGroup(+Assistant), skin = the physical row
    // Skin via GetSkinColourRow. Applies to male and female Persons alike
    public static int FaceDetail(int group, int age, int skin, uint uid)
    {
        // The mask has bits 4, 13 and 14 set, so only those groups roll details 1 and 2 at the
        // higher rates.
        var groupLined = group is >= 0 and <= 14 && (0b0110_0000_0001_0000 >> group & 1) != 0;
        // The byte cast wraps skin values below 12 up high, so skins 12-19 count as dark here.
        var inDark = (byte)(skin - 12) < 8;
        var sim = Seed(uid);
        var result = 0;

        // Each later detail rolls on a state one step past the last, and the first roll to pass
        // wins.
        if (Roll(sim, 10000) < (uint)(groupLined ? 20 : 10))
            result = 1;
        else
        {
            sim = Step(sim);
            if (Roll(sim, 10000) < (uint)(groupLined ? 18 : 8))
                result = 2;
            else
            {
                sim = Step(sim);
                if (Roll(sim, 10000) < (uint)(inDark ? 5 : 9))
                    result = 3;
                else
                {
                    sim = Step(sim);
                    var gate = Output(sim);
                    sim = Step(sim);
                    // 429497 is roughly 2^32 / 10000, so the gate passes about once in 10000; the
                    // next state's top bit then picks 5 or 6, and that same state feeds the
                    // detail-7 roll when the gate fails.
                    if (gate < 429497)
                        result = Output(sim) >> 31 == 0 ? 5 : 6;
                    else if (Roll(sim, 10000) < (uint)(inDark ? 2 : 1))
                        result = 7;
                }
            }
        }

        // the spotting layer is reseeded (uid * 4), not stepped onward
        if (result == 0 && Roll(Seed(uid * 4), 10000) < (uint)(age >= 50 ? 12 : 6))
            result = 4;

        // the age-appearance spots are reseeded off the further-shifted id (uid << 3)
        if (result == 0)
        {
            var sim2 = Seed(uid << 3);
            if (Roll(sim2, 10000) < (uint)(age >= 19 ? 5 : 20))
            {
                // Multiplies without Step's +1, so this state differs from the one Step would
                // give.
                sim2 *= Multiplier;
                // Scales the output to 0-2, giving details 8, 9 or 10.
                result = 8 + (int)((Output(sim2) * 3UL) >> 32);
            }
        }

        return result;
    }

    // True only if the Person rolls some face detail (or, for males, facial hair) on every one of 37 game
    // dates, stepping back 30 days at a time from the given game date.
    public static bool ProvablyUnrolled(int ethnicity, int group, int skin, uint uid, DateOnly born, DateOnly gameDate, bool female)
    {
        // Months 0-36 give 37 dates reaching back 1080 days from gameDate.
        for (var months = 0; months <= 36; months++)
        {
            var age = AgeOn(born, gameDate.AddDays(-30 * months));
            // Females skip facial hair, and one date where both values are 0 returns false at
            // once.
            if ((female ? 0 : FacialHairLength(ethnicity, age, uid)) == 0 && FaceDetail(group, age, skin, uid) == 0)
                return false;
        }

        return true;
    }

    private const int lengthCount = 4;
    private const int ageRange = 27;

    /// <summary>
    /// Picks each ethnicity's 27-row block in FacialHairWeights; blocks 1 and 4 are shared by more
    /// than one ethnicity.
    /// </summary>
    private static ReadOnlySpan<sbyte> FacialHairTableByEthnicity => [0, 1, 2, 3, 4, 4, 1, 5, 4, 6, 4];

    // Percent weights per length for each age 15-41; one table of 27 rows of 4 per line
    private static ReadOnlySpan<byte> FacialHairWeights =>
    [
        97, 3, 0, 0, 95, 4, 1, 0, 93, 5, 2, 0, 78, 22, 0, 0, 77, 23, 0, 0, 53, 45, 2, 0, 44, 49, 7, 0, 37, 49, 14, 0, 34, 46, 19, 1, 36, 45, 18, 1, 40, 44, 15, 1, 27, 27, 39, 7, 28, 28, 28, 16,
        26, 33, 26, 15, 14, 27, 32, 27, 10, 23, 47, 20, 11, 26, 37, 26, 9, 32, 41, 18, 6, 30, 47, 17, 13, 21, 49, 17, 14, 41, 29, 16, 20, 40, 40, 0, 20, 40, 40, 0, 19, 40, 40, 1, 19, 40, 40, 1, 17, 40, 40, 3, 10, 43, 42, 5,
        97, 3, 0, 0, 95, 4, 1, 0, 95, 5, 0, 0, 80, 20, 0, 0, 61, 32, 7, 0, 62, 30, 8, 0, 39, 39, 22, 0, 49, 41, 10, 0, 34, 46, 20, 0, 32, 43, 19, 6, 16, 47, 27, 10, 16, 43, 30, 11, 20, 41, 27, 12, 19, 38, 31, 12, 17, 35, 33, 15, 17, 32, 23, 28, 14, 29, 38, 19, 10, 31, 40, 19, 25, 29, 29, 17, 10, 43, 37, 10, 29, 36, 21, 14, 10, 44, 26, 20, 12, 44, 22, 22, 24, 42, 16, 18, 24, 42, 16, 18, 32, 42, 16, 10, 25, 45, 18, 12,
        97, 3, 0, 0, 95, 4, 1, 0, 70, 15, 15, 0, 53, 30, 17, 0, 35, 33, 30, 2, 20, 29, 41, 10, 11, 21, 46, 22, 6, 20, 46, 28, 6, 17, 49, 28, 5, 17, 61, 17, 5, 19, 42, 34, 5, 22, 53, 20, 4, 19, 37, 40, 4, 10, 57, 29, 3, 11, 57, 29, 3, 13, 57, 27, 5, 11, 54, 30, 3, 32, 33, 32, 1, 46, 20, 33, 1, 20, 19, 60, 1, 19, 47, 33, 1, 21, 46, 32, 1, 21, 46, 32, 1, 21, 45, 33, 1, 21, 45, 33, 1, 18, 46, 35, 1, 17, 45, 37,
        97, 3, 0, 0, 95, 4, 1, 0, 67, 29, 4, 0, 50, 35, 15, 0, 38, 48, 14, 0, 30, 44, 26, 0, 25, 46, 29, 0, 15, 45, 35, 5, 15, 38, 38, 9, 14, 31, 42, 13, 10, 30, 42, 18, 5, 35, 30, 30, 5, 29, 44, 22, 5, 19, 33, 43, 4, 23, 45, 28, 4, 22, 41, 33, 4, 28, 38, 30, 3, 31, 33, 33, 3, 29, 28, 40, 2, 23, 34, 41, 2, 23, 40, 35, 2, 24, 47, 27, 1, 32, 40, 27, 1, 20, 46, 33, 1, 25, 42, 32, 1, 33, 39, 27, 2, 31, 44, 23,
        100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 92, 0, 8, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 94, 6, 0, 0, 100, 0, 0, 0, 88, 6, 6, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 100, 0, 0, 0, 99, 0, 0, 1, 99, 0, 0, 1, 97, 0, 0, 3, 90, 3, 2, 5,
        97, 3, 0, 0, 95, 4, 1, 0, 93, 5, 2, 0, 88, 8, 3, 1, 80, 14, 5, 1, 67, 23, 9, 1, 50, 39, 10, 1, 43, 35, 21, 1, 50, 25, 24, 1, 50, 25, 24, 1, 59, 13, 26, 2, 50, 25, 23, 2, 40, 40, 18, 2, 35, 43, 20, 2, 34, 47, 16, 3, 34, 46, 16, 4, 30, 46, 21, 3, 34, 44, 19, 3, 33, 43, 21, 3, 31, 46, 19, 4, 30, 45, 22, 3, 28, 43, 26, 3, 31, 45, 21, 3, 28, 44, 25, 3, 27, 42, 27, 4, 32, 42, 20, 6, 27, 48, 17, 8,
        57, 28, 15, 0, 55, 29, 16, 0, 53, 30, 17, 0, 48, 33, 18, 1, 40, 39, 20, 1, 33, 50, 16, 1, 24, 55, 18, 3, 29, 56, 14, 1, 22, 41, 32, 5, 21, 26, 52, 1, 20, 22, 55, 3, 16, 37, 38, 9, 13, 11, 62, 14, 10, 12, 50, 28, 22, 19, 39, 20, 23, 20, 39, 18, 23, 20, 39, 18, 21, 20, 40, 19, 20, 20, 40, 20, 20, 20, 40, 20, 20, 20, 40, 20, 20, 20, 40, 20, 20, 20, 40, 20, 19, 20, 40, 21, 19, 20, 40, 21, 17, 20, 40, 23, 10, 23, 42, 25
    ];
}
