namespace FMTools.Development
{
    /// <summary>
    /// The eight attributes the development score reads, in
    /// <see cref="DevelopmentScoreCalculator.Columns"/> order.
    /// </summary>
    public readonly record struct DevelopmentInputs(
        int Professionalism,
        int Determination,
        int Ambition,
        int Pressure,
        int Temperament,
        int Controversy,
        int Adaptability,
        int Age);
}
