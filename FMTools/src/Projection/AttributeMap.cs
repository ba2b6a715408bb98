/*
 * Serves attribute values as a read-only dictionary backed by arrays indexed by each attribute's
 * integer value, with a parallel presence flag, so a lookup is a bounds check plus an array read.
 * A separate key array, of which only the first count entries are used, fixes the order of Keys,
 * Values and enumeration. The constructor keeps the arrays it is given, so the map reflects them
 * and expects those first keys to be exactly the present ones.
 */
using System.Diagnostics.CodeAnalysis;
using FMTools.Models;

namespace FMTools.Projection;

/// <summary>
/// A dense <see cref="AttributeType"/>→value map: flat arrays indexed by the attribute's value,
/// with an explicit presence flag, exposed read-only with dictionary semantics.
/// </summary>
public sealed class AttributeMap : IReadOnlyDictionary<AttributeType, int>
{
    /// <summary>
    /// One slot per <see cref="AttributeType"/> value, sized by the largest declared value.
    /// </summary>
    internal static readonly int Slots = Enum.GetValues<AttributeType>().Max(a => (int)a) + 1;

    private readonly AttributeType[] _keys;
    private readonly int _count;
    private readonly int[] _values;
    private readonly bool[] _present;

    internal AttributeMap(
        AttributeType[] keys,
        int count,
        int[] values,
        bool[] present)
    {
        _keys = keys;
        _count = count;
        _values = values;
        _present = present;
    }

    public int Count => _count;

    public int this[AttributeType key] =>
        TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(
            $"The given key '{key}' was not present in the dictionary.");

    public IEnumerable<AttributeType> Keys => new ArraySegment<AttributeType>(_keys, 0, _count);

    public IEnumerable<int> Values
    {
        get
        {
            for (var i = 0; i < _count; i++)
            {
                yield return _values[(int)_keys[i]];
            }
        }
    }

    /// <summary>
    /// Casting both sides to uint lets one comparison reject negative values as well as values past
    /// the end of the arrays.
    /// </summary>
    public bool ContainsKey(AttributeType key) => (uint)key < (uint)_present.Length && _present[(int)key];

    public bool TryGetValue(AttributeType key, [MaybeNullWhen(false)] out int value)
    {
        if (ContainsKey(key))
        {
            value = _values[(int)key];
            return true;
        }

        // Absent keys report 0, as Dictionary does.
        value = 0;
        return false;
    }

    public IEnumerator<KeyValuePair<AttributeType, int>> GetEnumerator()
    {
        for (var i = 0; i < _count; i++)
        {
            yield return new(_keys[i], _values[(int)_keys[i]]);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
