/*
 * Maps each of the 64 bits of a player trait mask to a name and a confidence tag. It turns a mask
 * either into the names of its identified traits or into the set bits that have no name. The table
 * is built once: the positional list fills bits 0 to 46, and separate Set calls fill bits 47 to
 * 63, so every slot holds a definition. Resolve and UnknownBits both take their bits from
 * TraitMask.Bits and look each one up in that table.
 */
namespace FMDatabase;

/// <summary>
/// One bit of the player trait mask: its bit index and its English name.
/// </summary>
public sealed record TraitDefinition(int Bit, string Name,
    TraitConfidence Confidence);

/// <summary>
/// A bit is named either by observation or by inference; the confidence
/// tag records which, and marks the bits that have no name yet.
/// </summary>
public static class TraitNames
{
    /// <summary>
    /// This must stay declared before Identified, because static initializers run in textual order
    /// and Identified reads this array.
    /// </summary>
    private static readonly TraitDefinition[] Definitions = BuildDefinitions();

    /// <summary>The definitions whose bit has a name.</summary>
    public static IReadOnlyList<TraitDefinition> Identified { get; } =
        Definitions.Where(d => d.Confidence != TraitConfidence.Unknown).ToArray();

    /// <summary>
    /// Throws IndexOutOfRangeException for any bit outside 0 to 63.
    /// </summary>
    public static TraitDefinition ForBit(int bit) => Definitions[bit];

    /// <summary>The identified traits of a mask, in bit order; bits with
    /// no known name are left out.</summary>
    public static List<string> Resolve(byte[]? mask)
    {
        var names = new List<string>();
        // A null mask yields no bits and so an empty list. Every set bit must be below 64, which
        // holds for the eight-byte masks that TraitMask.Read returns.
        foreach (var bit in TraitMask.Bits(mask))
        {
            var definition = Definitions[bit];
            if (definition.Confidence != TraitConfidence.Unknown)
                names.Add(definition.Name);
        }
        return names;
    }

    /// <summary>
    /// The complement of Resolve. For example, a mask with bits 3 and 48 set gives "Gets Into
    /// Opposition Area" from Resolve and 48 from here.
    /// </summary>
    public static List<int> UnknownBits(byte[]? mask)
        => TraitMask.Bits(mask)
            .Where(b => Definitions[b].Confidence == TraitConfidence.Unknown)
            .ToList();

    private static TraitDefinition[] BuildDefinitions()
    {
        // Position in this list is the bit index, so inserting or removing an entry renames every
        // later bit. Its 47 entries cover bits 0 to 46.
        string[] confirmed =
        [
            "Runs With Ball Down Left",
            "Runs With Ball Down Right",
            "Runs With Ball Through Centre",
            "Gets Into Opposition Area",
            "Moves Into Channels",
            "Gets Forward Whenever Possible",
            "Plays Short Simple Passes",
            "Tries Killer Balls Often",
            "Shoots From Distance",
            "Shoots With Power",
            "Places Shots",
            "Curls Ball",
            "Likes To Round Keeper",
            "Likes To Try To Beat Offside Trap",
            "Uses Outside Of Foot",
            "Marks Opponent Tightly",
            "Winds Up Opponents",
            "Argues With Officials",
            "Plays With Back To Goal",
            "Comes Deep To Get Ball",
            "Plays One-Twos",
            "Likes To Lob Keeper",
            "Dictates Tempo",
            "Attempts Overhead Kicks",
            "Looks For Pass Rather Than Attempting To Score",
            "Plays No Through Balls",
            "Stops Play",
            "Knocks Ball Past Opponent",
            "Moves Ball To Right Foot Before Dribble Attempt",
            "Moves Ball To Left Foot Before Dribble Attempt",
            "Dwells On Ball",
            "Arrives Late In Opponents' Area",
            "Tries To Play Way Out Of Trouble",
            "Stays Back At All Times",
            "Avoids Using Weaker Foot",
            "Tries Tricks",
            "Tries Long Range Free Kicks",
            "Dives Into Tackles",
            "Does Not Dive Into Tackles",
            "Cuts Inside From Both Wings",
            "Hugs Line",
            "Gets Crowd Going",
            "Tries First Time Shots",
            "Tries Long Range Passes",
            "Likes Ball Played Into Feet",
            "Hits Free Kicks With Power",
            "Likes To Beat Opponent Repeatedly",
        ];

        // Sized from TraitMask.BitCount, so it has 64 slots.
        var definitions = new TraitDefinition[TraitMask.BitCount];

        void Set(int bit, string name, TraitConfidence confidence)
            => definitions[bit] = new TraitDefinition(bit, name, confidence);

        // The loop stops at the list's length, leaving bits 47 to 63 to the Set calls below.
        for (var bit = 0; bit < confirmed.Length; bit++)
            definitions[bit] = new TraitDefinition(bit, confirmed[bit], TraitConfidence.Confirmed);

        Set(47, "Likes To Switch Ball To Wide Areas", TraitConfidence.Inferred);
        // Six bits (48, 49, 53, 54, 56 and 63) are tagged Unknown. Identified therefore holds 58
        // definitions, and these placeholder names never appear in Resolve's output.
        Set(48, "(unidentified trait, bit 48)", TraitConfidence.Unknown);
        Set(49, "(unidentified trait, bit 49)", TraitConfidence.Unknown);
        Set(50, "Possesses Long Flat Throw", TraitConfidence.Inferred);
        Set(51, "Runs With Ball Often", TraitConfidence.Confirmed);
        Set(52, "Runs With Ball Rarely", TraitConfidence.Inferred);
        Set(53, "(unused slot, bit 53)", TraitConfidence.Unknown);
        Set(54, "(unidentified trait, bit 54)", TraitConfidence.Unknown);
        Set(55, "Uses Long Throw To Start Counter Attacks", TraitConfidence.Confirmed);
        Set(56, "(unidentified trait, bit 56)", TraitConfidence.Unknown);
        Set(57, "Cuts Inside From Left Wing", TraitConfidence.Confirmed);
        Set(58, "Cuts Inside From Right Wing", TraitConfidence.Confirmed);
        Set(59, "Crosses Early", TraitConfidence.Inferred);
        Set(60, "Brings Ball Out of Defence", TraitConfidence.Confirmed);
        Set(61, "Demands to Take Free Kicks", TraitConfidence.Inferred);
        Set(62, "Demands to Take Penalties", TraitConfidence.Inferred);
        // Bit 63 is the last slot, so after this call no entry in the array is left null.
        Set(63, "(unidentified trait, bit 63)", TraitConfidence.Unknown);

        return definitions;
    }
}
