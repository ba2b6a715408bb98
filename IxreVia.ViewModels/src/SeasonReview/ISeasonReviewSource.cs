using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>Where the season review reads its seasons from; the host app implements it.</summary>
public interface ISeasonReviewSource
{
    /// <summary>The seasons that can be reviewed, by the year each began, newest first.</summary>
    Task<IReadOnlyList<int>> SeasonsAsync(CancellationToken ct = default);

    /// <summary>Everything the review shows for the season that began in <paramref name="startYear"/>.</summary>
    Task<SeasonReviewDto> ReadAsync(int startYear, CancellationToken ct = default);
}
