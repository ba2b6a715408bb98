namespace FMPlayerDb;

/// <summary>
/// Whether a career file opened for reading has every column the reads rely on, so a file an
/// older importer built is refused when it is opened rather than on the first page that needs a
/// missing column.
/// </summary>
public static class PlayerQuerySchemaCheck
{
    /// <summary>
    /// Every column the current build creates in the checked tables that the file read through
    /// <paramref name="query"/> lacks, as <c>table.column</c>; empty for a current file.
    /// </summary>
    public static IReadOnlyList<string> MissingColumns(PlayerQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        return DuckSchema.MissingColumns(table => DuckCareer.Columns(query.Connection, table));
    }
}
