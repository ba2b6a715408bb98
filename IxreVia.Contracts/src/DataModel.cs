using System.Collections.Generic;

namespace IxreVia.Contracts;

public static class PairAverageColumns {
    /// <summary>
    /// Names of the player-config attributes the pair-average page derives —
    /// the shape <see cref="PairAverageSpec"/> compiles against.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        [
            "PairRoleFit",
            "PairEffectiveCa", "PeakPairEffectiveCa",
            "PairEffectiveCaIfFamiliar", "PeakPairEffectiveCaIfFamiliar",
            "RoleFitWithFamiliarity1", "RoleFitWithFamiliarity2",
            "PairRoleFitWithFamiliarity"
        ];
}

public static class TacticalFitColumns {
    /// <summary>
    /// Names of the pickable tactic-conformity pages — the tactic-page
    /// analog of <see cref="PairAverageColumns"/>.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        [
            "TacticalFitLow", "TacticalFitHigh",
            "TacticalFitAbility", "TacticalFitUnderstanding", "TacticalFitBuyIn",
            "TacticalFitNextMatch"
        ];
}

/// <summary>
/// Structured form of the pair-average page's scaled fetch columns: the
/// payload (<see cref="RoleFit"/> and/or <see cref="EffectiveCa"/>, each a
/// list of <see cref="AveragedColumn"/> entries) plus the optional entries to
/// compile against a familiarity-at-save vector.
/// </summary>
public sealed record PairAverageSpec(
    IReadOnlyList<AveragedColumn> RoleFit,
    IReadOnlyList<AveragedColumn> EffectiveCa,
    IReadOnlyList<AveragedColumn>? RoleFitWithFamiliarity = null,
    IReadOnlyList<AveragedColumn>? EffectiveCaIfFamiliar = null);

/// <summary>
/// One scaled value entry in a <see cref="PairAverageSpec"/>: a label from
/// the <see cref="PairAverageColumns"/> contract name, its scale
/// (default 1d), and — for a familiarity-dependent value
/// only — the familiarity-at-save label its match factor is multiplied by.
/// </summary>
public sealed record AveragedColumn(string Column, double Scale = 1.0, string? FamiliarityAt = null);

/// <summary>
/// A kept page of the player picker grid plus the unfiltered-or-filtered
/// total count.
/// </summary>
public sealed record PlayerPage(
    IReadOnlyList<PlayerRow> Rows,
    long TotalCount,
    int Skip,
    int Take);

/// <summary>
/// The column contract of the <c>player_projection</c> table, shared by every
/// SQL literal that reads it.
/// </summary>
public static class PlayerProjectionColumns {
    public const string Table = "player_projection";
    public const string UniqueId = "UniqueId";
    public const string Position = "Position";
    public const string FromAbility = "FromAbility";
    /// <summary>
    /// The C# names InputKey and Model differ from the stored column names, so SQL must use these
    /// values rather than the member names.
    /// </summary>
    public const string InputKey = "ProjectionInputKey";
    public const string Model = "ProjectionModel";
    public const string HeightCm = "HeightCm";
    public const string ToAbility = "ToAbility";

    /// <summary>
    /// Maps an attribute to its ceiling column, e.g. "Pace" becomes "MaxPace". The projection table
    /// needs one such column for every attribute passed to ValueExpression.
    /// </summary>
    public static string Max(string column) => "Max" + column;

    /// <summary>
    /// Builds SQL that moves an attribute from the player's value toward its projected maximum by
    /// t. For example, ValueExpression("Pace", "0.5") gives "(p.Pace + (j.MaxPace - p.Pace) *
    /// 0.5)", so 10 and 16 yield 13. A t of 0 keeps the player's value and 1 reaches the maximum.
    /// Every argument is spliced verbatim, so each must already be a valid SQL identifier, alias or
    /// expression.
    /// </summary>
    public static string ValueExpression(string attribute, string t,
        string players = "p", string projection = "j")
        => $"({players}.{attribute} + ({projection}.{Max(attribute)}"
            + $" - {players}.{attribute}) * {t})";
}

/// <summary>
/// Shape of one slot of the game's saved-tactic preference store — raw
/// stored indices, so the contract has no hard dependency on the game's
/// enum numbering.
/// </summary>
public sealed record SavedTacticSlotDto(
    int Slot,
    long InPossessionPosition,
    long InPossessionRole,
    long OutOfPossessionPosition,
    long OutOfPossessionRole,
    int OutOfPossessionSlot);

/// <summary>
/// One pickable choice offered in the tactic pages' second input: an index
/// and its display name.
/// </summary>
public sealed record SavedTacticChoice(int Index, string Name);
