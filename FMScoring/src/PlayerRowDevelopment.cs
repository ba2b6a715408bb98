/*
 * Copies a player row's seven attribute values and age, in a fixed order, into a
 * DevelopmentInputs, and scores them with DevelopmentScoreCalculator.
 */
using IxreVia.Contracts;
using FMTools.Development;

namespace FMScoring;

public static class PlayerRowDevelopment
{
    public static DevelopmentInputs Read(PlayerRow row)
    {
        // A null row throws here before any field is read, so Score fails the same way.
        ArgumentNullException.ThrowIfNull(row);
        return new DevelopmentInputs(
            row.Professionalism,
            row.Determination,
            row.Ambition,
            row.Pressure,
            row.Temperament,
            row.Controversy,
            row.Adaptability,
            row.Age);
    }

    public static int? Score(PlayerRow row)
    {
        DevelopmentInputs inputs = Read(row);
        return DevelopmentScoreCalculator.Score(in inputs);
    }
}
