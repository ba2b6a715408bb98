/*
 * Looks for a future transfer agreed for one person by scanning the bytes just after that person's
 * live record. A candidate deal needs zero words at +8, +12 and +16, a nonzero word at +20, a club
 * id at its start and a slotted agreed date in 1990–2100. After the first such deal, Contract
 * scans forward for a contract block whose written date precedes its expiry, then checks that the
 * block belongs to this person. The first candidate deal settles the result: if its contract is
 * missing or not owned, the read returns null without trying later offsets.
 */
using System;

namespace FMDatabase.Save;

public static class SaveFutureTransferReader
{
    public const int SearchStart = 100;
    public const int SearchEnd = 1000;
    public const int ContractSearch = 1600;
    public const int AgreedSlot = 36;
    public const int ContractExpirySlot = 8;
    public const int ContractStartSlot = 12;
    public const int TransferDateSlot = 27;

    public static SaveFutureTransfer? Read(
        MappedFile save,
        LiveRecord record,
        PersonIndexTable index,
        Func<uint, bool> isClub)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(isClub);
        if (record.Uid is not { } uid)
            return null;
        // Caps the scan so the Contract search, which reads up to ContractSearch plus about 30
        // bytes past a deal, stays inside the file; e.g. record at 5000 scans deals 5100..5999.
        var end = Math.Min(record.Offset + SearchEnd, save.Length - ContractSearch - 64);
        for (var deal = Math.Max(0, record.Offset + SearchStart); deal < end; deal++)
        {
            if (save.U32(deal + 8) != 0 || save.U32(deal + 12) != 0 || save.U32(deal + 16) != 0 || save.U32(deal + 20) == 0)
                continue;
            var from = save.U32(deal);
            if (from == 0 || !isClub(from))
                continue;
            if (FmDate.DecodeSlotted(save.U32(deal + AgreedSlot), 1990, 2100) is not { } agreed)
                continue;
            // The person's row index is passed one-based (RecIndex + 1) to the ownership check.
            if (Contract(save, deal, uid, record.RecIndex + 1, index) is not var (written, expires))
                return null;
            return new SaveFutureTransfer(uid, from, agreed, written, expires);
        }
        return null;
    }

    private static (DateOnly Written, DateOnly Expires)? Contract(
        MappedFile save,
        long deal,
        uint uid,
        uint rowIndex,
        PersonIndexTable index)
    {
        // Starts just past the agreed-date word, at deal + 40.
        for (var position = deal + AgreedSlot + 4; position < deal + ContractSearch; position++)
        {
            // A contract block opens with two all-ones words and has a fixed marker word at +12.
            if (save.U32(position) != uint.MaxValue || save.U32(position + 4) != uint.MaxValue || save.U32(position + 12) != 0x076C0001U)
                continue;
            if (FmDate.DecodeSlotted(save.U32(position + ContractExpirySlot), 2000, 2100) is not { } expires)
                continue;
            if (FmDate.DecodeSlotted(save.U32(position + TransferDateSlot), 2000, 2100) is not { } written || written >= expires)
                continue;
            // Only the first date-valid block is checked for ownership; if it belongs to someone
            // else the search stops with null.
            if (!AgreedImportanceReader.IsOwnedBy(save, position, uid, rowIndex, index))
                return null;
            return (written, expires);
        }
        return null;
    }
}
