/*
 * Converts between DateOnly and two packed 32-bit layouts, each holding a year and a day of the
 * year counted from 1.
 */
namespace FMDatabase;

public static class FmDate
{
    public const uint Null = 0x07_6C_00_01;
    public static DateOnly? Decode(uint raw, int minYear = 1900, int maxYear = 2100)
    {
        // The year is the high 16 bits and the day the low 16, so 1 March 2000, day 61, packs as
        // 2000 << 16 | 61.
        int year = (int)(raw >> 16);
        int day = (int)(raw & 0xFFFF);
        if (year < minYear || year > maxYear || day is < 1 or > 366)
            return null;
        bool leap = DateTime.IsLeapYear(year);
        return day > (leap ? 366 : 365)    // 1900 & 2100 are not leap years; 2000 is
            ? null
            : new DateOnly(year, 1, 1).AddDays(day - 1);
    }
    /// <summary>
    /// The mask clears bits 9 to 15, leaving a 9-bit day.
    /// </summary>
    public static DateOnly? DecodeSlotted(uint raw, int minYear = 1900, int maxYear = 2100)
        => Decode(raw & 0xFFFF_01FFu, minYear, maxYear);
    public static uint Encode(DateOnly date) => (uint)(date.Year << 16 | date.DayOfYear);


    public static DateOnly? DecodeChangeset(uint raw, int minYear = 1900, int maxYear = 2100)
    {
        // Here the year starts at bit 17 and the day takes bits 8 to 16; the low 8 bits are
        // ignored on decode and written as zero by EncodeChangeset.
        int year = (int)(raw >> 17);
        int day = (int)(raw >> 8 & 0x1FF);
        if (year < minYear || year > maxYear)
            return null;
        int max = DateTime.IsLeapYear(year) ? 366 : 365;
        return day is < 1 || day > max ? null : new DateOnly(year, 1, 1).AddDays(day - 1);
    }
    public static uint EncodeChangeset(DateOnly date) => (uint)(date.Year << 17 | date.DayOfYear << 8);
}
