namespace FMDatabase.Save;

/// <summary>
/// For example, a FlagByte of 0x03 has bit 0x02 set, so IsUnsackable is true.
/// </summary>
public sealed record UnsackableState(long FlagOffset, uint RowIndex, uint ManagerUid, byte FlagByte)
{
	/// <summary>
	/// Whether bit 1 (<c>0x02</c>) of the flag byte is set.
	/// </summary>
	public bool IsUnsackable => (FlagByte & 0x02) != 0;
}
