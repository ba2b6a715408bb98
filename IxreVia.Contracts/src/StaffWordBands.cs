namespace IxreVia.Contracts;

/// <summary>
/// One ladder serves every view of a staffer: a raw 1-20 attribute value and an effective CA (RoleCa / 10) are
/// both on the same 1-20 scale, so they share a word here.
/// </summary>
public static class StaffWordBands
{
    /// <summary>Cut-off numbers and words, best first.</summary>
    public static IReadOnlyList<(int From, string Word)> Ladder { get; } =
    [
        (20, "Elite"), (18, "Outstanding"), (15, "Very Good"), (12, "Good"),
        (10, "Average"), (7, "Competent"), (4, "Reasonable"), (1, "Unsuited"),
    ];

    public static string ForAttribute(double value)
    {
        // Rounded half away from zero before the ladder, so 17.5 reads Outstanding and 17.4 Very
        // Good.
        int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        foreach (var (from, word) in Ladder)
            if (rounded >= from) return word;
        // Values rounding below 1, including 0 and negatives, still read Unsuited.
        return Ladder[^1].Word;
    }

    /// <summary>RoleCa is on a 0-200 scale; it is read on the ladder after dividing by ten.</summary>
    public static string ForRoleCa(int roleCa) => ForAttribute(roleCa / 10.0);

    /// <summary>0 = best (Elite) through 7 = Unsuited; 8 for any unknown word.</summary>
    public static int Rank(string word)
    {
        // Ordinal, case-sensitive match; an unknown word ranks 8, after every ladder word.
        for (int i = 0; i < Ladder.Count; i++)
            if (string.Equals(Ladder[i].Word, word, StringComparison.Ordinal)) return i;
        return Ladder.Count;
    }
}
