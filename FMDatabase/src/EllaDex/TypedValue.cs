namespace FMDatabase.EllaDex;


/// <summary>
/// One value from a typed-container entry in a <c>.dbc</c> payload:
/// the record <c>0x0A</c>, list <c>0x0B</c>, and scalar types.
/// </summary>
public abstract record TypedValue
{
    /// <summary>Record fields carrying this tag, in order.</summary>
    public IEnumerable<TypedValue> All(string tag)
    {
        // Only records carry tagged fields. A list or scalar yields nothing rather than throwing,
        // so every lookup on them comes back empty or null.
        if (this is not Fields fields) { yield break; }
        // A record may repeat a tag, so every pair is scanned, not just the first match.
        foreach (var (fieldTag, value) in fields.Tagged)
        {
            // Tags compare ordinally, so they are case-sensitive, and matches come back in stored
            // order.
            if (string.Equals(fieldTag, tag, StringComparison.Ordinal)) { yield return value; }
        }
    }

    /// <summary>The record field carrying this tag.</summary>
    public TypedValue? Field(string tag) => All(tag).FirstOrDefault();

    /// <summary>A list's elements; empty for every other kind.</summary>
    public IReadOnlyList<TypedValue> Elements => this is Items items ? items.Values : [];

    /// <summary>The list carried by this tag; empty when absent.</summary>
    public IReadOnlyList<TypedValue> List(string tag) => Field(tag)?.Elements ?? [];

    /// <summary>An integer-valued tag.</summary>
    public long? Int(string tag) => Field(tag)?.AsInt;

    /// <summary>The plain text carried by this tag.</summary>
    public string? Text_(string tag) => Field(tag) is Text { Value.Length: > 0 } text ? text.Value : null;

    /// <summary>Whole-valued scalars as an integer.</summary>
    public long? AsInt => this switch
    {
        Integer integer => integer.Value,
        Text text when long.TryParse(text.Value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value) => value,
        _ => null,
    };

    /// <summary>An unsigned/signed integer scalar.</summary>
    public sealed record Integer(long Value) : TypedValue;

    /// <summary>A 4- or 8-byte IEEE float scalar.</summary>
    public sealed record Real(double Value) : TypedValue;

    /// <summary>A length-prefixed UTF-8 string.</summary>
    public sealed record Text(string Value) : TypedValue;

    /// <summary>A typed container: any number of tagged fields, none required.</summary>
    public sealed record Fields(IReadOnlyList<(string Tag, TypedValue Value)> Tagged) : TypedValue;

    /// <summary>A plain list.</summary>
    public sealed record Items(IReadOnlyList<TypedValue> Values) : TypedValue;
}
