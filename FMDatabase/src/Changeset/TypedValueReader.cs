using System.Buffers.Binary;
using System.Text;

namespace FMDatabase.Changeset;

/// <summary>
/// Reads the game's own value codec, in which every value is self-describing and carries its type
/// and its length when that is not fixed.
/// </summary>
/// <remarks>
/// A value is a one-byte type, then its body. Fixed-width types stream their bytes least
/// significant first; a string is a four-byte length and then that many bytes of UTF-8 text; a
/// record is a four-byte count of fields, each tagged by its four-character key and read as a
/// value in its own right; a list is a four-byte count and then that many values.
///
/// A value read with <see cref="Read"/> sits behind a lead byte of <c>01</c>.
/// </remarks>
public sealed class TypedValueReader(ReadOnlyMemory<byte> data)
{
    private readonly ReadOnlyMemory<byte> _data = data;

    /// <summary>Where the cursor is, in bytes.</summary>
    public int Position { get; set; }

    public int Length => _data.Length;

    public bool AtEnd => Position >= _data.Length;

    public int Peek() => Position < _data.Length ? Span[Position] : -1;

    private ReadOnlySpan<byte> Span => _data.Span;

    /// <summary>Reads a four-character key, whose bytes are reversed in the value.</summary>
    public string ReadTag()
    {
        // Slice throws ArgumentOutOfRangeException when fewer than four bytes remain;
        // ChangeJournal catches it.
        var raw = Span.Slice(Position, 4);
        Position += 4;
        Span<char> tag = stackalloc char[4];
        for (var i = 0; i < 4; i++)
            tag[i] = (char)raw[3 - i];
        return new string(tag);
    }

    public uint ReadU32()
    {
        var number = BitConverter.ToUInt32(Span.Slice(Position, 4));
        Position += 4;
        return number;
    }

    public TypedValue Read(int depth = 0)
    {
        // The depth cap stops nested records and lists in corrupt data from exhausting the stack.
        if (depth > 32)
            throw new InvalidDataException($"TypedValue nesting exceeded 32 at offset {Position}.");
        // At least the lead byte and the kind byte must remain.
        if (Position + 2 > _data.Length)
            throw new InvalidDataException($"Truncated TypedValue at offset {Position}.");

        var presence = Span[Position];
        if (presence != 1)
            throw new InvalidDataException(
                $"Expected a TypedValue lead byte 0x01 at {Position}, saw 0x{presence:x2}.");
        Position++;

        return ReadBare(depth);
    }

    /// <summary>
    /// A value with no lead byte, for use inside a container that already announced it.
    /// </summary>
    public TypedValue ReadBare(int depth = 0)
    {
        var raw = Span[Position];
        var kind = (TypedValueKind)raw;
        Position++;

        switch (kind)
        {
            case TypedValueKind.None:
                return new TypedValue { Kind = kind };
            case TypedValueKind.Flag:
            case TypedValueKind.UInt8:
            case TypedValueKind.NullId:
                return Scalar(kind, 1);
            case TypedValueKind.UInt16:
                return Scalar(kind, 2);
            case TypedValueKind.Raw4Alt:
            case TypedValueKind.Raw4:
            case TypedValueKind.ColourNew:
            case TypedValueKind.Colour:
            case TypedValueKind.Single:
            case TypedValueKind.PackedDate:
                return Scalar(kind, 4);
            case TypedValueKind.Double:
            case TypedValueKind.EntityId:
            case TypedValueKind.UInt64:
                return Scalar(kind, 8);
            case TypedValueKind.String:
            {
                // A length of 2^31 or more turns negative through the cast and is rejected below.
                var length = (int)ReadU32();
                if (length < 0 || Position + length > _data.Length)
                    throw new InvalidDataException($"String length {length} overruns the buffer at {Position}.");
                var text = Encoding.UTF8.GetString(Span.Slice(Position, length));
                Position += length;
                return new TypedValue { Kind = kind, Text = text };
            }
            case TypedValueKind.Record:
            {
                var count = (int)ReadU32();
                // Capacity is capped at the bytes left, so a corrupt count cannot force a huge
                // allocation. A count that went negative makes the constructor throw
                // ArgumentOutOfRangeException.
                var fields = new Dictionary<string, TypedValue>(
                    Math.Min(count, _data.Length - Position), StringComparer.Ordinal);
                for (var i = 0; i < count; i++)
                {
                    var key = ReadTag();
                    // Fields inside a record carry their own lead byte, so they go through Read,
                    // not ReadBare.
                    var field = Read(depth + 1);
                    // On a duplicate key, the first occurrence is kept.
                    fields.TryAdd(key, field);
                }
                return new TypedValue { Kind = kind, Fields = fields };
            }
            case TypedValueKind.List:
            {
                var count = (int)ReadU32();
                var items = new List<TypedValue>(Math.Min(count, _data.Length - Position));
                for (var i = 0; i < count; i++)
                    items.Add(Read(depth + 1));
                return new TypedValue { Kind = kind, Items = items };
            }
            default:
                throw new InvalidDataException(
                    $"Unknown TypedValue type 0x{raw:x2} at offset {Position - 1}. " +
                    "The journal's type vocabulary is complete, so this means the cursor has drifted.");
        }
    }

    private TypedValue Scalar(TypedValueKind kind, int width)
    {
        if (Position + width > _data.Length)
            throw new InvalidDataException($"Truncated {kind} payload at offset {Position}.");

        ulong number = 0;
        // The bytes are read least significant first, whatever the width.
        for (var i = 0; i < width; i++)
            number |= (ulong)Span[Position + i] << (8 * i);
        Position += width;

        return new TypedValue { Kind = kind, Number = number };
    }
}
