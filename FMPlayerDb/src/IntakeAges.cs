/*
 * Computes an intake-style age from a birth year and day of year, and builds a short position
 * string from a per-slot rating list.
 */
using FMDatabase;

namespace FMPlayerDb;

public static class IntakeAges
{
    private const int FirstOutfieldSlot = 2;
    private const int Playable = 15;

    public static int At(int birthYear, int birthDayOfYear)
    {
        // Out-of-range input returns 0 instead of throwing from the DateOnly constructor.
        if (birthYear is < 1900 or > 2100 || birthDayOfYear is < 1 or > 366)
        {
            return 0;
        }
        var born = new DateOnly(birthYear, 1, 1).AddDays(birthDayOfYear - 1);
        // A birth in September or later counts from that year, an earlier one from the year
        // before; the cutoff is 1 April seventeen years on. For example, 2005 day 250 is 7
        // September, giving a cutoff of 1 April 2022; that is 17 years, minus one for the birthday
        // not yet reached, so the age is 16.
        int startYear = born.Month >= 9 ? born.Year : born.Year - 1;
        var cutoff = new DateOnly(startYear + 17, 4, 1);
        int age = cutoff.Year - born.Year;
        if (born.AddYears(age) > cutoff)
        {
            age--;
        }
        return age;
    }

    public static string PositionSummary(IReadOnlyList<int> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        // A list with fewer than 15 entries yields an empty string.
        if (positions.Count < Playable)
        {
            return string.Empty;
        }
        if (positions[0] == 20)
        {
            return "GK";
        }
        var listed = new List<string>();
        for (int slot = 0; slot < PersonRecord.PositionSlots.Length; slot++)
        {
            if (positions[FirstOutfieldSlot + slot] >= Playable)
            {
                listed.Add(PersonRecord.PositionSlots[slot]);
            }
        }
        return listed.Count > 0 ? string.Join(", ", listed) : BestSlot(positions);
    }

    private static string BestSlot(IReadOnlyList<int> positions)
    {
        int index = 0;
        for (int slot = 1; slot < PersonRecord.PositionSlots.Length; slot++)
        {
            // Strict greater-than keeps the earliest slot when two ratings tie.
            if (positions[FirstOutfieldSlot + slot] > positions[FirstOutfieldSlot + index])
            {
                index = slot;
            }
        }
        return PersonRecord.PositionSlots[index];
    }
}
