namespace FMDatabase.Changeset;

public static partial class ChangeJournal
{
    /// <summary>
    /// The four-character property code a record's <c>prty</c> field names, or null when the field
    /// is not a four-byte raw value of printable characters. The bytes are stored reversed, so the
    /// value's top byte is the code's first character, as <see cref="TagValue"/> packs it.
    /// </summary>
    private static string? PropertyCode(TypedValue? value)
    {
        if (value is null || value.Kind is not (TypedValueKind.Raw4 or TypedValueKind.Raw4Alt))
            return null;

        Span<char> code = stackalloc char[4];
        for (var i = 0; i < 4; i++)
        {
            var c = (char)((value.Number >> (24 - 8 * i)) & 0xFF);
            if (c is < ' ' or > '~')
                return null;
            code[i] = c;
        }

        return new string(code);
    }
}
