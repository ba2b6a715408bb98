using System.Data;
using DuckDB.NET.Data;

namespace FMPlayerDb;

#region Writing into an attached file

public static partial class DuckCareer
{
    // Full path to the alias the file was first attached as in this process. An attachment made
    // again (after a write, a change or a detach) takes the same alias, so the sessions already
    // opened on the file, which USE that alias, read on.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);

    // Full path to the number of writer connections open on the file itself.
    private static readonly Dictionary<string, int> Writers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The alias to attach <paramref name="file"/> (a full path) as: the one it had when attached
    /// before, or a new one. A reused alias may name a changed file, so the query layouts cached
    /// under it are dropped. Called under <see cref="AttachGate"/>.
    /// </summary>
    private static string AliasFor(string file)
    {
        if (Aliases.TryGetValue(file, out string? alias))
        {
            PlayerQuery.ForgetSchema(alias);
            return alias;
        }
        return Aliases[file] = $"f{Interlocked.Increment(ref _aliases)}";
    }

    /// <summary>
    /// A connection, not yet open, to <paramref name="file"/> itself for writing. When the last
    /// writer on the file closes, a file this process has attached to the shared instance before is
    /// attached again (read-only, under its alias), so the sessions opened on it read it as written.
    /// A file held writable stays detached: <see cref="Open"/> gives writable connections for it.
    /// </summary>
    private static DuckDBConnection Writer(string file)
    {
        DuckDBConnection writer = new("Data Source=" + file);
        writer.StateChange += (_, change) =>
        {
            lock (AttachGate)
            {
                int open = Writers.GetValueOrDefault(file) + (change.CurrentState == ConnectionState.Open ? 1 : -1);
                Writers[file] = open;
                // The writer's database instance is closed by now, its changes checkpointed into the file.
                if (open == 0 && Aliases.ContainsKey(file) && !IsHeldWritable(file) && File.Exists(file))
                {
                    Attach(file);
                }
            }
        };
        return writer;
    }
}
#endregion
