namespace FMTools.MatchEngine;

/// <summary>
/// One scoring rule resolved against a column layout: where its value sits, the curve it is scored on, and its
/// weight, alongside the rule it was compiled from.
/// </summary>
public sealed record CompiledAttributeRule(int ValueIndex, IAttributeCurve Curve, double Weight, AttributeScoringRule Rule)
{
    public string Attribute => Rule.Attribute;
}

/// <summary>
/// A profile in solver-ready form: rules resolved against a column layout, the weight sum computed once, and
/// an optional hard gate resolved to a value index. It still records the scoring it was compiled from.
/// </summary>
/// <remarks>
/// The curve is baked into a table so the scorer does not evaluate it again on every call.
/// </remarks>
public sealed class CompiledMatchEngineProfile
{
    // Attributes run 1-20, so a row is 21 entries: index 0 is a placeholder.
    internal const int CurveTableWidth = 21;

    /// <summary>
    /// Throws ArgumentException when the weights sum to zero or less, or when the required
    /// attribute names no rule. Both checks run only after the arrays are filled.
    /// </summary>
    public CompiledMatchEngineProfile(MatchEngineScoringProfile profile, IReadOnlyList<CompiledAttributeRule> rules)
    {
        Profile = profile;
        Rules = rules;
        TotalWeight = rules.Sum(rule => rule.Weight);

        // The scorer's per-record working form. They sit next to the rules rather than being derived from
        // them so the hot loop reads only what it needs and never reaches through the curve or the scoring
        // record.
        ValueIndexes = new int[rules.Count];
        Weights = new double[rules.Count];
        // One 21-entry row per rule, with entry 0 of each row left at zero. For example, rule 2 at
        // value 15 reads index 2 * 21 + 15 = 57.
        CurveTable = new double[rules.Count * CurveTableWidth];
        for (var ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
        {
            ValueIndexes[ruleIndex] = rules[ruleIndex].ValueIndex;
            Weights[ruleIndex] = rules[ruleIndex].Weight;
            for (var attribute = 1; attribute <= 20; attribute++)
                CurveTable[ruleIndex * CurveTableWidth + attribute] = rules[ruleIndex].Curve.Evaluate(attribute);
        }

        // A dead profile would rank every player as a tie.
        if (TotalWeight <= 0)
            throw new ArgumentException(
                $"Position profile '{profile.PositionKey}' has no positive weights, so every player would score the same.",
                nameof(rules));

        // A gated profile that refers to a missing column would silently report every player 'not scorable'.
        var required = profile.RequiredAttribute;
        // Matched by ordinal comparison. If the attribute has more than one rule, the first one's
        // column is used.
        RequiredValueIndex = required is null
            ? -1
            : (rules.FirstOrDefault(rule => string.Equals(rule.Attribute, required, StringComparison.Ordinal))
                ?? throw new ArgumentException(
                    $"Position profile '{profile.PositionKey}' requires '{required}' to be on record, " +
                    "but that attribute is not among its compiled rules.",
                    nameof(rules))).ValueIndex;
    }

    public MatchEngineScoringProfile Profile { get; }

    public string PositionKey => Profile.PositionKey;

    public string DisplayName => Profile.DisplayName;

    public IReadOnlyList<CompiledAttributeRule> Rules { get; }

    // The scorer's hot loop reads only the column index, the weight, and the curve value per rule. Everything
    // the other call sites need stays on the rule record, so these parallel arrays are the scorer's working
    // form rather than a second source of truth.
    internal int[] ValueIndexes { get; }

    internal double[] Weights { get; }

    internal double[] CurveTable { get; }

    public double TotalWeight { get; }

    /// <summary>
    /// Column index of the gating attribute, or <c>-1</c> when the profile is ungated. It is resolved once at
    /// compile time so the hot scoring loop pays an index lookup rather than an ordinal string comparison.
    /// </summary>
    public int RequiredValueIndex { get; }

    /// <summary>True when the subject clears the profile's hard gate. Ungated profiles are always scorable.</summary>
    public bool IsScorable(int[] values)
        => RequiredValueIndex < 0 || values[RequiredValueIndex] > 0;
}

/// <summary>
/// One attribute's share of a score, kept for the UI and for calibration review. This is derived output, not
/// a weight.
/// </summary>
/// <param name="Attribute">The attribute the contribution is from.</param>
/// <param name="Value">The value on record, the scale 1-20.</param>
/// <param name="CurveValue">The 0-1 curve evaluation behind the value.</param>
/// <param name="Weight">The profile's weight for the attribute.</param>
/// <param name="Contribution">How much this attribute added to the score, as a share of a 0-100 scale.</param>
/// <param name="Forgone">
/// The 0-100 points this attribute left unclaimed: the shortfall from the best attainable value, scaled by
/// the same weight as its contribution. Attribute gaps are additive, so a player's total forgone is exactly
/// this column's sum, and sorting by it gives a development plan.
/// </param>
public readonly record struct MatchEngineContribution(
    string Attribute,
    int Value,
    double CurveValue,
    double Weight,
    double Contribution,
    double Forgone);

/// <summary>
/// Scores a player's attribute values against a position's compiled profile.
/// </summary>
/// <remarks>
/// Only attributes on record count, and the score is normalised over their weight rather than the full
/// profile weight. See <see cref="MinimumCompleteness"/> for why.
/// </remarks>
public static class MatchEngineScorer
{
    /// <summary>
    /// The smallest share of the profile's total weight the recorded attributes must cover before a score is
    /// produced. Attributes can be hidden per player, so a score over too few of them says little.
    /// </summary>
    public const double MinimumCompleteness = 2.0 / 3.0;

    /// <summary>
    /// The 0-100 ability score for one record against one profile, or <c>null</c> when the record is gated
    /// out or cannot be scored because too little of the profile is on record.
    /// </summary>
    public static double? RawAbility(CompiledMatchEngineProfile profile, int[] values)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(values);
        // The gate also indexes into values, so values must reach every compiled ValueIndex or
        // this throws.
        if (!profile.IsScorable(values))
            return null;

        // Flat parallel arrays rather than a list of rule records: whatever this loop indirects through is
        // what scoring costs.
        var indexes = profile.ValueIndexes;
        var weights = profile.Weights;
        var curves = profile.CurveTable;
        var earned = 0.0;
        var available = 0.0;
        for (var rule = 0; rule < indexes.Length; rule++)
        {
            var value = values[indexes[rule]];

            // Zero or negative is not shown: the attribute was hidden for this player, not rated below one.
            if (value <= 0)
                continue;

            var weight = weights[rule];
            available += weight;
            // Values above 20 read the entry for 20. The lower clamp never fires, because
            // non-positive values were skipped above.
            earned += curves[rule * CompiledMatchEngineProfile.CurveTableWidth + Math.Clamp(value, 1, 20)] * weight;
        }

        // With a total weight of 9, the recorded attributes must carry at least 6, so 5.5 on
        // record gives null.
        if (available < profile.TotalWeight * MinimumCompleteness)
            return null;

        // Normalising over what is on record keeps hidden attributes from counting as zero. Earned
        // 4.2 over available 6 gives 70. The clamp holds the result in range if a curve leaves
        // 0-1.
        return Math.Clamp(100.0 * earned / available, 0, 100);
    }

    /// <summary>
    /// Every attribute's contribution to the score, largest first. Empty when the record cannot be scored.
    /// </summary>
    public static IReadOnlyList<MatchEngineContribution> Explain(CompiledMatchEngineProfile profile, int[] values)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(values);
        if (!profile.IsScorable(values))
            return [];

        var available = 0.0;
        foreach (var rule in profile.Rules)
        {
            if (values[rule.ValueIndex] > 0)
                available += rule.Weight;
        }

        // No completeness threshold applies here, so rows can come back for a record that
        // RawAbility scores as null.
        if (available <= 0)
            return [];

        var contributions = new List<MatchEngineContribution>(profile.Rules.Count);
        foreach (var rule in profile.Rules)
        {
            var value = values[rule.ValueIndex];

            // Zero or negative is not shown: the attribute was hidden for this player, not rated below one.
            if (value <= 0)
                continue;

            // Reads the curve directly rather than CurveTable.
            var curveValue = rule.Curve.Evaluate(Math.Clamp(value, 1, 20));
            // Contribution plus forgone always equals the share. Weight 3 of 6 available is a
            // share of 50, and a curve value of 0.8 splits it into 40 and 10.
            var share = 100.0 * rule.Weight / available;
            contributions.Add(new MatchEngineContribution(
                rule.Attribute,
                value,
                curveValue,
                rule.Weight,
                curveValue * share,
                (1.0 - curveValue) * share));
        }

        // Largest contribution first. List.Sort is not stable, so equal contributions have no
        // fixed order.
        contributions.Sort(static (a, b) => b.Contribution.CompareTo(a.Contribution));
        return contributions;
    }

    /// <summary>
    /// The 0-100 score points gained by raising one attribute by a single point, normalised over the weight
    /// on record. Zero when the record is gated out, the attribute is not in the profile, hidden, or already
    /// at 20.
    /// </summary>
    public static double MarginalGain(CompiledMatchEngineProfile profile, int[] values, string attribute)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(values);
        if (!profile.IsScorable(values))
            return 0;

        var available = 0.0;
        CompiledAttributeRule? target = null;
        // The loop does not stop at the target, because available needs every recorded rule. If
        // the attribute repeats, the last matching rule becomes the target.
        foreach (var rule in profile.Rules)
        {
            if (values[rule.ValueIndex] > 0)
                available += rule.Weight;

            // The attribute may be absent from the profile; the comparison alone decides it.
            if (string.Equals(rule.Attribute, attribute, StringComparison.Ordinal))
                target = rule;
        }

        if (target is null || available <= 0)
            return 0;

        var value = values[target.ValueIndex];
        if (value <= 0 || value >= 20)
            return 0;

        // A raise leaves available unchanged, since the value is already on record. A curve step
        // from 0.60 to 0.65 with weight 2 over 8 available gives 0.05 * 100 * 2 / 8 = 1.25.
        return (target.Curve.Evaluate(value + 1) - target.Curve.Evaluate(value)) * 100.0 * target.Weight / available;
    }
}
