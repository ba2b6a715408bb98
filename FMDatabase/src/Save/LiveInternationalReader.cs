using System.Buffers.Binary;

namespace FMDatabase.Save;

/// <summary>The international (unit, cap) pair of a record: a 16-bit unit
/// word with the cap after it, located by fixed pinned bytes before it
/// (unit&lt;=400, cap&lt;=unit).</summary>
public static class LiveInternationalReader
{
    public const int SearchStart = 0x80;
    const int PlausibleCaps = 400;
    const int PinReach = 52;

    public static (int Unit, int Cap)? Read(MappedFile save, long cluster, long limit, PersonRecordLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Leaves room for the unit and cap words read at t and t+2.
        limit = Math.Min(limit, save.Length - 8);
        (int Unit, int Cap)? found = null;
        // Starting at PinReach plus the shift keeps the furthest pin, 52 bytes back, at or after
        // the file start.
        for (long t = Math.Max(PinReach + Shift(layout), cluster + SearchStart); t < limit; t++)
        {
            if (Matches(save, t, layout) is not { } match) continue;
            // The same pair found twice is accepted; two different pairs give null.
            if (found is { } prior && prior != match) return null;
            found = match;
        }
        return found;
    }

    /// <summary>
    /// Zero for the Fm26 layout; each extra trailing 0xFF in a layout moves every pin one byte
    /// further before the unit word.
    /// </summary>
    static int Shift(PersonRecordLayout? layout) =>
        (layout ?? PersonRecordLayout.Fm26).InternationalTrailingFfs
        - PersonRecordLayout.Fm26.InternationalTrailingFfs;

    /// <summary>The pinned bytes, by offset from the unit word, that a match
    /// requires.</summary>
    static readonly (int Off, byte Want)[] Pins =
    {
        (-47,3),(-43,1),(-38,3),(-37,1),(-32,3),(-31,1),(-26,3),(-42,0xFF),(-41,0xFF),
        (-36,0xFF),(-35,0xFF),(-30,0xFF),(-29,0xFF),(-52,0),
        (-46,0),(-45,0),(-44,0),(-40,0),(-39,0),(-34,0),(-33,0),(-28,0),(-27,0),(-22,0),(-19,0),
    };
    public static int PinCount => Pins.Length;
    public static int PinsMatched(MappedFile save, long p, PersonRecordLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        int shift = Shift(layout);
        int n = 0;
        // Counts matching pins instead of requiring all of them, so a near miss can be measured
        // against PinCount.
        foreach (var (off, want) in Pins) if (save[p + off - shift] == want) n++;
        return n;
    }
    public static IEnumerable<(int Off, byte Want, byte Got)> FailedPins(MappedFile save, long p, PersonRecordLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        int shift = Shift(layout);
        foreach (var (off, want) in Pins)
        {
            byte got = save[p + off - shift];
            // Reported offsets already include the layout shift.
            if (got != want) yield return (off - shift, want, got);
        }
    }

    /// <summary>The (unit, cap) at p when every pin matches and the pair is
    /// plausible.</summary>
    public static (int Unit, int Cap)? Matches(MappedFile save, long p, PersonRecordLayout? layout = null)
    {
        int shift = Shift(layout);
        foreach (var (off, want) in Pins)
            if (save[p + off - shift] != want) return null;
        ushort unit = save.U16(p), cap = save.U16(p + 2);
        // Unit 50 with cap 12 is accepted; cap 60 over unit 50, or a unit of 401, is not.
        return unit <= PlausibleCaps && cap <= unit ? (unit, cap) : null;
    }
}
