/*
 * Parses KeyValues text into a tree of ordered pairs and writes it back. Parse passes one shared
 * position index through ParseInto, SkipSpace and ReadString, and each advances it past what it
 * consumes. ParseInto recurses once per braced section. Write indents each level with tabs and
 * quotes every key and value, so bare strings come back quoted and comments are dropped.
 */
using System.Text;

namespace FMMiniLoader.Installer;

/// <summary>
/// Just enough of Valve's KeyValues to read and write Steam's localconfig.vdf: quoted and bare
/// strings, nested sections, and // comments, which are skipped on read and not written back.
/// Pairs keep their order, keys are matched ignoring case, and a section can hold several pairs of
/// one key, as in Steam's own file.
/// </summary>
public sealed class KeyValues
{
    /// <summary>
    /// Each value is either a string or a nested KeyValues, and Write emits them in list order.
    /// </summary>
    private readonly List<(string Key, object Value)> _items = new();

    /// <summary>
    /// Takes the first pair with the key, whatever its value. If that pair holds a string, this
    /// returns null even when a later section has the same key. It also returns null when no key
    /// matches.
    /// </summary>
    public KeyValues Child(string key) =>
        _items.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)).Value as KeyValues;

    /// <summary>
    /// Unlike Child, skips sections and returns the first string value with the key, or null.
    /// </summary>
    public string Value(string key) =>
        _items.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase) && item.Value is string).Value as string;

    /// <summary>
    /// Always appends, even when the key exists, so repeated sections of one key are kept.
    /// </summary>
    public KeyValues Add(string key)
    {
        var child = new KeyValues();
        _items.Add((key, child));
        return child;
    }

    /// <summary>Replaces the first such pair's value, or adds one at the end.</summary>
    public void Set(string key, string value)
    {
        // Sections are ignored, so a key that only names a section gets a new string pair at the
        // end. A replaced pair keeps its original key spelling.
        var index = _items.FindIndex(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase) && item.Value is string);
        if (index >= 0) _items[index] = (_items[index].Key, value);
        else _items.Add((key, value));
    }

    public static KeyValues Parse(string text)
    {
        var position = 0;
        var root = new KeyValues();
        ParseInto(root, text, ref position, topLevel: true);
        return root;
    }

    /// <summary>
    /// End of text is the normal end only at the top level, and '}' only inside a section; either
    /// the other way round throws FormatException.
    /// </summary>
    private static void ParseInto(KeyValues node, string text, ref int position, bool topLevel)
    {
        while (true)
        {
            SkipSpace(text, ref position);
            if (position >= text.Length)
            {
                if (!topLevel) throw new FormatException("Unexpected end of KeyValues text.");
                return;
            }
            if (text[position] == '}')
            {
                if (topLevel) throw new FormatException("Unexpected '}' in KeyValues text.");
                position++;
                return;
            }
            var key = ReadString(text, ref position);
            SkipSpace(text, ref position);
            // A key followed by '{' opens a section; anything else is read as its string value.
            if (position < text.Length && text[position] == '{')
            {
                position++;
                ParseInto(node.Add(key), text, ref position, topLevel: false);
            }
            else
            {
                node._items.Add((key, ReadString(text, ref position)));
            }
        }
    }

    private static void SkipSpace(string text, ref int position)
    {
        while (position < text.Length)
        {
            if (char.IsWhiteSpace(text[position])) { position++; continue; }
            // Skips to the newline but not past it; the next pass consumes the newline as
            // whitespace.
            if (text[position] == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                while (position < text.Length && text[position] != '\n') position++;
                continue;
            }
            break;
        }
    }

    private static string ReadString(string text, ref int position)
    {
        if (position >= text.Length) throw new FormatException("Expected a KeyValues string.");
        var result = new StringBuilder();
        if (text[position] != '"')
        {
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('{' or '}' or '"'))
                result.Append(text[position++]);
            return result.ToString();
        }
        position++;
        while (position < text.Length && text[position] != '"')
        {
            // Only \n and \t are decoded; any other escaped character is kept as itself, so \"
            // gives a quote.
            if (text[position] == '\\' && position + 1 < text.Length)
            {
                position++;
                result.Append(text[position] switch { 'n' => '\n', 't' => '\t', _ => text[position] });
            }
            else result.Append(text[position]);
            position++;
        }
        if (position >= text.Length) throw new FormatException("Unterminated KeyValues string.");
        position++;
        return result.ToString();
    }

    public string Write()
    {
        var builder = new StringBuilder();
        Write(builder, 0);
        return builder.ToString();
    }

    private void Write(StringBuilder builder, int depth)
    {
        var indent = new string('\t', depth);
        foreach (var (key, value) in _items)
        {
            if (value is KeyValues child)
            {
                builder.Append(indent).Append(Quote(key)).Append('\n');
                builder.Append(indent).Append("{\n");
                child.Write(builder, depth + 1);
                builder.Append(indent).Append("}\n");
            }
            else
            {
                // Writes the key and the value separated by two tabs, each on one line.
                builder.Append(indent).Append(Quote(key)).Append("\t\t").Append(Quote((string)value)).Append('\n');
            }
        }
    }

    /// <summary>
    /// Doubles backslashes first, so the backslashes added for quotes, newlines and tabs are not
    /// doubled again. For example, a"b is written as "a\"b", which ReadString reads back as a"b.
    /// </summary>
    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal).Replace("\t", "\\t", StringComparison.Ordinal) + "\"";
}
