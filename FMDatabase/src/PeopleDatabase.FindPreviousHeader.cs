namespace FMDatabase;

public sealed partial class PeopleDatabase
{
    /// <summary>
    ///     The person header that owns a UID slot: the nearest position before the slot, at most
    ///     <paramref name="maxBack" /> bytes back, whose word at +4 is the slot's row less one (the slot's
    ///     <see cref="UidSlot.IdA" /> counts rows from 1) and whose byte at +16, the technical region's
    ///     <see cref="PersonRecord.PersonTypeOffset" />, names a person type. The technical region starts
    ///     62 bytes after it, so the header must lie more than 62 bytes before the slot.
    /// </summary>
    private int? FindPreviousHeader(in UidSlot slot, int maxBack)
    {
        if (slot.IdA == 0)
        {
            return null;
        }

        var row = slot.IdA - 1;
        var typeAt = 62 + PersonRecord.PersonTypeOffset;
        var lowest = Math.Max(0, slot.HeaderOffset - maxBack);
        for (var h = slot.HeaderOffset - 63; h >= lowest; h--)
        {
            if (h + 8 > _data.Length)
            {
                continue;
            }

            if (_data.U32(h + 4) == row
                && (PersonRecord.PersonType)_data[h + typeAt] is >= PersonRecord.PersonType.NonPlayer and <= PersonRecord.PersonType.Official)
            {
                return h;
            }
        }

        return null;
    }
}
