using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Application.Legends;
using IxreVia.Contracts;

namespace FMDbApp.ViewModels;

/// <summary>One candidate in the planner list. <see cref="Plan"/> is the
/// shared planner's own plan — this row never restates the placement it
/// carries. Figures carries the attribute figure convention as an instance
/// value.</summary>
public sealed partial class LegendRow(LegendPlan plan, DateOnly? saveDate,
                                      bool hasPortrait, ICommand open)
    : ObservableObject
{
    public LegendPlan Plan { get; } = plan;
    public ICommand OpenCommand { get; } = open;

    /// <summary>
    /// Starts selected only when the plan already has a placement.
    /// </summary>
    [ObservableProperty]
    public partial bool Selected { get; set; } = plan.Placement is not null;

    public string Name => Plan.Legend.Name;
    public string Where => Plan.Legend.FreeAgent ? "unattached" : Plan.Legend.HomeClub;
    public string Position => LegendProfile.PositionSummary(Plan.Legend.Positions);
    public string Nation => Plan.Legend.NationName ?? "";
    /// <summary>
    /// Fixed at construction, so a different save date needs a new row.
    /// </summary>
    public string Age { get; } = AgeText(plan.Legend, saveDate);

    /// <summary>
    /// Blank without a birth date or approximate age, or when the computed age is not positive.
    /// </summary>
    static string AgeText(LegendCandidate legend, DateOnly? saveDate) =>
        legend.DateOfBirth is null && legend.ApproximateAge is null
            ? "" : LegendProfile.ToRow(legend, saveDate).Age is var a && a > 0 ? a.ToString() : "";

    public FigureFormat Figures { get; init; } = FigureFormat.Full;

    /// <summary>
    /// Current then potential ability, each through Figures, joined as "x / y".
    /// </summary>
    public string Ability => !Figures.ShowsAbility ? "" :
        $"{Figures.Ability(Plan.Legend.CurrentAbility)} / {Figures.Ability(Plan.Legend.PotentialAbility)}";

    public bool CanPlace => Plan.Placement is not null;

    /// <summary>Resolved at construction.</summary>
    public bool HasPortrait { get; } = hasPortrait;
}
