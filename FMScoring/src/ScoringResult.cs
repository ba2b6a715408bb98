namespace FMScoring;

/// <summary>
/// What a run left behind: the database, how many players were scored, the profile, warnings and time taken.
/// </summary>
public sealed record ScoringResult(
	string DatabasePath,
	long PlayersScored,
	string ProfileId,
	IReadOnlyList<string> Warnings,
	TimeSpan Elapsed);
