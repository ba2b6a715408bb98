namespace FMPlayerDb;

/// <summary>
/// Identifier handling for SQL built from column names the caller hands in.
/// </summary>
public static class DuckSql
{
    /// <summary>
    /// The name as a quoted DuckDB identifier. Embedded quotes are doubled, so my"col becomes
    /// "my""col".
    /// </summary>
    public static string Ident(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Whether the name is a plain column name: ASCII letters, digits and underscores, not starting
    /// with a digit. Anything else is refused rather than spliced into SQL.
    /// </summary>
    public static bool SafeColumn(string name)
    {
        if (string.IsNullOrEmpty(name) || char.IsAsciiDigit(name[0]))
        {
            return false;
        }

        foreach (char c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }

        return true;
    }
}
