namespace FMPlayerDb.Decode;

/// <summary>
/// One table of a <see cref="CareerLayer"/>: its name, the CREATE TABLE statement a writer makes
/// it with, and its rows held column by column.
/// </summary>
public sealed class CareerTable
{
    private readonly List<CareerColumn> _columns;
    private readonly Dictionary<string, CareerColumn> _byName;
    private int _capacity;

    /// <summary>
    /// A table of <paramref name="rows"/> rows, every value null until it is set.
    /// </summary>
    public CareerTable(string name, string createSql, List<(string, CareerColumnKind)> columns, int rows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(createSql);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentOutOfRangeException.ThrowIfNegative(rows);

        Name = name;
        CreateSql = createSql;
        Rows = rows;
        _capacity = rows;
        _columns = new List<CareerColumn>(columns.Count);
        // Column names compare without case, as SQLite's do.
        _byName = new Dictionary<string, CareerColumn>(columns.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (column, kind) in columns)
        {
            var made = new CareerColumn(column, kind, rows);
            if (!_byName.TryAdd(column, made))
                throw new ArgumentException($"{name} names the column {column} twice.", nameof(columns));
            _columns.Add(made);
        }
    }

    public string Name { get; }

    public string CreateSql { get; }

    public IReadOnlyList<CareerColumn> Columns => _columns;

    public int Rows { get; private set; }

    /// <summary>The column of that name, or null when the table has none.</summary>
    internal CareerColumn? Column(string name) => _byName.GetValueOrDefault(name);

    /// <summary>Appends one row, every value null, and returns its index.</summary>
    internal int AddRow()
    {
        if (Rows == _capacity)
        {
            // Doubling keeps a run of appends linear overall.
            _capacity = Math.Max(16, _capacity * 2);
            foreach (var column in _columns)
                column.Resize(_capacity);
        }
        return Rows++;
    }

    /// <summary>
    /// Appends one row with the named columns set, each value as the column's kind holds it (a
    /// null stays null); the other columns stay null. Returns the row's index.
    /// </summary>
    internal int Append(params (string Column, object? Value)[] values)
    {
        var row = AddRow();
        foreach (var (name, value) in values)
        {
            var column = Column(name) ?? throw new ArgumentException($"{Name} has no column {name}.", nameof(values));
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            switch (column.Kind)
            {
                case CareerColumnKind.Integer: column.Set(row, value is null ? null : Convert.ToInt64(value, invariant)); break;
                case CareerColumnKind.Real: column.Set(row, value is null ? null : Convert.ToDouble(value, invariant)); break;
                default: column.Set(row, value is null ? null : Convert.ToString(value, invariant)); break;
            }
        }
        return row;
    }

    /// <summary>
    /// Keeps the rows <paramref name="keep"/> accepts, in their order, and drops the rest.
    /// Returns how many were dropped.
    /// </summary>
    internal int Retain(Func<int, bool> keep)
    {
        var kept = 0;
        for (var row = 0; row < Rows; row++)
        {
            if (!keep(row))
                continue;
            if (kept != row)
                foreach (var column in _columns)
                    column.Move(row, kept);
            kept++;
        }

        var dropped = Rows - kept;
        Rows = kept;
        _capacity = kept;
        foreach (var column in _columns)
            column.Resize(kept);
        return dropped;
    }
}
