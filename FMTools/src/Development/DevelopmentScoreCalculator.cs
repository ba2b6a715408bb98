using System;
using System.Collections.Generic;
using System.Linq;

namespace FMTools.Development
{
    /// <summary>
    /// How much development is expected of a player, as a 0-20 score, computed
    /// fresh from his attributes.
    /// </summary>
    /// <remarks>
    /// <b>This is not the in-game <i>Potential Ability</i>.</b> It is a weighted
    /// reading of the visible personality attributes, lifted for young,
    /// adaptable players.
    /// </remarks>
    public static class DevelopmentScoreCalculator
    {
        /// <summary>The ceiling of the whole display.</summary>
        public const int MaxScore = 20;

        /// <summary>
        /// The smallest share of the drivers' combined weight that must be
        /// present, below which there is no score at all.
        /// </summary>
        /// <remarks>
        /// Missing attributes are ordinary, not an error. But a score computed
        /// from almost nothing would read as authoritative while meaning very
        /// little, so below two-thirds present the score is <c>null</c> rather
        /// than a figure.
        /// </remarks>
        public const double MinimumWeightPresent = 2.0 / 3.0;

        /// <summary>
        /// The fraction of the remaining head-room that age is allowed to add:
        /// a young player's score is lifted towards the ceiling by <i>up to</i>
        /// this, as <c>Influence</c> runs 1 to 0 over adaptability-dependent ages
        /// 16-24.
        /// </summary>
        private const double AdaptabilityShare = 0.25;

        /// <summary>
        /// The crossover age, past which the lift stops, runs from 16 at adaptability 1 to 24 at
        /// adaptability 20.
        /// </summary>
        private const double MaxInfluenceAge = 24.0;
        private const double MinInfluenceAge = 16.0;

        /// <summary>
        /// The six fixed drivers and their weights.
        /// </summary>
        public static readonly IReadOnlyList<Driver> Drivers =
        [
            new Driver(nameof(DevelopmentInputs.Professionalism), 0.519),
            new Driver(nameof(DevelopmentInputs.Determination),   0.110),
            new Driver(nameof(DevelopmentInputs.Ambition),        0.292),
            new Driver(nameof(DevelopmentInputs.Pressure),        0.040),
            new Driver(nameof(DevelopmentInputs.Temperament),     0.034),
            new Driver(nameof(DevelopmentInputs.Controversy),     0.005, Inverted: true),
        ];

        /// <summary>
        /// The raw attribute columns to read: those of <see cref="Drivers"/>,
        /// then adaptability and age.
        /// </summary>
        public static readonly IReadOnlyList<string> Columns =
        [
            .. Drivers.Select(d => d.Column),
            nameof(DevelopmentInputs.Adaptability),
            nameof(DevelopmentInputs.Age),
        ];

        /// <summary>
        /// Reads an <see cref="DevelopmentInputs"/> from raw attribute values in
        /// <see cref="Columns"/> order.
        /// </summary>
        public static DevelopmentInputs Read(ReadOnlySpan<int> values) => new()
        {
            Professionalism = values[0],
            Determination = values[1],
            Ambition = values[2],
            Pressure = values[3],
            Temperament = values[4],
            Controversy = values[5],
            Adaptability = values[6],
            Age = values[7],
        };

        /// <summary>
        /// The displayable whole number.
        /// </summary>
        /// <remarks>
        /// <c>null</c> when the drivers are too incomplete to merit a score -
        /// see <see cref="MinimumWeightPresent"/>.
        /// </remarks>
        public static int? Score(in DevelopmentInputs inputs)
            => Exact(in inputs) is { } exact
                ? (int)Math.Round(exact, MidpointRounding.AwayFromZero)
                : null;

        /// <summary>
        /// The exact value, before rounding.
        /// </summary>
        public static double? Exact(in DevelopmentInputs inputs)
        {
            // Raw, not imputed: an empty driver is skipped outright, and the
            // score is computed over the weight that is present.
            var v = new[]
            {
                inputs.Professionalism,
                inputs.Determination,
                inputs.Ambition,
                inputs.Pressure,
                inputs.Temperament,
                inputs.Controversy,
            };

            double weightedSum = 0.0;
            double weightPresent = 0.0;
            double weightAll = 0.0;
            // v is indexed by driver position, so its order must match Drivers exactly.
            for (int k = 0; k < Drivers.Count; k++)
            {
                var d = Drivers[k];
                weightAll += d.Weight;
                int value = v[k];
                // Zero or below counts as missing. The driver's weight leaves both the sum and the
                // denominator, so an absent driver never counts as a low one.
                if (value > 0)
                {
                    // Inverting with 21 - value keeps the 1-20 range, so 20 becomes 1 and 1
                    // becomes 20.
                    weightedSum += (d.Inverted ? 21 - value : value) * d.Weight;
                    weightPresent += d.Weight;
                }
            }

            // The weights total 1.000, so at least 0.667 must be present. Without Professionalism
            // (0.519) there is no score. Without Ambition (0.292) there is still a score, from
            // 0.708.
            if (weightPresent < weightAll * MinimumWeightPresent)
                return null;

            // Passing the check above guarantees weightPresent is above zero. With inputs in 1-20
            // this average also stays in 1-20.
            double driverRaw = weightedSum / weightPresent;

            // Map the weighted 1-20 average onto 0-20, so a skipped driver does
            // not drag the score down and the result stays on the 0-20 scale.
            double driverScale = (driverRaw - 1.0) / 19.0 * 20.0;

            // Lift the score for a young player, by up to AdaptabilityShare of
            // his remaining head-room. Adaptability decides when that stops
            // counting; past it the score is the plain drivers.
            double raw = driverScale + (20.0 - driverScale) * AdaptabilityShare * Influence(in inputs);

            // The clamp only bites when attributes fall outside 1-20. Example: driverScale 12 at
            // Influence 1 gives 12 + 8 * 0.25 = 14.
            return Math.Clamp(raw, 0.0, 20.0);
        }

        /// <summary>
        /// How much of the remaining head-room still counts, 1 to 0.
        /// </summary>
        /// <remarks>
        /// Continuous with age at any adaptability, which only moves the
        /// crossover.
        /// </remarks>
        private static double Influence(in DevelopmentInputs inputs)
        {
            // A missing adaptability or age gives no lift at all, rather than one computed from
            // zero.
            if (inputs.Adaptability <= 0 || inputs.Age <= 0)
                return 0.0;

            // Written against the known width rather than a literal 8, which
            // would silently misstate it if either bound ever moved.
            const double AgeWeightRange = MaxInfluenceAge - MinInfluenceAge;

            // The crossover is 16 + 8 * (A - 1) / 19, and Influence is (crossover - age) / 8.
            // Example: adaptability 20 at age 18 gives (24 - 18) / 8 = 0.75. Adaptability 1 gives
            // 0 from age 16 on.
            return Math.Clamp(
                (MinInfluenceAge + AgeWeightRange * ((inputs.Adaptability - 1) / 19.0) - inputs.Age)
                    / AgeWeightRange,
                0.0, 1.0);
        }

        /// <summary>
        /// Column must name a DevelopmentInputs property. Inverted marks an attribute where a lower
        /// value scores higher.
        /// </summary>
        public sealed record Driver(string Column, double Weight, bool Inverted = false);
    }
}
