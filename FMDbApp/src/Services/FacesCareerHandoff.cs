using System.Globalization;
using System.Text.Json;
using FMPlayerDb;
using FMPlugin.Contracts;

namespace FMDbApp.Services;

/// <summary>
/// The hand-off folder the faces app's tray reads: one folder per career holding a copy of its database and what that
/// copy is, and one presence file per running instance saying which career it shows. The tray is installed when its
/// folder exists; without it nothing is written.
/// </summary>
public static class FacesCareerHandoff
{
	/// <summary>How often a running instance refreshes its presence file.</summary>
	public static readonly TimeSpan HeartbeatPeriod = TimeSpan.FromSeconds(30);

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

	/// <summary>The tray's hand-off folder in the tools folder.</summary>
	public static string Folder => Path.Combine(FmToolsFolders.RootFolder, "faces-tray");

	private static string WatchingPath => Path.Combine(Folder, $"watching-{Environment.ProcessId}.json");

	private static string CareerFolder(uint careerId) => Path.Combine(Folder, "careers", careerId.ToString(CultureInfo.InvariantCulture));

	public static bool TrayInstalled() => Directory.Exists(Folder);

	/// <summary>This instance's presence: the career it reads and what it is doing, stamped when written.</summary>
	public sealed record Watching(uint CareerId, DateOnly? SaveGameDate, bool WatchesSaves, bool Importing, DateTime BeatUtc, bool HandingOff);

	/// <summary>A career handed to the tray: which save date the copy holds, and when that save was written.</summary>
	public sealed record Published(uint CareerId, string SaveName, DateOnly SaveGameDate, DateTime SaveWrittenUtc, string DatabaseFile, DateTime PublishedUtc);

	public static void WriteWatching(Watching watching)
	{
		var temp = WatchingPath + ".tmp";
		File.WriteAllText(temp, JsonSerializer.Serialize(watching, Json));
		File.Move(temp, WatchingPath, overwrite: true);
	}

	public static void ClearWatching()
	{
		try { File.Delete(WatchingPath); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	/// <summary>The career as last handed over, or null when it never was or its record is unreadable.</summary>
	public static Published? Read(uint careerId)
	{
		var path = Path.Combine(CareerFolder(careerId), "career.json");
		try { return File.Exists(path) ? JsonSerializer.Deserialize<Published>(File.ReadAllText(path), Json) : null; }
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>
	/// Copies the career database into the tray folder and records what it holds. The copy lands under a temporary
	/// name first, so the tray never opens half a file.
	/// </summary>
	public static Published Publish(string databasePath, DateTime saveWrittenUtc)
	{
		var meta = DesktopCareerFiles.ReadMeta(databasePath);
		if (!uint.TryParse(meta.GetValueOrDefault("SaveCareerId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var careerId) || careerId == 0)
			throw new InvalidOperationException("The career database names no career.");
		if (!DateOnly.TryParse(meta.GetValueOrDefault("SaveGameDate"), CultureInfo.InvariantCulture, out var gameDate))
			throw new InvalidOperationException("The career database has no save date.");

		var folder = CareerFolder(careerId);
		Directory.CreateDirectory(folder);
		var target = Path.Combine(folder, "career.duckdb");
		File.Copy(databasePath, target + ".tmp", overwrite: true);
		File.Move(target + ".tmp", target, overwrite: true);

		var published = new Published(careerId, meta.GetValueOrDefault("SaveName") ?? "", gameDate, saveWrittenUtc, target, DateTime.UtcNow);
		File.WriteAllText(Path.Combine(folder, "career.json"), JsonSerializer.Serialize(published, Json));
		return published;
	}
}
