/*
 * Holds the swap pairs, the byte edits grouped by string key, and text lines.
 */
using System.Collections.Generic;

namespace FMDatabase.Save;

public sealed record PlayerSwapPlan(IReadOnlyList<(PlayerSwapSide A, PlayerSwapSide B)> Pairs,
	IReadOnlyDictionary<string, IReadOnlyList<SaveByteEdit>> Edits, IReadOnlyList<string> Lines);
