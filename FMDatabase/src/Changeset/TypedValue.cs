namespace FMDatabase.Changeset;

/// <summary>The node kinds the value codec carries.</summary>
public enum TypedValueKind : byte
{
    /// <summary>
    /// These are the kind bytes as written in the save; renumbering any of them breaks decoding.
    /// </summary>
    None = 0x00,
    Raw4Alt = 0x01,
    Raw4 = 0x02,
    Flag = 0x03,
    ColourNew = 0x04,
    Double = 0x05,
    Record = 0x0a,
    List = 0x0b,
    Colour = 0x0d,
    EntityId = 0x0f,
    UInt8 = 0x11,
    UInt16 = 0x12,
    NullId = 0x13,
    UInt64 = 0x18,
    Single = 0x19,
    String = 0x1a,
    PackedDate = 0x20,
}

/// <summary>A decoded value.</summary>
public sealed class TypedValue
{
    /// <summary>The node's kind.</summary>
    public TypedValueKind Kind { get; init; }

    /// <summary>The value itself, zero-extended to sixty-four bits.</summary>
    public ulong Number { get; init; }

    /// <summary>The text, when the kind is a string.</summary>
    public string? Text { get; init; }

    /// <summary>The fields, when the kind is a record.</summary>
    public IReadOnlyDictionary<string, TypedValue>? Fields { get; init; }

    /// <summary>The items, when the kind is a list.</summary>
    public IReadOnlyList<TypedValue>? Items { get; init; }

    /// <summary>The low and high 32-bit halves, which is how an unsettled identifier shows.</summary>
    public uint Low => (uint)Number;

    /// <summary>
    /// Example: the number 0x0000002A0000002A gives Low and High both 42, so HalvesAgree is true.
    /// </summary>
    public uint High => (uint)(Number >> 32);

    /// <summary>True when both 32-bit halves are equal.</summary>
    public bool HalvesAgree => Low == High;

    /// <summary>The value as a floating-point number, for the floating-point kinds.</summary>
    public double Real => Kind switch
    {
        TypedValueKind.Double => BitConverter.Int64BitsToDouble((long)Number),
        TypedValueKind.Single => BitConverter.Int32BitsToSingle((int)Number),
        _ => throw new InvalidOperationException($"{Kind} is not a floating-point TypedValue."),
    };

    /// <summary>
    /// Non-float scalars, including raw tags and packed dates, print as their plain number.
    /// </summary>
    public override string ToString() => Kind switch
    {
        TypedValueKind.String => Text ?? "",
        TypedValueKind.Record => $"record[{Fields?.Count ?? 0}]",
        TypedValueKind.List => $"list[{Items?.Count ?? 0}]",
        TypedValueKind.Double or TypedValueKind.Single => Real.ToString("R"),
        _ => Number.ToString(),
    };
}
