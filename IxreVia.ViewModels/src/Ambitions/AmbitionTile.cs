namespace IxreVia.ViewModels.Ambitions;

/// <summary>One ribbon tile, arriving as the sentence the manager can argue with.
///
/// <para><b>Not a balance sheet.</b> <see cref="Sentence" /> is the headline (“The board
/// expects a league finish inside the top five.”); <see cref="Figure" /> and
/// <see cref="Of" /> are the evidence (“7th”, of the 10 sides). The words come
/// first; the number is there for when you want to check the argument.</para></summary>
public sealed record AmbitionTile(AmbitionState State, string Tag, string Sentence,
                                  string Figure, string Of, double Fill, string Detail)
{
    /// <summary>
    /// Uses the same AmbitionStates.Text call as Tooltip, so the badge and the hover always name
    /// the state in identical words.
    /// </summary>
    public string StateLabel => $"{AmbitionStates.Icon(State)} {AmbitionStates.Text(State)}";

    /// <summary>Tile hover: the <em>argument</em> plus the judgement, not a number
    /// restated for a manager who is already staring at two of them.</summary>
    public string Tooltip => $"{Sentence} — {AmbitionStates.Text(State)}: {Detail}";

    /// <summary>Progress hover: the number with its unit, when there is one.</summary>
    public string ProgressTip => Of.Length > 0
        ? $"{Sentence}: {Figure} {Of}"
        : $"{Sentence}: {Figure}";

    /// <summary>The tile's slot in the ribbon.</summary>
    public int Column { get; init; }
}
