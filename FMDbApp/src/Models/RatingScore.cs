namespace FMDbApp.Models;

/// <summary>
/// One score shown as a ring: its caption, value against its scale's maximum, the id picking it selects, whether
/// it is the selected one, and the short text inside the ring.
/// </summary>
public sealed record RatingScore(
	string Label,
	double Value,
	double Max,
	string? Id,
	bool IsSelected = false,
	string RingLabel = "");
