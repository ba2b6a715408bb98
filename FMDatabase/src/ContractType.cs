namespace FMDatabase;

/// <summary>
///     The stored values of a person's contract type.
/// </summary>
public static class ContractType
{
    /// <summary>Part time.</summary>
    public const byte PartTime = 0;

    /// <summary>Full time.</summary>
    public const byte FullTime = 1;

    /// <summary>Amateur.</summary>
    public const byte Amateur = 2;

    /// <summary>Youth.</summary>
    public const byte Youth = 3;

    /// <summary>Non-contract. Distinct from <see cref="Unset" />.</summary>
    public const byte NonContract = 4;

    /// <summary>Future professional.</summary>
    public const byte FutureProfessional = 5;

    /// <summary>Out-of-band marker that is not a contract type.</summary>
    public const byte Placeholder = 6;

    /// <summary>Out-of-band marker for no value set.</summary>
    public const byte Unset = 0xFF;

    /// <returns>
    ///     <c>true</c> for every value except the two out-of-band markers <see cref="Placeholder" /> and <see cref="Unset" />.
    /// </returns>
    public static bool IsKnown(byte value)
        => value is not (Placeholder or Unset);

    /// <returns>The game's name for a known value, or <c>null</c> for <see cref="Placeholder" />, <see cref="Unset" /> or anything unrecognised.</returns>
    public static string? Name(byte value)
        => value switch
        {
            PartTime => "Part time",
            FullTime => "Full time",
            Amateur => "Amateur",
            Youth => "Youth",
            NonContract => "Non-contract",
            FutureProfessional => "Future professional",
            _ => null
        };
}
