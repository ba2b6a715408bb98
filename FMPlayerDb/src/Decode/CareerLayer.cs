namespace FMPlayerDb.Decode;

/// <summary>
/// A decoded career: the tables a shipped database and a save give, held in memory column by
/// column until a writer puts them into a file.
/// </summary>
public sealed class CareerLayer
{
    private readonly List<CareerTable> _tables;

    public CareerLayer(IEnumerable<CareerTable> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        _tables = [.. tables];
    }

    /// <summary>The tables in the order they were added, which is the order a writer writes them.</summary>
    public IReadOnlyList<CareerTable> Tables => _tables;

    /// <summary>The table of that name, matched without case as SQLite matches it; null when absent.</summary>
    public CareerTable? Find(string name)
        => _tables.FirstOrDefault(table => string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a table, or puts it in the place of the table of the same name.</summary>
    internal void Put(CareerTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var at = _tables.FindIndex(t => string.Equals(t.Name, table.Name, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _tables[at] = table;
        else _tables.Add(table);
    }
}
