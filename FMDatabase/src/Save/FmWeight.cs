namespace FMDatabase.Save;

/// <summary>Weight derived from height and body type.</summary>
public static class FmWeight
{
    // One factor per body type, 1 through 5.
    private static readonly float[] Factors = [19f, 20.5f, 23.5f, 26.5f, 29.5f];

    /// <summary>
    /// Height in metres squared times the body type's factor, truncated to whole
    /// kilograms; <see langword="null"/> without a positive height or a body type from
    /// 1 to 5.
    /// </summary>
    public static int? Kilograms(int? heightCm, int? bodyType)
    {
        if (heightCm is not > 0 || bodyType is not (>= 1 and <= 5)) return null;

        float metres = heightCm.Value / 100f;
        // For 180 cm and body type 3, 1.8 × 1.8 × 23.5 = 76.14, which truncates to 76 kg.
        return (int)(metres * metres * Factors[bodyType.Value - 1]);
    }
}
