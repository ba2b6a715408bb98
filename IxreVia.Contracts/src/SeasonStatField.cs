namespace IxreVia.Contracts;

/// <summary>
/// Metadata for one per-season stat column. Several kinds of column are mixed
/// freely in any list of these. They are told apart by which of the optional
/// fields below are set, not by a separate type:
///   - a plain stored column has neither IsPercentile, Derived, nor Score set;
///   - a stored-column percentile has IsPercentile set, and its value is
///     bucketed into Places;
///   - a derived metric has Derived set.
/// Kept in this shared contracts project so that every side reads the same
/// column fields.
/// </summary>
/// <param name="Score">When set, this is a position-role score
/// (see <see cref="SeasonRoleScore"/>) rather than a plain stored column,
/// percentile, or derived metric.</param>
public sealed record SeasonStatField(
    string Name,
    string Label,
    string Title,
    string Group,
    int Scale = 1,
    bool SupportsPer90 = true,
    bool IsDetailLayer = false,
    bool IsGoalkeeping = false,
    bool VisibleByDefault = false,
    bool CoverageSensitive = false,
    SeasonDerivedSpec? Derived = null,
    bool IsPercentile = false,
    int? Places = null,
    bool LowerIsBetter = false,
    string? RanksField = null,
    SeasonRoleScore? Score = null,
    AtMcRecording AtMc = AtMcRecording.Kept)
{
    /// <summary>
    /// True only for a plain stored column: any one of Derived, IsPercentile or Score excludes it.
    /// Places, RanksField and the display flags play no part, so a column with Places set but not
    /// IsPercentile still counts as stored.
    /// </summary>
    public bool IsStored => this.Derived is null && !this.IsPercentile && this.Score is null;
}
