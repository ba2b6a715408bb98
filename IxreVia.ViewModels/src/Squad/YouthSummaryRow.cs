namespace IxreVia.ViewModels.Squad;

/// <summary>One row of the <c>[Y]</c> mode's summary table.</summary>
/// <param name="UniqueId">The prospect's CA unique id.</param>
/// <param name="Name">Their name, or a placeholder before one arrives.</param>
/// <param name="Slots">Every slot shape they fill, comma-separated.</param>
/// <param name="Age">Their age in whole years.</param>
/// <param name="Position">The position their detail row printed.</param>
/// <param name="Status"><c>loan (Club)</c>, <c>transfer (Club)</c>, or <c>transfer (Free)</c>.</param>
/// <param name="Placement">Whether they are in the selected formation, and the slot if so.</param>
/// <param name="Tip">The hover tooltip: every placement there is to find.</param>
public sealed record YouthSummaryRow(
  long UniqueId,
  string Name,
  string Slots,
  int Age,
  string Position,
  string Status,
  YouthPlacement Placement,
  string Tip);
