using FMTools.Builder;
using FMTools.MatchEngine;
using System.Reflection;

namespace IxreVia.Application.Players.Similarity;

/// <summary>
/// Static lookup tables built once when the type loads. Every per-player method works on spans of
/// SlotCount residuals and PositionCount ratings, laid out in the orders defined here.
/// </summary>
public static class PlayerShape
{
    /// <summary>
    /// The 54 slots are <see cref="AttributeShapeModel.Slots"/>, one to one and in order.
    /// </summary>
    public const int SlotCount = 54;

    public static IReadOnlyList<string> Slots => AttributeShapeModel.Slots;

    /// <summary>
    /// The row column read for each slot, in slot order. It equals Slots except that slot 24 reads
    /// LeftFoot and slot 25 reads RightFoot.
    /// </summary>
    public static IReadOnlyList<string> ReadColumns { get; }

    /// <summary>
    /// The 14 positional-competence ratings, in <c>PlayerPositions</c> bit order.
    /// </summary>
    public static IReadOnlyList<string> PositionColumns { get; } =
    [
        "PosGoalkeeper",
        "PosDefenderLeft",
        "PosDefenderCentre",
        "PosDefenderRight",
        "PosDefensiveMidfielder",
        "PosMidfielderLeft",
        "PosMidfielderCentre",
        "PosMidfielderRight",
        "PosAttackingMidfielderLeft",
        "PosAttackingMidfielderCentre",
        "PosAttackingMidfielderRight",
        "PosStriker",
        "PosWingBackLeft",
        "PosWingBackRight",
    ];

    /// <summary>
    /// There are fourteen ratings here, but the FMTools competence read takes one more; see
    /// ShareRatings.
    /// </summary>
    public static int PositionCount => PositionColumns.Count;

    /// <summary>
    /// The smallest spread a residual is divided by, so a tightly-rated attribute is not an
    /// infinitely strict target.
    /// </summary>
    public const double SigmaFloor = 0.5;

    /// <summary>
    /// A residual at or beyond this many sigmas is a notable feature of a player — a <i>signature
    /// strength</i> above it, a <i>signature weakness</i> below its negation.
    /// </summary>
    public const double NotableSigmas = 1.0;

    /// <summary>
    /// Caps on the lengths of the lists that Signature returns (strengths, weaknesses) and that
    /// Compare returns (shared strengths, shared weaknesses, differences).
    /// </summary>
    private const int SignatureStrengths = 6;
    private const int SignatureWeaknesses = 5;
    private const int SharedStrengths = 4;
    private const int SharedWeaknesses = 4;
    private const int Differences = 3;

    // The strong and weak foot slots are read from the LeftFoot / RightFoot columns; the residual
    // takes the greater of the two as the strong foot and the lower one as the weak foot.
    private static readonly int StrongFootSlot = 24;
    private static readonly int WeakFootSlot = 25;

    // Slots the shape index withholds from every comparison.
    private static readonly HashSet<string> HiddenSlots = new(StringComparer.Ordinal)
    {
        "Consistency",
        "ImportantMatches",
        "InjuryProneness",
        "Dirtiness",
        "Versatility",
        "StrongFoot",
        "WeakFoot",
    };

    // The goalkeeper group (0) drops the outfield-only slots; every other group drops the
    // goalkeeping slots.
    private static readonly HashSet<string> GoalkeepingSlots = new(StringComparer.Ordinal)
    {
        "Handling",
        "AerialReach",
        "CommandOfArea",
        "Communication",
        "Kicking",
        "Throwing",
        "OneOnOnes",
        "Reflexes",
        "Eccentricity",
        "RushingOutTendency",
        "PunchingTendency",
    };

    private static readonly HashSet<string> OutfieldOnlySlots = new(StringComparer.Ordinal)
    {
        "Crossing",
        "Dribbling",
        "Finishing",
        "Heading",
        "LongShots",
        "Marking",
        "Tackling",
        "Corners",
        "FreeKickTaking",
        "LongThrows",
        "PenaltyTaking",
        "OffTheBall",
    };

    // The FMTools position key of each shape position group.
    private static readonly string[] PositionKeyByGroup = { "GK", "FB", "CB", "DM", "CM", "W", "AM", "ST", "WB" };

    /// <summary>
    /// Static field initializers run before this body, whatever their place in the file, so the
    /// foot slots, the slot sets and _weightsByGame are already set here. A missing or non-int
    /// column throws from here, so the type fails on first use instead of on a row read.
    /// </summary>
    static PlayerShape()
    {
        ReadColumns = AttributeShapeModel.Slots
            .Select((slot, index) => index == StrongFootSlot ? "LeftFoot"
                                   : index == WeakFootSlot ? "RightFoot"
                                   : slot)
            .ToArray();

        // Lets match-engine rules be placed by attribute name.
        _slotIndexByName = new Dictionary<string, int>(SlotCount, StringComparer.Ordinal);
        for (var i = 0; i < SlotCount; i++) _slotIndexByName[AttributeShapeModel.Slots[i]] = i;

        // Each getter is bound to a delegate once, so reading a row does no reflection per value.
        SlotReaders = ReadColumns.Select(Reader).ToArray();
        PositionReaders = PositionColumns.Select(Reader).ToArray();

        // A slot is comparable for a group only if the group models it, it is not hidden, and it
        // fits the goalkeeper/outfield split. ComparableSlots hands out these arrays.
        ComparableByGroup = new bool[AttributeShapeModel.Groups.Length][];
        for (var g = 0; g < ComparableByGroup.Length; g++)
        {
            var mask = new bool[SlotCount];
            for (var s = 0; s < SlotCount; s++)
            {
                var slot = AttributeShapeModel.Slots[s];
                mask[s] = AttributeShapeModel.Models(g, s)
                    && !HiddenSlots.Contains(slot)
                    && (g == 0 ? !OutfieldOnlySlots.Contains(slot) : !GoalkeepingSlots.Contains(slot));
            }
            ComparableByGroup[g] = mask;
        }

        // cache one weight vector per (position key, game) for editions 26 and 27; every other
        // edition is served the edition 26 vectors.
        foreach (var gameIndex in new[] { 26, 27 })
        {
            var vectors = new Dictionary<string, float[]>(StringComparer.Ordinal);
            foreach (var profile in MatchEngineProfiles.For(gameIndex))
            {
                var weights = new float[SlotCount];
                // Two rules on the same slot add their weights. A slot that no rule names keeps
                // weight 0, which Distance skips.
                foreach (var rule in profile.Attributes)
                {
                    // a rule on anything but a shape slot is skipped
                    if (_slotIndexByName.TryGetValue(rule.Attribute, out var idx))
                        weights[idx] += (float)rule.Weight;
                }
                // A later profile with the same position key replaces the earlier vector.
                vectors[profile.PositionKey] = weights;
            }
            // Only 26 and 27 become keys, and MatchEngineWeights maps every edition to one of
            // them.
            _weightsByGame[gameIndex] = vectors;
        }
    }

    private static readonly Dictionary<string, int> _slotIndexByName;
    private static readonly Func<IxreVia.Contracts.PlayerRow, int>[] SlotReaders;
    private static readonly Func<IxreVia.Contracts.PlayerRow, int>[] PositionReaders;
    private static readonly bool[][] ComparableByGroup;
    private static readonly Dictionary<int, Dictionary<string, float[]>> _weightsByGame = new();

    /// <summary>
    /// Fails fast when the shape model names a column that PlayerRow lacks or that is not an int.
    /// </summary>
    private static Func<IxreVia.Contracts.PlayerRow, int> Reader(string column)
    {
        var property = typeof(IxreVia.Contracts.PlayerRow)
            .GetProperty(column, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new InvalidOperationException(
                $"Shape slot '{column}' has no column on {nameof(IxreVia.Contracts.PlayerRow)}. " +
                $"The shape model and the row have drifted apart.");
        if (property.PropertyType != typeof(int))
            throw new InvalidOperationException(
                $"Shape slot '{column}' is not an int column on {nameof(IxreVia.Contracts.PlayerRow)}.");

        // An open-instance delegate over the getter, called with the row as its only argument.
        return property.GetMethod!.CreateDelegate<Func<IxreVia.Contracts.PlayerRow, int>>();
    }

    /// <summary>
    /// Ratings in PositionColumns order, the layout that Residuals and DominantGroup expect.
    /// </summary>
    public static int[] Positions(IxreVia.Contracts.PlayerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var positions = new int[PositionCount];
        for (var i = 0; i < positions.Length; i++) positions[i] = PositionReaders[i](row);
        return positions;
    }

    /// <summary>
    /// Raw values in ReadColumns order: slot 24 holds LeftFoot and slot 25 RightFoot, not yet
    /// sorted into strong and weak.
    /// </summary>
    public static long[] Values(IxreVia.Contracts.PlayerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var values = new long[SlotCount];
        for (var i = 0; i < SlotCount; i++) values[i] = SlotReaders[i](row);
        return values;
    }

    /// <summary>
    /// The position group FMTools scores a competence profile against; `-1` when the profile has
    /// none.
    /// </summary>
    public static int DominantGroup(ReadOnlySpan<int> positions)
    {
        // FMTools's competence read takes fifteen position ratings — Goalkeeper, then a Sweeper
        // column that is left empty, then the remaining columns in order.
        return AttributeShapeModel.DominantGroup(ShareRatings(positions));
    }

    /// <summary>
    /// ratings[1] is the sweeper and stays 0; every later rating moves up one. For example,
    /// positions[1] (PosDefenderLeft) lands in ratings[2] and positions[13] in ratings[14]. This
    /// needs at least PositionCount positions.
    /// </summary>
    private static int[] ShareRatings(ReadOnlySpan<int> positions)
    {
        var ratings = new int[PositionCount + 1];
        ratings[0] = positions[0];
        for (var group = 1; group < PositionCount; group++)
            ratings[group + 1] = positions[group];
        return ratings;
    }

    /// <summary>
    /// Every slot's residual against the model for the player's dominant position group —
    /// <c>(ability − mean) / max(sigma, 0.5)</c>, signed. Filled only for slots with a positive
    /// value that the dominant group models; every other slot is left zero.
    /// <see cref="PlayerShape.Values"/> carries the raw attributes instead.
    ///
    /// <para>The foot slots take the greater of the two foot columns as the strong foot and the
    /// lower one as the weak foot.</para>
    /// </summary>
    /// <returns>The dominant group, or <c>-1</c> when the profile has none.</returns>
    public static int Residuals(ReadOnlySpan<long> values, ReadOnlySpan<int> positions, int currentAbility, Span<float> residuals)
    {
        if (values.Length != SlotCount || residuals.Length != SlotCount)
            throw new ArgumentException($"Expected {SlotCount} slots.");
        if (positions.Length != PositionCount)
            throw new ArgumentException($"Expected {PositionCount} positions.", nameof(positions));

        // Build reuses one buffer across rows. Without this clear, a skipped slot or an early -1
        // return would keep the previous player's residuals.
        residuals.Clear();

        var ratings = ShareRatings(positions);
        var shares = AttributeShapeModel.Shares(ratings);
        var dominant = AttributeShapeModel.DominantGroup(ratings);
        if (dominant < 0) return -1;

        for (var s = 0; s < SlotCount; s++)
        {
            // Left 8 and right 15 give a strong foot of 15 and a weak foot of 8, whichever column
            // held which.
            var value = s == StrongFootSlot ? Math.Max(values[StrongFootSlot], values[WeakFootSlot])
                      : s == WeakFootSlot ? Math.Min(values[StrongFootSlot], values[WeakFootSlot])
                      : values[s];

            // zero is not an ability; left at zero, a slot falls out of the comparison.
            if (value <= 0) continue;
            if (!AttributeShapeModel.Models(dominant, s)) continue;

            // The mean is taken from the blend of group shares and the player's current ability;
            // the spread comes from the dominant group alone.
            var mean = AttributeShapeModel.Mean(shares, s, currentAbility);
            // Example: a value of 14 against a mean of 12 with a sigma of 0.3 is floored to 0.5
            // and scores 4.0 instead of 6.67.
            var sigma = Math.Max(AttributeShapeModel.Sigma(dominant, s), SigmaFloor);
            residuals[s] = (float)((value - mean) / sigma);
        }

        return dominant;
    }

    /// <summary>
    /// Allocates fresh arrays. group receives -1 when no group dominates, and the residuals are
    /// then all zero.
    /// </summary>
    public static float[] Residuals(IxreVia.Contracts.PlayerRow row, int currentAbility, out int group)
    {
        var residuals = new float[SlotCount];
        group = Residuals(Values(row), Positions(row), currentAbility, residuals);
        return residuals;
    }

    /// <summary>
    /// The slots compared for the given position group; empty for an out-of-range group.
    /// </summary>
    public static ReadOnlySpan<bool> ComparableSlots(int group) =>
        group < 0 || group >= ComparableByGroup.Length
            ? ReadOnlySpan<bool>.Empty
            : ComparableByGroup[group];

    /// <summary>
    /// The match engine's weight for every slot of a position key, or null for a missing or
    /// unknown key. <see cref="MatchEngineProfiles"/> carries the values.
    /// </summary>
    /// <remarks>
    /// Edition 27 and later use the edition 27 vectors; every other edition uses edition 26's.
    /// </remarks>
    public static float[]? MatchEngineWeights(string positionKey, int gameEdition = 0) =>
        positionKey != null && _weightsByGame[gameEdition >= 27 ? 27 : 26].TryGetValue(positionKey, out var weights) ? weights : null;

    /// <summary>
    /// The FMTools position key a shape position group stands for. Null for an out-of-range group.
    /// </summary>
    public static string? PositionKeyOfGroup(int group) =>
        group >= 0 && group < PositionKeyByGroup.Length ? PositionKeyByGroup[group] : null;

    /// <summary>
    /// The identity of the FMTools match-engine model for the given game edition.
    /// </summary>
    public static string MatchEngineModel(int gameEdition = 0) =>
        MatchEngineProfiles.IdentityFor(gameEdition).Id;

    /// <summary>
    /// The weighted root-mean-square distance between two shapes over the given slots. Without
    /// weights every slot counts once; a slot with a non-positive weight is skipped.
    /// </summary>
    public static double Distance(
        ReadOnlySpan<float> a,
        ReadOnlySpan<float> b,
        ReadOnlySpan<bool> slots,
        ReadOnlySpan<float> weights = default)
    {
        // Example: deltas of 2 and 0 with weights 3 and 1 give sqrt((3·4 + 1·0) / 4) ≈ 1.73.
        // Dividing by the weight total keeps the result in sigmas whatever the scale of the
        // weights.
        double sum = 0, total = 0;
        // a, b and any weights must be at least slots.Length long.
        for (var s = 0; s < slots.Length; s++)
        {
            if (!slots[s]) continue;

            double w = weights.IsEmpty ? 1 : weights[s];
            if (w <= 0) continue;

            double delta = a[s] - b[s];
            sum += w * delta * delta;
            total += w;
        }

        // When no slot counts, the result is 0, the same as for two equal shapes.
        return total <= 0 ? 0 : Math.Sqrt(sum / total);
    }

    /// <summary>
    /// The cosine between two position profiles. Both are non-negative, so the result is 0..1;
    /// 0 when either profile is empty.
    /// </summary>
    public static double PositionalCosine(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        double dot = 0, na = 0, nb = 0;
        // When the lengths differ, only the common prefix is compared.
        for (var i = 0; i < a.Length && i < b.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }

        // Example: (20, 0) against (10, 10) gives 200 / (20 · 14.14) ≈ 0.71.
        return na <= 0 || nb <= 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    /// <summary>
    /// A player's signature over the given slots: the strongest residuals at or above
    /// <see cref="NotableSigmas"/> and the weakest at or below its negation.
    /// </summary>
    public static IxreVia.Contracts.Players.ShapeSignatureDto Signature(ReadOnlySpan<float> z, ReadOnlySpan<bool> slots)
    {
        var strengths = new List<IxreVia.Contracts.Players.AttributeResidualDto>();
        var weaknesses = new List<IxreVia.Contracts.Players.AttributeResidualDto>();

        for (var s = 0; s < slots.Length; s++)
        {
            if (!slots[s]) continue;

            // Values are rounded before sorting, so slots that are equal to two decimals keep slot
            // order, because OrderBy is stable.
            if (z[s] >= NotableSigmas) strengths.Add(new(Slots[s], Round(z[s])));
            else if (z[s] <= -NotableSigmas) weaknesses.Add(new(Slots[s], Round(z[s])));
        }

        return new(
            strengths.OrderByDescending(r => r.Sigmas).Take(SignatureStrengths).ToList(),
            weaknesses.OrderBy(r => r.Sigmas).Take(SignatureWeaknesses).ToList());
    }

    /// <summary>
    /// Two shapes compared: strengths both share, weaknesses both carry, and the slots that
    /// differ most.
    /// </summary>
    public static IxreVia.Contracts.Players.ShapeComparisonDto Compare(ReadOnlySpan<float> target, ReadOnlySpan<float> candidate, ReadOnlySpan<bool> slots)
    {
        var sharedStrengths = new List<IxreVia.Contracts.Players.AttributeResidualDto>();
        var sharedWeaknesses = new List<IxreVia.Contracts.Players.AttributeResidualDto>();
        var differences = new List<IxreVia.Contracts.Players.AttributeDifferenceDto>();

        for (var s = 0; s < slots.Length; s++)
        {
            if (!slots[s]) continue;

            var a = target[s];
            var b = candidate[s];

            var slot = Slots[s];

            // A shared strength is reported at the lower of the two residuals, and a shared
            // weakness at the less negative one: the level both players reach. For example, 2.4
            // and 1.3 share a strength of 1.3.
            if (a >= NotableSigmas && b >= NotableSigmas) sharedStrengths.Add(new(slot, Round(Math.Min(a, b))));
            else if (a <= -NotableSigmas && b <= -NotableSigmas) sharedWeaknesses.Add(new(slot, Round(Math.Max(a, b))));

            // every compared slot is a candidate difference; the largest gaps are kept
            differences.Add(new(slot, Round(a), Round(b)));
        }

        // A slot can appear both as shared and among the differences.
        return new(
            sharedStrengths.OrderByDescending(r => r.Sigmas).Take(SharedStrengths).ToList(),
            sharedWeaknesses.OrderBy(r => r.Sigmas).Take(SharedWeaknesses).ToList(),
            differences.OrderByDescending(d => Math.Abs(d.Delta)).Take(Differences).ToList());
    }

    /// <summary>
    /// Rounds a residual to two decimals.
    /// </summary>
    private static double Round(double sigmas) => Math.Round(sigmas, 2);
}
