namespace FMScoring;

/// <summary>Combined squad Fit &amp; Chemistry.</summary>
/// <param name="Group">Bucket score.</param>
/// <param name="Value">The raw value behind the bucket.</param>
/// <param name="Label">Word for the bucket.</param>
public readonly record struct SquadFitVerdict(int Group, int Value, SquadFitLabel Label);

/// <summary>
/// Inputs for rating a squad.
/// </summary>
/// <param name="HomeNationId">The nation of the squad's club.</param>
/// <param name="RegionOf">Nation id → region id.</param>
/// <param name="Likes">LIKES value of (a, b).</param>
/// <param name="Dislikes">DISLIKES value of (a, b).</param>
/// <param name="HomeLanguage">The club nation's language id, or null when unknown.</param>
/// <param name="SameLanguage">True when two squad members share a language.</param>
/// <param name="Proficiency">Language proficiency between two squad members.</param>
public sealed record SquadFitContext(
	int HomeNationId,
	Func<int, int> RegionOf,
	Func<uint, uint, int> Likes,
	Func<uint, uint, int> Dislikes,
	int? HomeLanguage = null,
	Func<SquadFitPerson, SquadFitPerson, bool>? SameLanguage = null,
	Func<SquadFitPerson, SquadFitPerson, int>? Proficiency = null);
