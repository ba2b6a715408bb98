namespace IxreVia.ViewModels.Hub;

/// <summary>A result letter and the match it stands for.</summary>
public sealed record SeasonResult(string Letter, string Match);
