using System.Text;
using System.Text.RegularExpressions;

namespace FMPlayerDb;

/// <summary>
/// Turns the schema's SQLite-style DDL into DuckDB DDL, so one set of table definitions serves
/// both engines.
/// </summary>
/// <remarks>
/// <para>
/// SQLite's INTEGER is 64-bit and its REAL a double, so they become BIGINT and DOUBLE; TEXT becomes
/// VARCHAR. COLLATE NOCASE, primary keys, UNIQUE and defaults carry over as written.
/// </para>
/// <para>
/// What DuckDB has no use for is dropped: comments, PRAGMA statements, AUTOINCREMENT and WITHOUT
/// ROWID. Foreign keys are dropped too: SQLite leaves them unenforced unless a connection turns
/// them on, and the schema's writers rely on that.
/// </para>
/// </remarks>
public static partial class DuckDdl
{
    /// <summary>
    /// The DuckDB form of <paramref name="sqliteDdl"/>, one or more statements, each ending in a
    /// semicolon.
    /// </summary>
    /// <param name="catalog">The database the tables and indexes are created in; null for the
    /// connection's current one.</param>
    /// <param name="indexes">Whether the statements' CREATE INDEX lines are kept.</param>
    public static string CreateTable(string sqliteDdl, string? catalog = null, bool indexes = true)
    {
        ArgumentNullException.ThrowIfNull(sqliteDdl);
        var output = new StringBuilder();
        foreach (string statement in Statements(sqliteDdl))
        {
            string translated;
            if (PragmaStatement().IsMatch(statement))
            {
                continue;
            }

            if (CreateIndexStatement().Match(statement) is { Success: true } index)
            {
                if (!indexes)
                {
                    continue;
                }

                translated = catalog is null
                    ? statement
                    : statement[..index.Groups["on"].Index] + Qualify(index.Groups["on"].Value, catalog)
                      + statement[(index.Groups["on"].Index + index.Groups["on"].Length)..];
            }
            else if (CreateTableStatement().Match(statement) is { Success: true } table)
            {
                string head = catalog is null
                    ? statement[..(table.Groups["name"].Index + table.Groups["name"].Length)]
                    : statement[..table.Groups["name"].Index] + Qualify(table.Groups["name"].Value, catalog);
                translated = head + TableBody(statement[(table.Groups["name"].Index + table.Groups["name"].Length)..]);
            }
            else
            {
                translated = statement;
            }

            output.Append(translated.Trim()).Append(";\n");
        }

        return output.ToString();
    }

    /// <summary>
    /// The DuckDB form of a SQLite column type, for a column added to a table that exists. DuckDB
    /// takes no constraint in ALTER TABLE ... ADD COLUMN, so NOT NULL is dropped; a DEFAULT stays
    /// and still fills the rows already there. For example, "INTEGER NOT NULL DEFAULT 0" gives
    /// "BIGINT DEFAULT 0".
    /// </summary>
    public static string ColumnType(string sqliteType)
    {
        ArgumentNullException.ThrowIfNull(sqliteType);
        return NotNull().Replace(Types(sqliteType), "").Trim();
    }

    /// <summary>
    /// The column list and trailing clauses of a CREATE TABLE, with the types mapped and the
    /// SQLite-only clauses dropped.
    /// </summary>
    private static string TableBody(string body)
    {
        body = WithoutRowId().Replace(body, "");
        body = Autoincrement().Replace(body, "");
        body = TableForeignKey().Replace(body, "");
        body = ColumnReference().Replace(body, "");
        return Types(body);
    }

    private static string Types(string text)
    {
        text = IntegerType().Replace(text, "BIGINT");
        text = RealType().Replace(text, "DOUBLE");
        return TextType().Replace(text, "VARCHAR");
    }

    private static string Qualify(string name, string catalog)
        => name.Contains('.') ? name : $"{catalog}.main.{name}";

    /// <summary>
    /// The statements of a script, comments removed, split at semicolons outside quotes.
    /// </summary>
    internal static IEnumerable<string> Statements(string script)
    {
        var current = new StringBuilder();
        for (int i = 0; i < script.Length; i++)
        {
            char c = script[i];
            // A comment runs to the end of its line; quotes inside one (FM's, don't) are text.
            if (c == '-' && i + 1 < script.Length && script[i + 1] == '-')
            {
                while (i < script.Length && script[i] != '\n')
                {
                    i++;
                }

                current.Append('\n');
                continue;
            }

            if (c == '/' && i + 1 < script.Length && script[i + 1] == '*')
            {
                int end = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? script.Length : end + 1;
                current.Append(' ');
                continue;
            }

            if (c is '\'' or '"')
            {
                // A quoted string or identifier is copied whole; a doubled quote stays inside it.
                int start = i;
                for (i++; i < script.Length; i++)
                {
                    if (script[i] != c)
                    {
                        continue;
                    }

                    if (i + 1 < script.Length && script[i + 1] == c)
                    {
                        i++;
                        continue;
                    }

                    break;
                }

                current.Append(script, start, Math.Min(i, script.Length - 1) - start + 1);
                continue;
            }

            if (c == ';')
            {
                if (current.ToString().Trim() is { Length: > 0 } statement)
                {
                    yield return statement;
                }

                current.Clear();
                continue;
            }

            current.Append(c);
        }

        if (current.ToString().Trim() is { Length: > 0 } last)
        {
            yield return last;
        }
    }

    [GeneratedRegex(@"^\s*PRAGMA\b", RegexOptions.IgnoreCase)]
    private static partial Regex PragmaStatement();

    [GeneratedRegex(@"^\s*CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?\S+\s+ON\s+(?<on>[\w.""]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CreateIndexStatement();

    [GeneratedRegex(@"^\s*CREATE\s+(?:TEMP(?:ORARY)?\s+)?TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>[\w.""]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTableStatement();

    [GeneratedRegex(@"\s+WITHOUT\s+ROWID\b", RegexOptions.IgnoreCase)]
    private static partial Regex WithoutRowId();

    [GeneratedRegex(@"\s+AUTOINCREMENT\b", RegexOptions.IgnoreCase)]
    private static partial Regex Autoincrement();

    /// <summary>A table-level foreign key with the comma before it.</summary>
    [GeneratedRegex(@",\s*FOREIGN\s+KEY\s*\([^)]*\)\s*REFERENCES\s+[\w""]+\s*(?:\([^)]*\))?(?:\s+ON\s+(?:DELETE|UPDATE)\s+(?:CASCADE|RESTRICT|NO\s+ACTION|SET\s+NULL|SET\s+DEFAULT))*", RegexOptions.IgnoreCase)]
    private static partial Regex TableForeignKey();

    /// <summary>A column-level REFERENCES clause.</summary>
    [GeneratedRegex(@"\s+REFERENCES\s+[\w""]+\s*(?:\([^)]*\))?(?:\s+ON\s+(?:DELETE|UPDATE)\s+(?:CASCADE|RESTRICT|NO\s+ACTION|SET\s+NULL|SET\s+DEFAULT))*", RegexOptions.IgnoreCase)]
    private static partial Regex ColumnReference();

    [GeneratedRegex(@"\s*\bNOT\s+NULL\b", RegexOptions.IgnoreCase)]
    private static partial Regex NotNull();

    [GeneratedRegex(@"\bINTEGER\b")]
    private static partial Regex IntegerType();

    [GeneratedRegex(@"\bREAL\b")]
    private static partial Regex RealType();

    [GeneratedRegex(@"\bTEXT\b")]
    private static partial Regex TextType();
}
