/*
 * Holds a team's key, club, row values and byte offsets, and works out slot offsets from those
 * offsets.
 */
using System.Collections.Generic;

namespace FMDatabase.Save;

public sealed record SaveTeamRecord(uint Key, uint Club, long CountAt, long Tail, long IdentityAt, IReadOnlyList<uint> Rows) {
	/// <summary>
	/// Rows are 4-byte slots that start two bytes past CountAt, so i=1 gives CountAt+6.
	/// </summary>
	public long RowAt(int i) {
		return CountAt + 2L + (4L * i);
	}

	/// <summary>
	/// The captain and vice-captain take the last two 4-byte slots before Tail.
	/// </summary>
	public long CaptainAt => Tail - 8L;

	public long ViceCaptainAt => Tail - 4L;
}
