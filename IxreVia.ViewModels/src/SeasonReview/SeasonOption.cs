namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One season offered by the dropdown, labelled in the product's own terms.
/// </summary>
/// <param name="StartYear">The season's start year — matches the contract.</param>
/// <param name="Label">"2030-31"</param>
/// <param name="IsSelected">True for the season on screen now.</param>
public sealed record SeasonOption(int StartYear, string Label, bool IsSelected);
