using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// One leg of a challenge: its label, flag and the competition cards it fields.
/// </summary>
public sealed class CompetitionLeg
{
    public CompetitionLeg(ChallengeLeg leg, IReadOnlyList<CompetitionCard> cards, double width)
    {
        Label = leg.Label;
        Flag = leg.Flag;
        Of = leg.Of;
        Cards = cards;
        Width = width;
    }

    public string Label { get; }
    public string Eyebrow => Label.ToUpperInvariant();
    public string Flag { get; }
    public string Of { get; }
    /// <summary>
    /// Of comes straight from the leg and must not be null. An empty string means there is nothing
    /// to show.
    /// </summary>
    public bool HasOf => Of.Length > 0;

    public IReadOnlyList<CompetitionCard> Cards { get; }

    /// <summary>
    /// How wide the band needs to be, so a single-competition leg is not
    /// padded out to the width of a two-card one.
    /// </summary>
    public double Width { get; }

    /// <summary>More than one card — boxed, with a count of those won.</summary>
    public bool IsBoxed => Cards.Count > 1;

    public bool IsBare => !IsBoxed;

    /// <summary>
    /// Whether the manager has won every competition this leg fields — the
    /// whole band lights up once it is done.
    /// </summary>
    public bool IsComplete => Cards.Count > 0 && Cards.All(static card => card.IsWon);

    /// <summary>
    /// An empty leg is never complete and reads "Pending", like a single unwon card. Only legs of
    /// two or more cards show a won count, such as "1 of 3".
    /// </summary>
    public string State => IsComplete
        ? "Complete"
        : Cards.Count > 1
            ? $"{Cards.Count(static card => card.IsWon)} of {Cards.Count}"
            : "Pending";
}
