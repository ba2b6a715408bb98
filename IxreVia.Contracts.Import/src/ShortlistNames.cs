namespace IxreVia.Contracts.Import;

/// <summary>
/// Checks a chosen name for a save shortlist.
///
/// The name becomes the file's name on disk, so it is held to the rules of a file name.
/// </summary>
public static class ShortlistNames
{
    /// <summary>
    /// How many characters a name may have.
    /// </summary>
    public const int MaxLength = 60;

    /// <summary>What is wrong with a name, or null when it can be used as given.</summary>
    public static string? Validate(string name)
    {
        // The checks run on the trimmed text, so surrounding spaces never count toward the length
        // limit.
        var trimmed = name.Trim();

        if (trimmed.Length is 0)
        {
            return "Give the shortlist a name.";
        }

        // A name of exactly MaxLength characters (60) passes, and 61 fails.
        if (trimmed.Length > MaxLength)
        {
            return $"Keep the name under {MaxLength} characters.";
        }

        // Windows drops a trailing dot from file names, so "A." and "A" would name the same file.
        return trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || trimmed.EndsWith('.')
            ? "The name becomes the file's name, so it cannot contain \\ / : * ? \" < > | or end with a dot."
            : null;
    }
}
