namespace IxreVia.Contracts.Import;

/// <summary>
/// A Football Manager database version and the folder that holds its data files.
/// </summary>
public sealed record FmDatabaseVersion(string Version, string Folder)
{
    /// <summary>
    /// These are paths only; existence is checked by IsUsable and the Has properties.
    /// </summary>
    public string PeopleDb => Path.Combine(Folder, "people_db.dat");
    public string ClientDb => Path.Combine(Folder, "client_db.dat");

    /// <summary>
    /// The language translations: <c>lang_update_db.dat</c> if the folder holds one,
    /// otherwise the base <c>lang_db.dat</c>.
    /// </summary>
    public string LanguageDb
    {
        get
        {
            var update = Path.Combine(Folder, "lang_update_db.dat");
            if (File.Exists(update)) return update;
            var @base = Path.Combine(Folder, "lang_db.dat");
            // If neither file is present, the update path is returned, so IsUsable is false and
            // IsBaseDatabase reports false.
            return File.Exists(@base) ? @base : update;
        }
    }

    /// <summary>Whether <see cref="LanguageDb"/> resolved to the base file.</summary>
    public bool IsBaseDatabase =>
        Path.GetFileName(LanguageDb).Equals("lang_db.dat", StringComparison.OrdinalIgnoreCase);

    public string ServerDb => Path.Combine(Folder, "server_db.dat");
    /// <summary>
    /// This is re-evaluated against the disk on every read and nothing is cached.
    /// </summary>
    public bool HasServerDb => File.Exists(ServerDb);

    /// <summary>
    /// The <c>pl_hist_dt.dat</c> file of the version folder; not every layout ships it.
    /// </summary>
    public string PlHistDt => Path.Combine(Folder, "pl_hist_dt.dat");
    public bool HasPlHistDt => File.Exists(PlHistDt);

    /// <summary>
    /// The competition data file <c>elladex/comps.dbc</c>, searched for in the version folder
    /// and its ancestors.
    /// </summary>
    public string? EllaDexDbc
    {
        get
        {
            var dir = new DirectoryInfo(Folder);
            // Depth 0 is the folder itself, so up to six directories are tried (the folder and
            // five ancestors), and the nearest match wins.
            for (var depth = 0; depth < 6 && dir is not null; depth++, dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "elladex", "comps.dbc");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }

    public bool HasEllaDex => EllaDexDbc is not null;

    /// <summary>
    /// The permanent world-rankings table (<c>dbc/permanent/world_rankings.dbc</c>), searched
    /// for in the version folder and up to two levels above it.
    /// </summary>
    public string? WorldRankingsDbc
    {
        get
        {
            var dir = new DirectoryInfo(Folder);
            // Three directories are tried: the folder, its parent and its grandparent, and the
            // first match wins.
            for (var depth = 0; depth < 3 && dir is not null; depth++, dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "dbc", "permanent", "world_rankings.dbc");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }

    /// <summary>Whether the three data files the importer cannot work without are present.</summary>
    public bool IsUsable =>
        File.Exists(PeopleDb) && File.Exists(ClientDb) && File.Exists(LanguageDb);
}
