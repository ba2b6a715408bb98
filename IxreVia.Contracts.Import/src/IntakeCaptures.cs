namespace IxreVia.Contracts.Import;

using System.Text.Json;
using System.Text.Json.Serialization;
using FMPlugin.Contracts;

/// <summary>
/// Where intake captures are filed: one folder, one file per career per intake year.
/// </summary>
public static class IntakeCaptures
{
	/// <summary>FmTools/intake-captures.</summary>
	public static string Folder => Path.Combine(FmToolsFolders.RootFolder, "intake-captures");

	public static string PathFor(uint careerId, int intakeYear) =>
		Path.Combine(Folder, $"{careerId}-{intakeYear}.json");

	/// <summary>
	/// Strings rather than DateTimes, so no file's LastWriteTime is read.
	/// </summary>
	public static string? NewestFor(uint careerId)
	{
		// A missing folder means no captures and returns null, rather than letting EnumerateFiles
		// throw.
		if (!Directory.Exists(Folder))
			return null;

		// Ordinal descending order puts the highest year first while years share a digit count:
		// "7-2031.json" before "7-2030.json".
		return Directory.EnumerateFiles(Folder, $"{careerId}-*.json")
						.OrderByDescending(path => path, StringComparer.Ordinal)
						.FirstOrDefault();
	}
}
