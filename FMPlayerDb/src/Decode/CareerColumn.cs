namespace FMPlayerDb.Decode;

/// <summary>
/// One column of a <see cref="CareerTable"/>: a typed array of values, one slot per row, with
/// nulls kept apart from zeros.
/// </summary>
/// <remarks>
/// Integers are held as 32-bit values until one does not fit, and then the column widens to
/// 64 bits, so a decoded table of small numbers costs half the memory. A value is read back
/// only through the accessor of the column's own kind.
/// </remarks>
public sealed class CareerColumn
{
    private int[]? _ints;
    private long[]? _longs;
    private double[]? _reals;
    private string?[]? _texts;
    private ulong[]? _present;

    internal CareerColumn(string name, CareerColumnKind kind, int capacity)
    {
        Name = name;
        Kind = kind;
        Resize(capacity);
    }

    public string Name { get; }

    public CareerColumnKind Kind { get; }

    /// <summary>
    /// The kind SQLite's affinity rules give a declared column type: INT anywhere makes an
    /// integer, CHAR, CLOB or TEXT a text, REAL, FLOA or DOUB a real. Anything else, an untyped
    /// column included, is carried as text, which holds every value SQLite can return.
    /// </summary>
    public static CareerColumnKind KindOfDeclaredType(string declaredType)
    {
        var type = (declaredType ?? "").ToUpperInvariant();
        if (type.Contains("INT", StringComparison.Ordinal)) return CareerColumnKind.Integer;
        if (type.Contains("CHAR", StringComparison.Ordinal) || type.Contains("CLOB", StringComparison.Ordinal)
            || type.Contains("TEXT", StringComparison.Ordinal)) return CareerColumnKind.Text;
        if (type.Contains("REAL", StringComparison.Ordinal) || type.Contains("FLOA", StringComparison.Ordinal)
            || type.Contains("DOUB", StringComparison.Ordinal)) return CareerColumnKind.Real;
        return CareerColumnKind.Text;
    }

    public void SetNull(int row)
    {
        if (Kind == CareerColumnKind.Text) _texts![row] = null;
        else _present![row >> 6] &= ~(1UL << row);
    }

    public void SetInt(int row, long value)
    {
        Expect(CareerColumnKind.Integer);
        if (_longs is not null) _longs[row] = value;
        else if (value is >= int.MinValue and <= int.MaxValue) _ints![row] = (int)value;
        else
        {
            Widen();
            _longs![row] = value;
        }
        _present![row >> 6] |= 1UL << row;
    }

    public void SetReal(int row, double value)
    {
        Expect(CareerColumnKind.Real);
        _reals![row] = value;
        _present![row >> 6] |= 1UL << row;
    }

    public void SetText(int row, string value)
    {
        Expect(CareerColumnKind.Text);
        _texts![row] = value;
    }

    public long? GetInt(int row)
    {
        Expect(CareerColumnKind.Integer);
        if ((_present![row >> 6] & (1UL << row)) == 0) return null;
        return _longs is not null ? _longs[row] : _ints![row];
    }

    public double? GetReal(int row)
    {
        Expect(CareerColumnKind.Real);
        return (_present![row >> 6] & (1UL << row)) == 0 ? null : _reals![row];
    }

    public string? GetText(int row)
    {
        Expect(CareerColumnKind.Text);
        return _texts![row];
    }

    /// <summary>Sets an integer, or a null for a missing value.</summary>
    internal void Set(int row, long? value)
    {
        if (value is { } present) SetInt(row, present);
        else SetNull(row);
    }

    /// <summary>Sets a text, or a null for a missing value.</summary>
    internal void Set(int row, string? value)
    {
        if (value is not null) SetText(row, value);
        else SetNull(row);
    }

    /// <summary>Sets a real, or a null for a missing value.</summary>
    internal void Set(int row, double? value)
    {
        if (value is { } present) SetReal(row, present);
        else SetNull(row);
    }

    /// <summary>Copies one row's value to another row of the same column.</summary>
    internal void Move(int from, int to)
    {
        switch (Kind)
        {
            case CareerColumnKind.Integer: Set(to, GetInt(from)); break;
            case CareerColumnKind.Real: Set(to, GetReal(from)); break;
            default: Set(to, GetText(from)); break;
        }
    }

    /// <summary>
    /// Grows or shrinks the storage to <paramref name="capacity"/> rows. Slots past the old
    /// capacity start out null.
    /// </summary>
    internal void Resize(int capacity)
    {
        switch (Kind)
        {
            case CareerColumnKind.Integer:
                if (_longs is not null) Array.Resize(ref _longs, capacity);
                else Array.Resize(ref _ints, capacity);
                Array.Resize(ref _present, (capacity + 63) >> 6);
                break;
            case CareerColumnKind.Real:
                Array.Resize(ref _reals, capacity);
                Array.Resize(ref _present, (capacity + 63) >> 6);
                break;
            default:
                Array.Resize(ref _texts, capacity);
                return;
        }

        // A shrink keeps the last word whole, so its bits past the new end are cleared: a later
        // grow must find those slots null.
        if ((capacity & 63) != 0)
            _present![capacity >> 6] &= (1UL << (capacity & 63)) - 1;
    }

    private void Widen()
    {
        var ints = _ints!;
        _longs = new long[ints.Length];
        for (var i = 0; i < ints.Length; i++) _longs[i] = ints[i];
        _ints = null;
    }

    private void Expect(CareerColumnKind kind)
    {
        if (Kind != kind)
            throw new InvalidOperationException($"{Name} holds {Kind} values, not {kind}.");
    }
}
