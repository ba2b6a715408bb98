using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// One column of the roster grid, against the <see cref="PlayerRow"/> it renders.
/// </summary>
/// <param name="Property">The property compared by filters and used for sorting.</param>
/// <param name="Header">Short text shown in the grid header and column picker.</param>
/// <param name="Name">Display name shown elsewhere.</param>
/// <param name="Group">The group the column belongs to.</param>
/// <param name="Subgroup">The column picker's finer grouping.
/// Defaults to the <paramref name="Group"/>'s name, so only columns that need splitting say so.</param>
/// <param name="Explanation">One sentence of what the column means and where the number comes from.</param>
/// <param name="Position">The positional block this column is one face of, or <c>null</c> for a
/// column that reads the same whatever kind of player it is about.</param>
/// <param name="Label">Text for the picker, where <paramref name="Header"/> is too short.</param>
/// <param name="Key">The persisted name, where it can't be <paramref name="Property"/>.</param>
/// <param name="Internal">Not shown on the squad page's grid, but part of the catalogue.</param>
/// <param name="Reader">Extracts the raw value shown for a row, where it isn't
/// <c>typeof(<see cref="PlayerRow"/>).GetProperty(<paramref name="Property"/>).GetValue(row)</c> — which is what the grid
/// defaults to.</param>
/// <param name="PinnedGroup">A set of columns shown together from any group, under a name of its own.</param>
/// <param name="SubHeader">A narrower label than <see cref="Header"/>.</param>
public sealed record PlayerColumn(
	string Property,
	string Header,
	string Name,
	PlayerColumnGroup Group,
	PlayerColumnScale Scale = PlayerColumnScale.Attribute,
	bool VisibleByDefault = true,
	double Width = 95d,
	string? Subgroup = null,
	PlayerColumnPhase Phase = PlayerColumnPhase.Combined,
	string? Explanation = null,
	string? Position = null,
	string? Label = null,
	string? Key = null,
	bool Internal = false,
	Func<PlayerRow, object?>? Reader = null,
	string? PinnedGroup = null,
	string? SubHeader = null)
{
	/// <summary>The persisted name where it can't be <see cref="Property"/>; set on a copy for an added slot.</summary>
	public string? Key { get; set; } = Key;

	/// <summary>Whether the column shows until the user says otherwise; set on a copy for an added slot.</summary>
	public bool VisibleByDefault { get; set; } = VisibleByDefault;

	/// <summary>
	/// Only columns that set their own Subgroup are split. Every other column sits under its
	/// group's name.
	/// </summary>
	public string SubgroupName => Subgroup ?? PlayerColumns.GroupName(Group);

	/// <summary>
	/// <see cref="Label"/>, or <see cref="Name"/>: the column picker's caption.
	/// </summary>
	public string PickerLabel => Label ?? Name;

	/// <summary>
	/// The persisted name: <see cref="Key"/>, or else <see cref="Property"/>.
	/// </summary>
	public string VisibilityKey => Key ?? Property;

	/// <summary>
	/// The name a filter on this column goes by: <see cref="Name"/>.
	/// </summary>
	public string FilterName => Name;

	/// <summary><see cref="Name"/> with its meaning beside it where there is one.</summary>
	public string Tooltip => Explanation is { Length: > 0 } explanation ? Name + " — " + explanation : Name;

	/// <summary>
	/// The order of these checks decides the section. Internal beats Position, and Position beats
	/// the group. So an internal positional column lands in Internals, and a positional column
	/// never falls back to its group's section.
	/// </summary>
	public PlayerColumnSection Section => Internal
		? PlayerColumnSection.Internals
		: Position is not null
			? PlayerColumnSection.Position
			: PlayerColumns.SectionOf(Group);
}

/// <summary>
/// Groups a phase's columns under one name. The list is read-only, so holders cannot add or remove
/// columns through it.
/// </summary>
public sealed record PlayerColumnPhaseGroup(
	PlayerColumnPhase Phase,
	string Name,
	IReadOnlyList<PlayerColumn> Columns
);
