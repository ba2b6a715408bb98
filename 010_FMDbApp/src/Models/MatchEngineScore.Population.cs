namespace FMDbApp.Models;

public sealed partial record MatchEngineScore
{
	/// <summary>
	/// Whether the import's calibration pass wrote this score's population figures: efficiency, effective CA
	/// and the two percentiles. A player the pass never saw has none of them.
	/// </summary>
	public bool HasPopulationFigures =>
		Efficiency is not null || EffectiveCa is not null || AbilityPercentile is not null || EfficiencyPercentile is not null;
}
