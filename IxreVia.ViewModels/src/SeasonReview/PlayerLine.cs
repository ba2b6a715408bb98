/*
 * Turns one SeasonPlayerDto into a row of display-ready strings and tones for the squad list. From
 * does all the formatting: scaled ratings become two-decimal text, deltas get a sign, and any
 * missing value shows as "–". Tone choice is left to the SeasonReviewViewModel helpers. The
 * explicit constructor and Deconstruct share one parameter order, so the record behaves like a
 * positional one while its properties keep their own doc comments.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One player in the overview's per-club squad list — identity plus the season
/// numbers, rating and Effective CA shown for the player.
/// </summary>
public sealed record PlayerLine
{
    /// <summary>
    /// Copies every argument into its init property unchanged. EffectiveCaPeak falls back to "–"
    /// when a caller leaves it out.
    /// </summary>
    public PlayerLine(long UniqueId, string Name, int Age, string Position, string PlayedFor,
        string PlayedForDetail, bool IsOnLoan, int Appearances, int Minutes, int Goals,
        int Assists, string Rating, SeasonTone RatingTone, string VsLast, SeasonTone VsLastTone,
        string EffectiveCa, string EffectiveCaChange, SeasonTone EffectiveCaChangeTone,
        string EffectiveCaPeak = "–")
    {
        this.UniqueId = UniqueId;
        this.Name = Name;
        this.Age = Age;
        this.Position = Position;
        this.PlayedFor = PlayedFor;
        this.PlayedForDetail = PlayedForDetail;
        this.IsOnLoan = IsOnLoan;
        this.Appearances = Appearances;
        this.Minutes = Minutes;
        this.Goals = Goals;
        this.Assists = Assists;
        this.Rating = Rating;
        this.RatingTone = RatingTone;
        this.VsLast = VsLast;
        this.VsLastTone = VsLastTone;
        this.EffectiveCa = EffectiveCa;
        this.EffectiveCaChange = EffectiveCaChange;
        this.EffectiveCaChangeTone = EffectiveCaChangeTone;
        this.EffectiveCaPeak = EffectiveCaPeak;
    }

    public long UniqueId { get; init; }
    public string Name { get; init; }
    public int Age { get; init; }
    /// <summary>Position as the OV shows it.</summary>
    public string Position { get; init; }
    /// <summary>The row's "Played for" cell: the loan club when the row is a loanee, else
    /// the membership's level.</summary>
    public string PlayedFor { get; init; }
    /// <summary>The cell's sub-line — loan membership level when on loan, else "at the club".</summary>
    public string PlayedForDetail { get; init; }
    public bool IsOnLoan { get; init; }
    public int Appearances { get; init; }
    public int Minutes { get; init; }
    public int Goals { get; init; }
    public int Assists { get; init; }
    public string Rating { get; init; }
    public SeasonTone RatingTone { get; init; }
    public string VsLast { get; init; }
    public SeasonTone VsLastTone { get; init; }
    /// <summary>Effective CA now.</summary>
    public string EffectiveCa { get; init; }
    /// <summary>
    /// Signed text such as "+5", "−3" or "±0", or "–" when the DTO has no change.
    /// </summary>
    public string EffectiveCaChange { get; init; }
    public SeasonTone EffectiveCaChangeTone { get; init; }
    /// <summary>Max Effective CA reached.</summary>
    public string EffectiveCaPeak { get; init; }

    /// <summary>
    /// Ratings arrive as integers scaled by 100. For example, RatingX100 712 with
    /// PreviousRatingX100 690 gives Rating "7.12" and vsLast 22, shown as "+0.22". If either rating
    /// is null, vsLast is null and shows as "–".
    /// </summary>
    public static PlayerLine From(SeasonPlayerDto p)
    {
        // The pattern binds both values only when both are non-null, so a player with no earlier
        // season gets no delta rather than a delta from zero.
        int? vsLast = p.RatingX100 is { } now && p.PreviousRatingX100 is { } then
            ? now - then : null;
        int? caChange = p.EffectiveCaChange;

        // Argument order must match the constructor. PlayedFor prefers the loan club, then the
        // level, then an empty string. The detail concatenates Level even when it is null, which
        // yields just "on loan · ". Negative deltas use the "−" minus sign rather than a hyphen. A
        // zero rating delta prints "+0.00", while a zero CA change prints "±0".
        return new PlayerLine(
            p.UniqueId,
            p.Name,
            p.Age,
            p.Position,
            p.LoanClub ?? p.Level ?? string.Empty,
            p.LoanClub is null ? "at the club" : "on loan · " + p.Level,
            p.LoanClub is not null,
            p.Appearances,
            p.Minutes,
            p.Goals,
            p.Assists,
            p.RatingX100 is { } r ? (r / 100.0).ToString("0.00") : "–",
            SeasonReviewViewModel.RatingTone(p.RatingX100),
            vsLast is { } v ? (v >= 0 ? "+" : "−") + (Math.Abs(v) / 100.0).ToString("0.00") : "–",
            SeasonReviewViewModel.ChangeTone(vsLast),
            p.EffectiveCaNow?.ToString() ?? "–",
            caChange is { } c ? (c > 0 ? $"+{c}" : c < 0 ? $"−{-c}" : "±0") : "–",
            SeasonReviewViewModel.ChangeTone(caChange),
            p.EffectiveCaPeak?.ToString() ?? "–");
    }

    /// <summary>
    /// Emits the values in the constructor's parameter order, so deconstruction and positional
    /// patterns line up with construction. Reordering one without the other silently swaps values
    /// of the same type.
    /// </summary>
    public void Deconstruct(out long UniqueId, out string Name, out int Age, out string Position,
        out string PlayedFor, out string PlayedForDetail, out bool IsOnLoan, out int Appearances,
        out int Minutes, out int Goals, out int Assists, out string Rating, out SeasonTone RatingTone,
        out string VsLast, out SeasonTone VsLastTone, out string EffectiveCa,
        out string EffectiveCaChange, out SeasonTone EffectiveCaChangeTone, out string EffectiveCaPeak)
    {
        UniqueId = this.UniqueId;
        Name = this.Name;
        Age = this.Age;
        Position = this.Position;
        PlayedFor = this.PlayedFor;
        PlayedForDetail = this.PlayedForDetail;
        IsOnLoan = this.IsOnLoan;
        Appearances = this.Appearances;
        Minutes = this.Minutes;
        Goals = this.Goals;
        Assists = this.Assists;
        Rating = this.Rating;
        RatingTone = this.RatingTone;
        VsLast = this.VsLast;
        VsLastTone = this.VsLastTone;
        EffectiveCa = this.EffectiveCa;
        EffectiveCaChange = this.EffectiveCaChange;
        EffectiveCaChangeTone = this.EffectiveCaChangeTone;
        EffectiveCaPeak = this.EffectiveCaPeak;
    }
}
