using System.Globalization;
using System.Text;

namespace IxreVia.ViewModels;

/// <summary>
/// Matching for the free-text boxes that filter a list of names, such as games, leagues, clubs and teams.
///
/// Both the name and the query are folded to one comparable form. The text is Unicode-decomposed and its combining marks are
/// removed, so accents, umlauts and tildes go. It is then lower-cased. The few letters that do not decompose are spelled out as
/// their common Latin equivalents. After that, a plain substring match is enough: "atletico" finds "Atlético".
/// </summary>
public static class NameSearch
{
    /// <summary>True when the folded name contains the folded, trimmed query as a substring. An empty query matches every name.</summary>
    public static bool Matches(string name, string query)
    {
        // The query is folded the same way as the name, so both sides compare in one form. A query
        // of only spaces trims to "" and matches every name.
        string needle = Fold(query).Trim();
        // Ordinal is enough here because both strings are already lower-cased and stripped of
        // marks.
        return needle.Length == 0 || Fold(name).Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>The comparable form of <paramref name="text"/>. Null and "" fold to "".</summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // FormD splits a letter such as "é" into a plain "e" and a separate combining mark, which
        // the loop below drops.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);

        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue; // the acute, diaeresis or tilde that came off with the accent
            }

            // Lower-casing comes before the switch, so upper-case forms such as 'Ø' also reach the
            // lower-case cases.
            char lower = char.ToLowerInvariant(c);

            // Letters that Unicode does not decompose, spelled out as their usual Latin equivalents.
            switch (lower)
            {
                case 'ø': sb.Append('o'); break;
                case 'ł': sb.Append('l'); break;
                case 'ð':
                case 'đ': sb.Append('d'); break;
                case 'ı': sb.Append('i'); break;
                // Some letters become two, so the folded text can be longer than the input:
                // "Straße" becomes "strasse".
                case 'ß': sb.Append("ss"); break;
                case 'æ': sb.Append("ae"); break;
                case 'œ': sb.Append("oe"); break;
                case 'þ': sb.Append("th"); break;
                default:  sb.Append(lower); break;
            }
        }

        return sb.ToString();
    }
}
