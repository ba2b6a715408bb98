using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Import
{
	/// <summary>Progress snapshot for an import stage, e.g.
	/// "Importing: 523,252/1,234,567 (42%) · 38.0s". Immutable.</summary>
	public sealed record ImportProgress(string Stage, long Done, long Total, TimeSpan Elapsed)
	{
		/// <summary>
		/// When Total is zero or negative the percentage is dropped, since 100.0 * Done / 0 would
		/// print Infinity or NaN. F0 rounds, so 523,252 of 1,234,567 shows 42%.
		/// </summary>
		public override string ToString()
			=> Total > 0
				? $"{Stage}: {Done:N0}/{Total:N0} ({100.0 * Done / Total:F0}%) · {Elapsed.TotalSeconds:F1}s"
				: $"{Stage}: {Done:N0} · {Elapsed.TotalSeconds:F1}s";
	}

	/// <summary>Outcome of an import: the database file's path, its
	/// version, how many player records it contains, how many were
	/// skipped or duplicated, how long the build took and the file's
	/// size in bytes.</summary>
	public sealed record ImportResult(
		string DatabasePath,
		string Version,
		long People,
		long Skipped,
		long DuplicateUids,
		TimeSpan Elapsed,
		long FileBytes,
		long NonPlayers = 0)
	{
	}
}
