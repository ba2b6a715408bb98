/*
 * Immutable record for one choice, with kind, summary, details and an optional legend.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

public sealed record IntakeChoice(string Kind, string Summary, IReadOnlyList<string> Details, string? Legend = null)
{
    /// <summary>
    /// The text form is only Summary.
    /// </summary>
    public override string ToString() => Summary;
}
