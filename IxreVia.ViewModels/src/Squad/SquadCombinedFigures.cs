using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// The at-a-glance figures for one squad player: in- and out-of-possession fit ratings,
/// the ability rings, contract years left and the playing-time status.
/// </summary>
public sealed record SquadCombinedFigures(
    double? InPossessionFit,
    double? OutOfPossessionFit,
    IReadOnlyList<SquadAbilityRing> Ability,
    double? ContractYears,
    string PlayingTime, bool IsRetraining = false)
{
    // Value comparison that also compares the ability rings element by element.
    public bool SameAs(SquadCombinedFigures? other) =>
        other is not null
        && InPossessionFit == other.InPossessionFit
        && OutOfPossessionFit == other.OutOfPossessionFit
        && ContractYears == other.ContractYears
        && PlayingTime == other.PlayingTime
        && IsRetraining == other.IsRetraining
        && Ability.SequenceEqual(other.Ability);

    /// <summary>Mean of the two fits, or whichever one is known.</summary>
    public double? AverageFit => InPossessionFit is double a && OutOfPossessionFit is double b
        ? Math.Round((a + b) / 2, 1)
        : InPossessionFit ?? OutOfPossessionFit;

    /// <summary>Tone for the contract figure: low under one year, mid under two,
    /// good otherwise.</summary>
    /// <summary>The figure a player is ranked by in a role: the fit of both phases, averaged.</summary>
    public double? Combined => AverageFit;

    public ScoreTone ContractTone => ContractYears is not double years ? ScoreTone.None
        : years < 1 ? ScoreTone.Low
        : years < 2 ? ScoreTone.Mid
        : ScoreTone.Good;

    /// <summary>How many of five bars the playing time fills; -1 for prospects.</summary>
    public int? PlayingTimeBars => PlayingTime switch
    {
        "Star Player" or "First Choice Goalkeeper" => 5,
        "Important Player" => 4,
        "Regular Starter" => 3,
        "Squad Player" => 2,
        "Emergency Backup" or "Fringe Player" or "Backup" => 1,
        "Not Needed" or "Not needed" => 0,
        "Future Prospect" or "Breakthrough Prospect" or "Youngster" => -1,
        _ => null,
    };
}
