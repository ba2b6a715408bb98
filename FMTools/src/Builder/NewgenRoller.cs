using FMTools.Models;
using FMTools.Projection;

namespace FMTools.Builder;

/// <summary>
/// Rolls a generated youngster's attributes from the league's shape rather than by applying
/// a designed profile. The attributes are drawn as correlated components around the shape's
/// means, priced with <see cref="CaAttributeCostTable"/> and corrected against current
/// ability. The shape itself is <see cref="AttributeShapeModel"/>'s.
/// </summary>
public static class NewgenRoller
{
    /// <summary>
    /// How close the rolled profile's own valuation has to land to the record's actual
    /// current ability before it is accepted. A points figure needs this much room for the
    /// cost table's rounding.
    /// </summary>
    public const double PriceTolerance = 0.5;

    /// <summary>
    /// The value a pushed <see cref="FreeAttributes"/> entry is raised to if the roll left it
    /// below this.
    /// </summary>
    public const int FreeAttributeFloor = 15;

    /// <summary>
    /// The value an entry in <see cref="FreeAttributes"/> that is not pushed
    /// (<c>InjuryProneness</c>) is pulled back down to if the roll left it above this.
    /// </summary>
    public const int InjuryProneCap = 6;

    /// <summary>
    /// Passes of the correction loop before giving up. This guards against a body of
    /// attributes that cannot reach the target at all.
    /// </summary>
    private const int CorrectionPasses = 40;

    /// <summary>
    /// Whether <see cref="Roll"/> has a shape for this record: he has to be rated for some
    /// position, because those ratings are the anchors. A youngster with none has nothing
    /// to be rolled from.
    /// </summary>
    public static bool CanRoll(IReadOnlyList<int> positionRatings) =>
        AttributeShapeModel.DominantGroup(positionRatings) >= 0;

    /// <summary>
    /// Rolls a profile for the record described by <paramref name="request"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The record has no positional ratings, so there is no shape to take him from.
    /// </exception>
    public static NewgenRoll Roll(NewgenRollRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var dominantGroup = AttributeShapeModel.DominantGroup(request.PositionRatings);
        if (dominantGroup < 0)
        {
            throw new InvalidOperationException(
                "this record is not rated for any position, so there is no shape to roll him from.");
        }

        // Carrying a null position on would defer the failure to an opaque
        // ArgumentNullException - say what is actually missing.
        var position = PlayerBuildCatalog.Find(AttributeShapeModel.PositionTypeOf(dominantGroup))?.Position
            ?? throw new InvalidOperationException(
                $"no engine position for shape group '{AttributeShapeModel.Groups[dominantGroup]}'.");

        var notes = new List<string>();

        var shares = AttributeShapeModel.Shares(request.PositionRatings);
        // RolledCurrentAbility falls back to the recorded ability, and both are held in 1..200.
        var currentAbility = Math.Clamp(request.CurrentAbility, 1, 200);
        var rolledAbility = Math.Clamp(request.RolledCurrentAbility ?? currentAbility, 1, 200);

        // The same seed and the same request reproduce the same draw.
        var rng = new Random(request.Seed);

        var attributes = new int[54];
        for (var slot = 0; slot < attributes.Length; slot++)
        {
            // Slots the request does not supply become 0, which means unset. Entries past slot 53
            // are ignored.
            attributes[slot] = slot < request.Attributes.Count
                ? Math.Clamp(request.Attributes[slot], 0, 20)
                : 0;
        }

        // Which foot was called strong, so a swap can be undone at the end and the result
        // comes back with the feet where the caller had them.
        var strongOnLeft = attributes[24] >= attributes[25];
        // A tie counts as strong on the left, so equal feet are never swapped.
        if (!strongOnLeft)
        {
            (attributes[24], attributes[25]) = (attributes[25], attributes[24]);
        }

        var draw = AttributeShapeModel.Draw(dominantGroup, rng);
        var rolled = new int[attributes.Length];
        for (var slot = 0; slot < rolled.Length; slot++)
        {
            var mean = AttributeShapeModel.Mean(shares, slot, rolledAbility);
            // A slot that is 0 here stays 0, so it stays unset and is never priced or corrected.
            if (attributes[slot] <= 0 || mean <= 0)
            {
                // Nothing to be like it - unset in the record, or a measure with no
                // positional-trait analogue.
                rolled[slot] = attributes[slot];
                continue;
            }

            // Each slot is the shape's mean plus a scaled correlated draw. For example, mean 12.3,
            // spread 2 and draw 0.6 give 13.5, which rounds away from zero to 14 and is then held
            // in 1..20.
            var value = mean + (request.Spread * draw[slot]);
            rolled[slot] = (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 1, 20);
        }

        var spent = request.SpendFreeAttributes ? SpendFree(rolled) : 0;
        if (spent > 0)
        {
            notes.Add(
                $"{spent} attribute(s) current ability does not charge for were taken - Determination " +
                "and the rest sit under 0.07 in the cost fit, so they are the one part of him that is " +
                "genuinely free.");
        }

        // The target is what the record's own attributes are worth, shifted by the gap between
        // rolled and recorded ability. For example, if the record prices at 150, recorded ability
        // is 120 and rolled ability is 130, the target is 160.
        var target = Price(position, attributes)
            + (rolledAbility - currentAbility);
        // Correct moves the values in rolled directly and returns what is still left over.
        var drift = Correct(position, rolled, target, request.SpendFreeAttributes);

        notes.Add(
            $"Drawn from the {AttributeShapeModel.Groups[dominantGroup]} shape at current ability {rolledAbility}, " +
            $"spread {request.Spread:0.##}, across {AttributeShapeModel.ComponentCount(dominantGroup)} " +
            "correlated components.");
        if (rolledAbility != currentAbility)
        {
            notes.Add(
                $"Rolled at ability {rolledAbility} rather than his recorded {currentAbility}; " +
                "the profile is priced to match.");
        }

        if (Math.Abs(drift) > PriceTolerance)
        {
            notes.Add(
                $"The profile prices {drift:+0.0;-0.0} current-ability points away from his own, and " +
                "the correction ran out of attributes it could move to close it. Expect FM to rebalance " +
                "that much of him away.");
        }

        // The feet are swapped back here, so the caller's strong-foot side is kept.
        return new NewgenRoll
        {
            Attributes = ByColumnName(rolled, strongOnLeft),
            CurrentAbility = rolledAbility,
            Position = position,
            PriceDrift = drift,
            Notes = notes,
        };
    }

    /// <summary>
    /// Raises each pushed <see cref="FreeAttributes"/> entry to at least
    /// <see cref="FreeAttributeFloor"/> and caps the others at <see cref="InjuryProneCap"/>,
    /// skipping unset ones. Returns how many attributes were changed.
    /// </summary>
    private static int SpendFree(int[] rolled)
    {
        var spent = 0;
        foreach (var (name, push) in FreeAttributes)
        {
            var slot = Array.IndexOf(AttributeShapeModel.Slots, name);
            // A name absent from Slots, or a slot the record leaves unset, is left as it is.
            if (slot < 0 || rolled[slot] <= 0)
            {
                continue;
            }

            // Only changed values are counted. For example, Determination 9 becomes 15 and
            // InjuryProneness 11 becomes 6, while 17 and 4 are left alone.
            var targeted = push
                ? Math.Max(rolled[slot], FreeAttributeFloor)
                : Math.Min(rolled[slot], InjuryProneCap);
            if (targeted != rolled[slot])
            {
                rolled[slot] = targeted;
                spent++;
            }
        }

        return spent;
    }

    /// <summary>
    /// Moves whole attributes, one point at a time, until the profile's own valuation covers
    /// current ability again, returning the shortfall it could not close.
    /// </summary>
    /// <remarks>
    /// One point at a time because every attribute carries a weight on each position, so
    /// there is no single slider - a larger move on an ill-fit attribute buys less CA and
    /// more distortion. Candidates are taken in a per-profile shuffle, so the attribute
    /// that absorbs the correction varies between youths instead of lining a batch's
    /// outfield players up with the same number. <see cref="FreeAttributes"/> are skipped
    /// when they were what the roll was taken for. The loop either closes the target or
    /// returns the remaining shortfall.
    /// </remarks>
    private static double Correct(
        FMTools.Models.Position position,
        int[] rolled,
        double target,
        bool freeSpent)
    {
        var candidates = new List<(int Slot, AttributeType Attribute, double Cost)>();
        for (var slot = 0; slot < rolled.Length; slot++)
        {
            // Unset slots and names that are not an AttributeType can never be priced, so they are
            // not candidates.
            if (rolled[slot] <= 0
                || !Enum.TryParse<AttributeType>(AttributeShapeModel.Slots[slot], out var attribute))
            {
                continue;
            }

            // Only the attributes this roll pass actually took as free are skipped - not merely the
            // ones the table calls free. Otherwise they must be willing to move for the target to land.
            if (freeSpent && FreeAttributes.Any(f => f.Name == AttributeShapeModel.Slots[slot]))
            {
                continue;
            }

            var cost = CaAttributeCostTable.Cost(position, attribute);
            // Attributes costing 0.01 or less barely move the price, so they are left out.
            if (cost > 0.01)
            {
                candidates.Add((slot, attribute, cost));
            }
        }

        if (candidates.Count == 0)
        {
            // With nothing able to move, the raw shortfall is returned as it stands.
            return target - Price(position, rolled);
        }

        // Deterministic for a given profile, apart per profile - so a batch's outfield players do
        // not all acquire their correction on the same attribute.
        var shuffle = new Random(Fingerprint(rolled));
        // The seed is the fingerprint of the rolled values before any correction, so one profile
        // always gets the same candidate order.
        var order = candidates.OrderBy(_ => shuffle.Next()).ToArray();

        var drift = target - Price(position, rolled);
        // The loop is bounded both by the tolerance and by CorrectionPasses.
        for (var pass = 0; pass < CorrectionPasses && Math.Abs(drift) > PriceTolerance; pass++)
        {
            var moved = false;
            foreach (var (slot, attribute, cost) in order)
            {
                if (Math.Abs(drift) <= PriceTolerance)
                {
                    break;
                }

                // A single prohibitive attribute would overshoot the whole target - and
                // distort his shape to do it.
                if (cost > Math.Abs(drift) * 2)
                {
                    continue;
                }

                var step = Math.Sign(drift);
                var value = rolled[slot] + step;
                // A step that would leave the 1..20 range is skipped, not clamped, so the drift
                // bookkeeping stays exact.
                if (value is < 1 or > 20)
                {
                    continue;
                }

                rolled[slot] = value;
                // A positive drift means the profile is under target, so points go up. For
                // example, drift 3.2 with a cost of 0.9 leaves 2.3.
                drift -= step * cost;
                moved = true;
            }

            // Nothing can move (every remaining candidate is past the overshoot bar): more
            // passes would spin.
            if (!moved)
            {
                break;
            }
        }

        return drift;
    }

    /// <summary>
    /// Stable across runs, unlike <see cref="HashCode"/>, which is deliberately randomised.
    /// </summary>
    private static int Fingerprint(int[] values)
    {
        // FNV-1a 32-bit offset basis and prime.
        var hash = 2166136261u;
        foreach (var value in values)
        {
            hash = (hash ^ (uint)value) * 16777619u;
        }

        // The top bit is masked off so the seed is never negative.
        return (int)(hash & 0x7FFFFFFF);
    }

    /// <summary>
    /// The profile's own valuation: each set attribute's per-point CA cost times its value.
    /// </summary>
    private static double Price(FMTools.Models.Position position, int[] values)
    {
        var total = 0.0;
        for (var slot = 0; slot < values.Length; slot++)
        {
            if (values[slot] > 0
                && Enum.TryParse<AttributeType>(AttributeShapeModel.Slots[slot], out var attribute))
            {
                total += CaAttributeCostTable.Cost(position, attribute) * values[slot];
            }
        }

        return total;
    }

    private static Dictionary<string, int> ByColumnName(int[] rolled, bool strongOnLeft)
    {
        var named = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var slot = 0; slot < rolled.Length; slot++)
        {
            var name = slot switch
            {
                24 => strongOnLeft ? "LeftFoot" : "RightFoot",
                25 => strongOnLeft ? "RightFoot" : "LeftFoot",
                _ => AttributeShapeModel.Slots[slot],
            };
            // Slot names are assumed unique. A repeated name would overwrite the earlier value.
            named[name] = rolled[slot];
        }

        return named;
    }

    /// <summary>
    /// Push true raises an attribute to FreeAttributeFloor. Push false caps it at InjuryProneCap.
    /// </summary>
    private static readonly (string Name, bool Push)[] FreeAttributes =
    [
        ("Determination", true),
        ("Consistency", true),
        ("ImportantMatches", true),
        ("NaturalFitness", true),
        ("Versatility", true),
        ("InjuryProneness", false),
    ];
}
