namespace FMDatabase.Save;

/// <summary>
/// What <c>players.dat</c> packs alongside a person's id, and the one reading of it
/// made here.
/// </summary>
public static class FmPersonFlags
{
    /// <summary>The bit that marks a created person.</summary>
    public const long Created = 1L << 3;

    /// <summary>
    /// The smallest flag word that carries an answer; below it nothing is read.
    /// </summary>
    public const long PersonKindFloor = 1L << 20;

    /// <summary>
    /// Whether the created bit is set, or <see langword="null"/> where the flags are
    /// absent or below <see cref="PersonKindFloor"/>.
    /// </summary>
    public static bool? IsCreated(long? personFlags) =>
        personFlags is >= PersonKindFloor ? (personFlags.Value & Created) != 0 : null;
}
