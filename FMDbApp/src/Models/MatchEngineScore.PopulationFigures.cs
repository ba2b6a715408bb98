namespace FMDbApp.Models;

public sealed partial record MatchEngineScore
{
	/// <summary>
	/// Whether the import's calibration pass left any of his population figures: efficiency, effective CA or the
	/// percentiles. A player outside the imported population, or one read before that pass ran, has none.
	/// </summary>
	public bool HasPopulationFigures =>
		Efficiency is not null || EffectiveCa is not null || AbilityPercentile is not null || EfficiencyPercentile is not null;
}
