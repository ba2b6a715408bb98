namespace IxreVia.Contracts.Import;

/// <summary>
/// What a career database build ended with: the file it stands in, the game database version and save
/// it was built from, whether it was built afresh, and a line saying what was done.
/// </summary>
public sealed record BuildOutcome(string DatabasePath, string Version, string SaveName, bool FullRebuild, string Summary);

/// <summary>One progress report of a build: the stage, what it is doing, and how far it is (0-1).</summary>
public sealed record BuildProgress(string Stage, string Detail, double Fraction);
