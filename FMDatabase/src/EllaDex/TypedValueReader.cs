namespace FMDatabase.EllaDex;

using System.Runtime.CompilerServices;
using System.Text;

/// <summary>The run of a .dbc payload did not hold what the layout requires.</summary>
public sealed class TypedValueException(byte typeByte, int offset)
    : Exception($"typed value 0x{typeByte:X2} at 0x{offset:X}")
{
    /// <summary>The marker or unknown type byte found there.</summary>
    public byte TypeByte { get; } = typeByte;

    /// <summary>Where the value began, relative to the start of the slice.</summary>
    public int Offset { get; } = offset;
}

/// <summary>
/// Reads the typed-value layout out of a .dbc payload:
/// <c>[01][type][data]</c>, type-driven, decodable without any schema.
/// </summary>
public static class TypedValueReader
{
    private const byte Marker = 1;
    private const byte RecordType = 0x0A;
    private const byte ListType = 0x0B;
    private const byte DoubleType = 0x05;
    private const byte FloatType = 0x19;
    private const byte StringType = 0x1A;
    private const byte SignedIntType = 0x20;

    /// <summary>Scalars whose value sits little-endian in the bytes that follow the type byte.</summary>
    private static readonly Dictionary<byte, int> FixedWidths = new()
    {
        [0x00] = 0, [0x01] = 4, [0x02] = 4, [0x03] = 1, [0x04] = 4, [0x0D] = 4,
        [0x0F] = 8, [0x11] = 1, [0x12] = 2, [0x13] = 1, [0x18] = 8,
    };

    /// <summary>Reads the value at <paramref name="offset"/> and advances it past the value.</summary>
    public static TypedValue Read(ReadOnlySpan<byte> data, ref int offset)
    {
        // Both the marker and the type byte must be present. At the very end of the data the
        // reported type byte is 0.
        if (offset + 2 > data.Length || data[offset] != Marker)
        {
            throw new TypedValueException(offset < data.Length ? data[offset] : (byte)0, offset);
        }

        var type = data[offset + 1];
        var start = offset;
        // Records and lists recurse. Nesting too deep for the stack becomes a catchable
        // TypedValueException instead of a stack overflow, which would end the process.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
        {
            throw new TypedValueException(type, start);
        }
        offset += 2;

        switch (type)
        {
            case RecordType:
                {
                    var count = ReadU32(data, ref offset);
                    // Every field takes at least 6 bytes (a 4-byte tag plus marker and type), so
                    // the capacity is capped by the bytes left. For example, 60 bytes left caps it
                    // at 10, and a corrupt count of 0xFFFFFFFF cannot preallocate a huge list.
                    var tagged = new List<(string Tag, TypedValue Value)>((int)Math.Min(count, (uint)(data.Length - offset) / 6));
                    for (var i = 0; i < count; i++)
                    {
                        var tag = ReadTag(data, ref offset);
                        tagged.Add((tag, Read(data, ref offset)));
                    }
                    return new TypedValue.Fields(tagged);
                }
            case ListType:
                {
                    var count = ReadU32(data, ref offset);
                    // Every element takes at least 2 bytes (marker and type), so the capacity is
                    // capped by the bytes left, as for records.
                    var values = new List<TypedValue>((int)Math.Min(count, (uint)(data.Length - offset) / 2));
                    for (var i = 0; i < count; i++) { values.Add(Read(data, ref offset)); }
                    return new TypedValue.Items(values);
                }
            case DoubleType:
                {
                    // Slice throws ArgumentOutOfRangeException on a truncated payload. Callers
                    // catch that alongside TypedValueException.
                    var value = BitConverter.ToDouble(data.Slice(offset, 8));
                    offset += 8;
                    return new TypedValue.Real(value);
                }
            case FloatType:
                {
                    var value = BitConverter.ToSingle(data.Slice(offset, 4));
                    offset += 4;
                    return new TypedValue.Real(value);
                }
            case SignedIntType:
                {
                    // This type is sign-extended to long: bytes FF FF FF FF give -1, whereas the
                    // fixed-width types are zero-extended.
                    var value = BitConverter.ToInt32(data.Slice(offset, 4));
                    offset += 4;
                    return new TypedValue.Integer(value);
                }
            case StringType:
                {
                    // A length above int.MaxValue turns negative here, and Slice then throws
                    // ArgumentOutOfRangeException.
                    var length = (int)ReadU32(data, ref offset);
                    var text = Encoding.UTF8.GetString(data.Slice(offset, length));
                    offset += length;
                    return new TypedValue.Text(text);
                }
        }

        // An unknown type has no known width, so the rest of the payload cannot be walked.
        if (!FixedWidths.TryGetValue(type, out var width))
        {
            throw new TypedValueException(type, start);
        }

        long fixedValue = 0;
        // Bytes are assembled little-endian and zero-extended. With width 2, bytes 34 12 give
        // 0x1234. Type 0x00 has width 0, so it yields 0 and consumes nothing.
        for (var i = 0; i < width; i++) { fixedValue |= ((long)data[offset + i]) << (8 * i); }
        offset += width;
        return new TypedValue.Integer(fixedValue);
    }

    /// <summary>A 4-byte tag: the bytes are stored reversed and the text read forward.</summary>
    private static string ReadTag(ReadOnlySpan<byte> data, ref int offset)
    {
        Span<char> reversed = stackalloc char[4];
        // Each byte maps to one char. For example, stored bytes a b c d read as "dcba".
        for (var i = 0; i < 4; i++) { reversed[i] = (char)data[offset + (3 - i)]; }
        offset += 4;
        return new string(reversed);
    }

    /// <summary>Record and list counts are fixed little-endian u32s.</summary>
    private static uint ReadU32(ReadOnlySpan<byte> data, ref int offset)
    {
        var value = BitConverter.ToUInt32(data.Slice(offset, 4));
        offset += 4;
        return value;
    }
}
