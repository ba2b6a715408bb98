namespace FMScoring;

/// <summary>The outcome of scoring one save.</summary>
/// <param name="DatabasePath">The database path, echoed back for the run summary.</param>
/// <param name="Scored">Rows scored.</param>
/// <param name="Squad">The hierarchy squad's size.</param>
/// <param name="Groups">The position groups in effect.</param>
/// <param name="ClubName">The team's name.</param>
/// <param name="Skipped">Why scoring stopped, or null.</param>
/// <param name="Elapsed">Time taken.</param>
public sealed record SquadFitResult(
    string DatabasePath, long Scored, int Squad, string Groups, string ClubName, string? Skipped, TimeSpan Elapsed);
