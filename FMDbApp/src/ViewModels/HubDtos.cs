using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.ViewModels.Hub;
using FMDatabase.Save;
using FMDbApp.Controls;
using FMPlayerDb.Pages;
using Microsoft.Maui.Graphics;

namespace FMDbApp.ViewModels;

/// <summary>One row of a season leader board; the top entry is shown in gold.</summary>
public sealed record HubLeader(int Rank, string Name, string Figure, bool IsTop)
{
    public Color FigureColor => IsTop ? ThemeColors.Gold : ThemeColors.TextPrimary;
}

public sealed record HubLeaderBoard(string Title, IReadOnlyList<HubLeader> Leaders)
{
    public int Column { get; init; }
}

public sealed record HubSeason(
    string PositionText,
    string MovementText,
    Color MovementColor,
    IReadOnlyList<int> PositionHistory,
    int Teams,
    IReadOnlyList<HubResult> LastFive,
    string LastFivePoints,
    IReadOnlyList<HubCompetition> Competitions,
    IReadOnlyList<HubLeaderBoard> Leaders)
{
    /// <summary>False while there is no league position to show.</summary>
    public bool HasLeague => PositionText.Length > 0;

    public static HubSeason From(HolidayView view)
    {
        // Every text and list comes from the season summary; this method only adds colours and
        // display records.
        var summary = SeasonSummary.From(HolidayWorldDtoMapper.ToDto(view));
        return new HubSeason(
            summary.PositionText,
            summary.MovementText,
            summary.Movement >= 0 ? ThemeColors.Green : ThemeColors.DangerLight,
            summary.PositionHistory,
            summary.Teams,
            summary.LastFive.Select(r => new HubResult(r.Letter, r.Match)).ToList(),
            summary.LastFivePoints,
            summary.Competitions.Select(c => new HubCompetition(
                    c.Name, c.Status, c.Detail,
                    c.Standing switch
                    {
                        CompetitionStanding.Champions or CompetitionStanding.Through
                            => ThemeColors.Green,
                        CompetitionStanding.Out => ThemeColors.TextMuted,
                        _ => ThemeColors.TextPrimary,
                    }))
                .ToList(),
            summary.Leaders.Select(b => new HubLeaderBoard(
                    b.Title,
                    b.Leaders.Select(l => new HubLeader(l.Rank, l.Name, l.Figure, l.IsTop)).ToList())
                { Column = b.Column })
                .ToList());
    }

    /// <summary>Whether a holiday fixture was won, read from its score and note.
    /// Null when the outcome cannot be read. Delegates to the season summary's
    /// reading so the standings and the form strip can never disagree.</summary>
    internal static bool? Winner(HolidayFixture fixture) =>
        SeasonSummary.Winner(fixture.Score, fixture.Note);

    public static string Ordinal(int n) => SeasonSummary.Ordinal(n);
}

/// <summary>
/// A training department with its rank text and bar fill, and — when there
/// is one — its rank once the active targets count.
/// </summary>
public sealed record HubDepartment(string Name, string RankText, double Fill, Color Color)
{
    /// <summary>
    /// Width is kept between 0.02 and 1, so an empty department still shows a sliver and an
    /// overfull one stops at a full bar: Fill 0 gives 0.02, 1.3 gives 1.
    /// </summary>
    public Rect FillBounds => new(0, 0, Math.Clamp(Fill, 0.02, 1), 1);

    public double FillAfterTargets { get; init; }

    /// <summary>The rank text with the active targets counted, or "" when
    /// there is none.</summary>
    public string AfterTargetsText { get; init; } = "";

    public bool HasAfterTargets => AfterTargetsText.Length > 0;

    /// <summary>
    /// Unlike the main bar there is no minimum sliver, and the width is 0 whenever there is no
    /// after-targets text, whatever FillAfterTargets holds.
    /// </summary>
    public Rect AfterTargetsBounds => new(0, 0,
        Math.Clamp(HasAfterTargets ? FillAfterTargets : 0, 0, 1), 1);

    public string Tip => HasAfterTargets
        ? $"{Name}: {RankText} now, {AfterTargetsText} with your active targets"
        : $"{Name}: {RankText}";
}
