/*
 * Builds an attribute vector for an existing player that reaches a requested role score and CA
 * price. Solve first bisects one shared role level so the tiered score meets the target while
 * background attributes sit at the minimum level. It then compares the prices at background 6 and
 * 20 to choose a branch: bisect the background level, or move the role level up or down and set a
 * status. Build turns a (level, background) pair into attributes by copying the baseline, filling
 * each tier through Fill and applying request floors. Split and Scatter run once per Solve and are
 * reused by every Build call.
 */
using FMTools.Projection;
using FMTools.Suitability;

namespace FMTools.Builder;

/// <summary>
/// Skládá vektor atributů existujícího hráče tak, aby dosáhl cílového role skóre
/// a cílové ceny CA — mature reroll/promo, ne Newgen intake.
///
/// Hodnoty se dělí podle tieru (Primary 1.0 / Secondary 0.86 / Tertiary 0.74);
/// atributy bez investice zůstanou na baseline. Background úroveň se hledá
/// v intervalu 6–20 s floorem <c>3</c>; lower bounds z requestu se aplikují nakonec.
/// </summary>
public sealed class MatureVectorSolver
{
    public const double SecondaryRatio = 0.86d;
    public const double TertiaryRatio = 0.74d;
    public const int MinimumBackgroundLevel = 6;
    public const int BackgroundAttributeFloor = 3;
    /// <summary>
    /// Slack in price units before the target price counts as outside what background 6 or 20 can
    /// reach.
    /// </summary>
    private const double PriceTolerance = 3d;
    public const double DefaultSpread = 1.0d;
    /// <summary>
    /// Half-width of the uniform offset given to attributes the shape model does not cover, before
    /// scaling by Spread.
    /// </summary>
    private const double FallbackJitter = 2.0d;
    /// <summary>
    /// Sixty halvings shrink a range of about 26 far below one integer step, so the result depends
    /// on the evaluated function rather than on rounding of the search.
    /// </summary>
    private const int BisectionSteps = 60;
    /// <summary>
    /// About 27.03, the level at which tertiary values reach 20; primary and secondary values are
    /// capped at 20 before that, so every tier can saturate within the search range.
    /// </summary>
    private static readonly double MaximumRoleLevel = 20d / TertiaryRatio;

    public MatureVectorSolution Solve(MatureVectorRequest request)
    {
        var profile = request.Profile ?? SuitabilityScoringProfile.Baseline;
        var members = Split(request.Tiers, request.Baseline);
        var scatter = Scatter(request, members);

        // The role level is searched with background held at the minimum, so the score target is
        // met before price is considered.
        var targetRole = Math.Clamp(request.TargetRoleScore20, 1, 20);
        var level = Bisect(1d, MaximumRoleLevel,
            candidate => request.Tiers.Score20(Build(request, members, scatter, candidate, MinimumBackgroundLevel), profile),
            targetRole);

        // These two prices bound what background alone can reach at this role level; the branches
        // below depend on where TargetPrice falls against them, allowing for PriceTolerance.
        var priceAtMinimumBackground = CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, level, MinimumBackgroundLevel));
        var priceAtMaximumBackground = CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, level, 20));
        double background;
        var status = MatureSolveStatus.Solved;
        if (request.TargetPrice > priceAtMaximumBackground + PriceTolerance)
        {
            background = 20;
            // Background is already at 20 and the price is still too low, so the role level is
            // raised above the score solution and the score overshoots its target.
            level = Bisect(level, MaximumRoleLevel,
                candidate => CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, candidate, 20)),
                request.TargetPrice);
            // If even the highest level misses the price by more than the tolerance, the best
            // level is kept and the status is AbilityTooHigh.
            if (CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, level, 20)) < request.TargetPrice - PriceTolerance)
                status = MatureSolveStatus.AbilityTooHigh;
        }
        else if (request.TargetPrice < priceAtMinimumBackground - PriceTolerance)
        {
            background = MinimumBackgroundLevel;
            // The price is too high even at background 6, so the level is lowered below the score
            // solution; the status here is AbilityTooLow whether or not the price is then met.
            level = Bisect(1d, level,
                candidate => CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, candidate, MinimumBackgroundLevel)),
                request.TargetPrice);
            status = MatureSolveStatus.AbilityTooLow;
        }
        else background = Bisect(MinimumBackgroundLevel, 20,
            candidate => CaAbilityCalculator.Price(request.Position, Build(request, members, scatter, level, candidate)),
            request.TargetPrice);

        // The final vector is rebuilt and rescored, so the returned score and price are those
        // actually reached rather than the bisection targets.
        var final = Build(request, members, scatter, level, background);
        return new MatureVectorSolution(
            final,
            request.Tiers.Score20(final, profile),
            CaAbilityCalculator.Price(request.Position, final),
            request.TargetPrice,
            Math.Min(20d, level),
            Math.Min(20d, level * SecondaryRatio),
            Math.Min(20d, level * TertiaryRatio),
            background,
            status);
    }

    /// <summary>
    /// Keeps only attributes with a positive baseline value that develop; all others keep their
    /// baseline in every Build. Sorting by enum value fixes member order, and with it the order of
    /// random draws in Scatter.
    /// </summary>
    private static Dictionary<RoleTier, AttributeType[]> Split(
        RoleAttributeTiers tiers,
        IReadOnlyDictionary<AttributeType, int> baseline)
    {
        var split = new Dictionary<RoleTier, AttributeType[]>();
        foreach (var tier in Enum.GetValues<RoleTier>())
        {
            split[tier] = baseline
                .Where(pair => pair.Value > 0
                    && tiers.Of(pair.Key) == tier
                    && AttributeGrowth.Develops(pair.Key))
                .Select(pair => pair.Key)
                .OrderBy(attribute => attribute)
                .ToArray();
        }

        return split;
    }

    private static Dictionary<AttributeType, double> Scatter(MatureVectorRequest request,
        Dictionary<RoleTier, AttributeType[]> members)
    {
        var scatter = new Dictionary<AttributeType, double>();
        // Without a seed, or with a non-positive spread, the scatter is empty and each member is
        // wanted exactly at its tier level.
        if (request.Seed is not { } seed || request.Spread <= 0)
            return scatter;
        var random = new Random(seed);
        var group = AttributeShapeModel.GroupOf(request.Position);
        var drawn = AttributeShapeModel.Draw(group, random);
        // Drawn values map to attributes by slot name; slots the group does not model, or whose
        // name is not an AttributeType, are skipped.
        var fitted = new Dictionary<AttributeType, double>();
        for (var i = 0; i < drawn.Length; i++)
            if (AttributeShapeModel.Models(group, i)
                && Enum.TryParse(AttributeShapeModel.Slots[i], out AttributeType a))
                fitted[a] = drawn[i];
        foreach (var tier in Enum.GetValues<RoleTier>())
        {
            var names = members[tier];
            if (names.Length == 0)
                continue;
            var values = names.Select(attribute =>
                fitted.TryGetValue(attribute, out var f)
                    ? f * request.Spread
                    : (random.NextDouble() * 2d - 1d) * FallbackJitter * request.Spread).ToArray();
            // Subtracting the tier mean makes the offsets sum to zero, so wanted values still
            // average the tier level that Fill uses for its total; for example, offsets 1, 2 and 3
            // become -1, 0 and 1.
            var mean = values.Average();
            for (var i = 0; i < names.Length; i++)
                scatter[names[i]] = values[i] - mean;
        }

        return scatter;
    }

    private static Dictionary<AttributeType, int> Build(
        MatureVectorRequest request,
        Dictionary<RoleTier, AttributeType[]> members,
        Dictionary<AttributeType, double> scatter,
        double level,
        double background)
    {
        // Each candidate starts from a fresh copy of the baseline, so bisection steps do not
        // affect one another.
        var attributes = new Dictionary<AttributeType, int>();
        foreach (var (attribute, value) in request.Baseline)
            attributes[attribute] = value;

        Fill(attributes, request, scatter, members[RoleTier.Primary], Math.Min(20d, level));
        Fill(attributes, request, scatter, members[RoleTier.Secondary], Math.Min(20d, level * SecondaryRatio));
        Fill(attributes, request, scatter, members[RoleTier.Tertiary], Math.Min(20d, level * TertiaryRatio));
        Fill(attributes, request, scatter, members[RoleTier.Background], background,
            BackgroundAttributeFloor);

        // Lower bound odehraného/intrinzického atributu je exaktní fakt.
        foreach (var (attribute, floor) in request.Floors)
            if (attributes.TryGetValue(attribute, out var value) && value > 0)
                attributes[attribute] = Math.Clamp(Math.Max(value, floor), 1, 20);
        return attributes;
    }

    private static void Fill(Dictionary<AttributeType, int> attributes, MatureVectorRequest request,
        Dictionary<AttributeType, double> scatter, AttributeType[] members, double level,
        int floor = 1)
    {
        if (members.Length == 0)
            return;
        var clampedLevel = Math.Clamp(level, 1, 20);
        // The tier total is fixed at round(level × count), clamped to what the floor and 20 allow;
        // for example, three members at level 12.4 give 37.
        var target = (int)Math.Round(clampedLevel * members.Length, MidpointRounding.AwayFromZero);
        target = Math.Clamp(target, members.Length * floor, members.Length * 20);
        var wanted = members.ToDictionary(
            attribute => attribute,
            attribute => Math.Clamp(clampedLevel + scatter.GetValueOrDefault(attribute), floor, 20));
        var total = 0;
        foreach (var attribute in members)
        {
            // Each value starts at the floor of its wanted value, and the remainder up to the
            // target total is spread out below.
            var value = Math.Clamp((int)Math.Floor(wanted[attribute]), floor, 20);
            attributes[attribute] = value;
            total += value;
        }

        // Attributes with the largest fractional part move first, then cheaper CA cost for the
        // position, then enum order; with no scatter, 12.4 for three members starts at 36 and the
        // cheapest is raised to 13.
        var order = members
            .OrderByDescending(a => wanted[a] - Math.Floor(wanted[a]))
            .ThenBy(a => CaAttributeCostTable.Cost(request.Position, a))
            .ThenBy(a => a)
            .ToArray();
        // Each pass moves every attribute at most one step; lowering walks the order in reverse so
        // large-fraction attributes drop last, and twenty passes stop the loop when bounds block
        // progress.
        for (var pass = 0; pass < 20 && total != target; pass++)
        {
            var sequence = total < target ? order : Enumerable.Reverse(order);
            foreach (var attribute in sequence)
            {
                if (total == target)
                    break;
                var direction = total < target ? 1 : -1;
                var candidate = attributes[attribute] + direction;
                if (candidate < floor || candidate > 20)
                    continue;
                attributes[attribute] = candidate;
                total += direction;
            }
        }
    }

    /// <summary>
    /// Assumes evaluate does not decrease and converges where it first reaches target; if target is
    /// never reached the result approaches high, and if always reached it approaches low.
    /// </summary>
    private static double Bisect(double low, double high, Func<double, double> evaluate, double target)
    {
        for (var i = 0; i < BisectionSteps; i++)
        {
            var middle = (low + high) / 2d;
            if (evaluate(middle) < target)
                low = middle;
            else
                high = middle;
        }

        return (low + high) / 2d;
    }
}
