using System.Windows.Input;

namespace FMDbApp.Models;

/// <summary>
/// One cell of the score picker: a single ring, or a pair whose left ring is the in-possession half and right ring
/// the out-of-possession half of the same role.
/// </summary>
public sealed record ScorePickerCell(RatingScore Left, RatingScore? Right)
{
	/// <summary>The command a tapped ring raises with its score's id; the picker sets it.</summary>
	public ICommand? PickCommand { get; init; }

	public bool IsPair => Right is not null;

	/// <summary>The caption under a pair; a single ring carries its own.</summary>
	public string Label => Left.Label;
}
