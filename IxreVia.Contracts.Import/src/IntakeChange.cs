using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Import;

/// <summary>
/// One staged change to one proposed kid.
/// </summary>
public sealed record IntakeChange(
	int Slot,
	IReadOnlyList<IntakeChoice> Choices,
	DateTime MadeUtc,
	string Name,
	int BirthYear,
	int BirthDayOfYear,
	int CurrentAbility,
	int PotentialAbility,
	IReadOnlyList<int> Attributes,
	IReadOnlyList<int>? Personality = null,
	int? Determination = null,
	int? ImportantMatches = null,
	int? HeightCm = null,
	ulong? TraitMask = null,
	int? NationId = null,
	string SaveName = "",
	DateTime? AppliedUtc = null,
	uint? AppliedUid = null,
	IReadOnlyList<int>? Positions = null,
	IntakeRollRecipe? Roll = null,
	uint? ResolvedUid = null,
	int NationCode = 0,
	IntakeOriginal? Original = null,
	string? Legend = null,
	uint CareerId = 0
)
{
	/// <summary>
	/// The last space-separated token of <see cref="Legend"/>, or empty when there is no legend.
	/// </summary>
	[JsonIgnore]
	public string LegendPill =>
		string.IsNullOrWhiteSpace(Legend)
			? string.Empty
			: Legend is { } text && text.LastIndexOf(' ') is var space && space >= 0 ? text[(space + 1)..] : Legend;

	/// <summary>
	/// True when the save still knows what this kid was, so "Revert Edit" has something to do.
	/// </summary>
	[JsonIgnore]
	public bool HasOriginal => Original is not null;

	/// <summary>
	/// True when this row was built BY the roller rather than written by eye, so Reroll has
	/// something to derive from.
	/// </summary>
	[JsonIgnore]
	public bool CanRegenerate => Roll is not null;

	/// <summary>
	/// True only when at least one choice was recorded; an empty list still counts as a row but not
	/// as an edit.
	/// </summary>
	[JsonIgnore]
	public bool WasEdited => Choices.Count > 0;

	/// <summary>
	/// The resolved uid wins over the applied one. Null when neither is set.
	/// </summary>
	[JsonIgnore]
	public uint? Uid => ResolvedUid ?? AppliedUid;

	/// <summary>
	/// One-based and at least two digits: slot 0 gives "01", slot 9 gives "10", slot 99 gives
	/// "100".
	/// </summary>
	[JsonIgnore]
	public string Number => (Slot + 1).ToString("00");

	/// <summary>The row's headline: the name, or the slot number when there is none.</summary>
	[JsonIgnore]
	public string Who => Name.Length > 0 ? Name : "Candidate " + Number;

	/// <summary>What this row is a promise of, for the confirmation dialogue.</summary>
	[JsonIgnore]
	public string What => Choices.Count == 0 ? "an edit" : string.Join(", then ", Choices.Select(c => c.Summary));

	/// <summary>
	/// Keyed on the timestamp alone, so a row with an AppliedUid but no AppliedUtc still reads as
	/// staged.
	/// </summary>
	[JsonIgnore]
	public bool WasApplied => AppliedUtc is not null;
}
