/*
 * An immutable value pairing an optional numeric id with three optional strings; None supplies the
 * all-null instance.
 */
namespace FMPlayerDb;

internal readonly record struct SeasonClub(long? Id, string? Short, string? Full, string? Source)
{
    /// <summary>
    /// Record struct equality is by value, so this equals any other all-null SeasonClub.
    /// </summary>
    public static readonly SeasonClub None = new(null, null, null, null);
}
