using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxreVia.Contracts.Billing;

/// <summary>
/// A download pass: when it was purchased and the period in which it is valid.
/// </summary>
public sealed record PassDto(DateTime PurchasedUtc, DateTime StartsUtc, DateTime EndsUtc);

/// <summary>
/// Edition vocabulary: editions are "FM" followed by a two-digit number;
/// the current one is <see cref="First"/>.
/// </summary>
public static class PassEditions
{
	/// <summary>The current edition number.</summary>
	public const int First = 27;

	/// <summary>"FM27" → 27. Null for anything that is not an optional FM prefix followed by a number from 1 to 99.</summary>
	public static int? Number(string edition)
	{
		// Null input becomes empty, which fails the parse and yields null rather than throwing.
		var trimmed = (edition ?? "").Trim();
		// Only one prefix is removed, in any letter case.
		if (trimmed.StartsWith("FM", StringComparison.OrdinalIgnoreCase))
			trimmed = trimmed[2..];
		// NumberStyles.None rejects signs, separators and inner spaces, so "FM 27" and "+27" give
		// null, while leading zeros pass ("FM027" → 27).
		return int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is > 0 and < 100 ? n : null;
	}

	/// <summary>"fm27" → "FM27". Null when the edition cannot be parsed.</summary>
	public static string? Normalise(string edition) => Number(edition) is { } n ? Name(n) : null;

	/// <summary>
	/// Pads to two digits: 5 → "FM05".
	/// </summary>
	public static string Name(int number) => $"FM{number:00}";

	/// <summary>The current edition reads "FM26 &amp; FM27"; others their normalised name, or the input as given.</summary>
	public static string DisplayName(string edition) => Number(edition) == First ? $"{Name(First - 1)} & {Name(First)}" : Normalise(edition) ?? edition;

	/// <summary>True when at least one owned edition reaches the requested one.</summary>
	public static bool Covers(IEnumerable<string> owned, int edition) => owned.Any(name => Number(name) is { } n && n >= edition);
}
