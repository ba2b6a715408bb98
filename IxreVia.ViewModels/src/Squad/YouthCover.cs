namespace IxreVia.ViewModels.Squad;

/// <summary>
/// The selected window's youth cover, bucketed by where each prospect sits.
/// </summary>
public sealed record YouthCover(
  int OnLoan,
  int Available,
  string AvailableSide,
  int InSquad,
  int NoPlan);
