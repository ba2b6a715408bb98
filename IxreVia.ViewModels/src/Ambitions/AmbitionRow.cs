using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>One card of the Team activity tab, already evaluated against the save. Pure data
/// shaping: everything the XAML needs, with no engine types left in it.</summary>
public sealed partial class AmbitionRow : ObservableObject
{
    /// <summary>
    /// Every value is copied here, so a changed verdict needs a new row. Only IsMenuOpen changes
    /// afterwards.
    /// </summary>
    public AmbitionRow(
        EvaluatedAmbition evaluated, ICommand remove, ICommand repeat, ICommand toggleMenu)
    {
        Id = evaluated.Ambition.Id;
        Group = AmbitionKinds.GroupOf(evaluated.Ambition.Kind);
        Sentence = evaluated.Sentence;
        Tag = evaluated.Tag;
        Source = evaluated.Source;
        State = evaluated.Verdict.State;
        Figure = evaluated.Verdict.Figure;
        Of = evaluated.Verdict.Of;
        Fill = evaluated.Verdict.Fill;
        Detail = evaluated.Verdict.Detail;
        // Only ambitions bound to a season can toggle, and only when their kind allows EverySeason
        // at all.
        CanRepeat = evaluated.Ambition.Period is AmbitionPeriod.ThisSeason or AmbitionPeriod.EverySeason
            && AmbitionKinds.PeriodsFor(evaluated.Ambition.Kind).Contains(AmbitionPeriod.EverySeason);
        // Names the period the toggle switches to, not the one now set.
        RepeatText = evaluated.Ambition.Period == AmbitionPeriod.EverySeason
            ? "This season only"
            : "Repeat every season";
        RemoveCommand = remove;
        RepeatCommand = repeat;
        ToggleMenuCommand = toggleMenu;
    }

    public string Id { get; }

    public AmbitionGroup Group { get; }

    // The per-group columns read these rather than re-deriving a group from a string the view
    // would have to compare spelled exactly like the C# enum's ToString().
    public bool IsTrophies => Group == AmbitionGroup.Trophies;

    public bool IsLeague => Group == AmbitionGroup.League;

    public bool IsMoney => Group == AmbitionGroup.Money;

    public bool IsSquad => Group == AmbitionGroup.Squad;

    public string Sentence { get; }

    public string Tag { get; }

    public string Source { get; }

    public AmbitionState State { get; }

    public string StateText => AmbitionStates.Text(State);

    public string StateIcon => AmbitionStates.Icon(State);

    /// <summary>
    /// Icon and word together, for example "▲ At risk".
    /// </summary>
    public string StateLabel => StateIcon + " " + StateText;

    public string Figure { get; }

    public string Of { get; }

    public double Fill { get; }

    public string Detail { get; }

    public bool IsCantTell => State == AmbitionState.CantTell;

    public bool IsMet => State == AmbitionState.Met;

    public bool IsMissed => State == AmbitionState.Missed;

    /// <summary>The progress bar only means something while the verdict is still judgeable. A
    /// single binary "fill" for <see cref="AmbitionState.CantTell"/> was what let an empty save
    /// render as an empty amber bar that read as failure.</summary>
    public bool HasBar => !IsMet && !IsMissed && !IsCantTell;

    /// <summary>The figure alone or against its limit, for example "-£2.4M" or "£6.2M of £6.0M".</summary>
    public string Progress => (Figure + " " + Of).Trim();

    /// <summary>One short line under the progress, never the engine's internal wording.</summary>
    public string Summary => IsMet ? "Achieved · " + Detail
        : IsMissed ? "Missed · " + Detail
        : Detail;

    public bool CanRepeat { get; }

    public string RepeatText { get; }

    /// <summary>
    /// Generates IsMenuOpen with change notification for the card's menu toggle.
    /// </summary>
    [ObservableProperty]
    private bool isMenuOpen;

    public ICommand RemoveCommand { get; }

    public ICommand RepeatCommand { get; }

    public ICommand ToggleMenuCommand { get; }
}
