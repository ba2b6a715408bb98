namespace FMTools.Projection;

/// <summary>
/// Uid predicates defining what counts as a generated person rather than a scanned one.
/// </summary>
/// <remarks>
/// Generated uids live in [<see cref="UidFloor"/>, <see cref="UidCeiling"/>).
/// </remarks>
public static class GeneratedPerson
{
    /// <summary>Lowest uid of the space reserved for generated people.</summary>
    public const uint UidFloor = 2_000_000_000u;

    /// <summary>One past the highest uid of the space reserved for generated people.</summary>
    public const uint UidCeiling = 2_100_000_000u;

    /// <summary>
    /// True when <paramref name="uniqueId"/> is a generated-person uid rather than a
    /// scanned one. Non-numeric input is not generated.
    /// </summary>
    public static bool IsGeneratedUid(string uniqueId) =>
        uint.TryParse(uniqueId, out var value) && IsGeneratedUid(value);

    /// <summary>True when <paramref name="uniqueId"/> is inside the generated-person range.</summary>
    public static bool IsGeneratedUid(long uniqueId) =>
        uniqueId >= UidFloor && uniqueId < UidCeiling;

    /// <summary>
    /// Parses the leading digits of a printed height value (e.g. <c>"180cm"</c>) as
    /// centimetres; returns <c>0</c> when there are none.
    /// </summary>
    public static int ParseHeightCm(string printed)
    {
        if (string.IsNullOrWhiteSpace(printed))
            return 0;

        // Only the leading run of digits after any leading whitespace is kept. "180cm" gives
        // "180", " 1.85m" gives "1", and "-180" gives no digits.
        var digits = new string(printed.TrimStart().TakeWhile(char.IsDigit).ToArray());
        // Empty digits, values above int.MaxValue, and non-ASCII digits that char.IsDigit accepted
        // all fail to parse and give 0.
        return int.TryParse(digits, out var cm) ? cm : 0;
    }
}
