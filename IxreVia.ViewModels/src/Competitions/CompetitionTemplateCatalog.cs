using IxreVia.Contracts;

namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// What a template needs to know about one competition: the trophy it stands
/// for, its art, and the competition ids and names FM gives that trophy.
/// </summary>
public sealed record TrackedCompetition(string Key, string Name, string Art, IReadOnlyList<uint> Ids,
    IReadOnlyList<string> Aliases);

/// <summary>
/// A named starter taking a chosen target list and laying it out as a track.
///
/// A template keeps <i>presentation</i> only: a group of rows (<see cref="Legs"/>)
/// and the trophies each row stands for. <i>Membership</i> — what is actually in
/// the track — is resolved at apply time from the world's own competition feed.
/// </summary>
public sealed record ChallengeTemplate(string Key, string Name, string Blurb,
    string Unit, IReadOnlyList<ChallengeLeg>? Legs)
{
    /// <summary>No fixed shape — the user's own list.</summary>
    public bool IsCustom => Legs is null;

    /// <summary>
    /// Lets a template display its name wherever it is rendered as plain text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Every table here is built once, when the type is first used, and is never changed afterwards.
/// </summary>
public static class CompetitionTemplateCatalog
{
    /// <summary>The default pick — the one everyone's career is chasing.</summary>
    public const string DefaultKey = "pentagon";

    /// <summary>The user's own list, starting empty — nothing from any template.</summary>
    public const string CustomKey = "custom";

    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    public static TrackedCompetition? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// The trophy art for a competition's mod-independent identity, or empty when
    /// no shipped trophy stands for it.
    /// </summary>
    public static string ArtFor(ImportedCompetition competition)
        => Resolve(competition)?.Art ?? string.Empty;

    /// <summary>
    /// The trophy art for a raw (id, name) pair rather than an
    /// <see cref="ImportedCompetition"/>.
    /// </summary>
    public static string ArtFor(long id, string name)
    {
        // The range check keeps the cast from wrapping. Without it, 4294967307 would become 11 and
        // resolve to the Premier League. Out-of-range ids go straight to the name lookup, so name
        // must then be non-null.
        TrackedCompetition? tracked = id is >= 0 and <= uint.MaxValue && ById.TryGetValue((uint)id, out var byId)
            ? byId
            : ByAlias.TryGetValue(name, out var byName) ? byName : null;
        // Empty, never null, when neither the id nor the name is known.
        return tracked?.Art ?? string.Empty;
    }

    /// <summary>
    /// Id wins over any name, and Name wins over ShortName. The raw-pair overload has no short
    /// name, so it stops after one name lookup.
    /// </summary>
    private static TrackedCompetition? Resolve(ImportedCompetition competition)
        => ById.TryGetValue(competition.Id, out var byId) ? byId
         : ByAlias.TryGetValue(competition.Name, out var byName) ? byName
         : ByAlias.TryGetValue(competition.ShortName, out var byShort) ? byShort
         : null;

    /// <summary>
    /// The world's competition matching <paramref name="wanted"/>: first by a
    /// declared id, then by name or short name.
    /// </summary>
    public static ImportedCompetition? Match(TrackedCompetition wanted, IReadOnlyList<ImportedCompetition> loaded)
        => loaded.FirstOrDefault(c => wanted.Ids.Contains(c.Id))
        ?? loaded.FirstOrDefault(c => wanted.Aliases.Contains(c.Name, StringComparer.OrdinalIgnoreCase)
                                   || wanted.Aliases.Contains(c.ShortName, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Any unknown key falls back to the first template, so that entry doubles as the default and
    /// should stay "pentagon".
    /// </summary>
    public static ChallengeTemplate Template(string key)
        => Templates.FirstOrDefault(t => t.Key == key) ?? Templates[0];

    /// <summary>
    /// Must stay above the lookup tables below, because static initializers run in textual order.
    /// If moved below them, those tables would read a null array and type initialization would
    /// fail. Ids and aliases must be unique across all entries, or the tables below throw.
    /// </summary>
    private static readonly TrackedCompetition[] Competitions =
    {
        new("epl", "Premier League", "epl", [11], ["Premier League", "English Premier Division"]),
        new("facup", "FA Cup", "facup", [1301426], ["English FA Cup", "FA Cup"]),
        new("laliga", "LaLiga", "laliga", [67], ["Spanish First Division", "LaLiga", "La Liga"]),
        new("copadelrey", "Copa del Rey", "copadelrey", [1301422], ["Spanish Cup", "Copa del Rey"]),
        new("seriea", "Serie A", "seriea", [32], ["Italian Serie A", "Serie A"]),
        new("coppaitalia", "Coppa Italia", "coppaitalia", [1301412], ["Italian Cup", "Coppa Italia"]),
        new("bundesliga", "Bundesliga", "bundesliga", [22], ["Bundesliga"]),
        new("dfbpokal", "DFB-Pokal", "dfbpokal", [1301410], ["German Cup", "DFB-Pokal"]),
        new("ligue1", "Ligue 1", "ligue1", [16], ["Ligue 1", "Ligue 1 McDonald's", "French First Division"]),
        new("coupedefrance", "Coupe de France", "coupedefrance", [1301407], ["French Cup", "Coupe de France"]),
        new("primeiraliga", "Primeira Liga", "primeiraliga", [60], ["Portuguese Premier League", "Primeira Liga", "Liga Portugal"]),
        new("tacadeportugal", "Taça de Portugal", "tacadeportugal", [1301421], ["Portuguese Cup", "Taça de Portugal", "PT Cup"]),
        new("ucl", "UEFA Champions League", "ucl", [1301394], ["UEFA Champions League"]),
        new("uel", "UEFA Europa League", "uel", [1301396], ["UEFA Europa League"]),
        new("libertadores", "CONMEBOL Libertadores", "libertadores", [102415], ["Copa Libertadores", "CONMEBOL Libertadores"]),
        new("concacaf", "Concacaf Champions Cup", "concacaf", [51002641], ["North American Champions Cup", "Concacaf Champions Cup", "CONCACAF Champions League"]),
        new("afc", "AFC Champions League Elite", "afc", [127286], ["Asian Champions League Elite", "AFC Champions League Elite", "AFC Champions League"]),
        new("caf", "CAF Champions League", "caf", [127299], ["African Champions League", "CAF Champions League"]),
    };

    /// <summary>
    /// Keys match ordinally and with case, so "EPL" does not find "epl".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TrackedCompetition> ByKey =
        Competitions.ToDictionary(c => c.Key, StringComparer.Ordinal);

    /// <summary>
    /// ToDictionary throws on a repeated id, so two entries sharing an id would break the whole
    /// catalog at first use.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, TrackedCompetition> ById =
        Competitions.SelectMany(c => c.Ids.Select(id => (id, c))).ToDictionary(e => e.id, e => e.c);

    /// <summary>
    /// Aliases collide ignoring case. "LaLiga" and "laliga" on different entries would throw, but
    /// "La Liga" and "LaLiga" are distinct keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TrackedCompetition> ByAlias =
        Competitions.SelectMany(c => c.Aliases.Select(a => (a, c))).ToDictionary(e => e.a, e => e.c, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Order matters: the first entry is the fallback in Template, and the list is shown in this
    /// order.
    /// </summary>
    public static IReadOnlyList<ChallengeTemplate> Templates { get; } =
    [
        new("pentagon", "Pentagon",
            "The champion of every continent: five confederations, five trophies, no substitutes.",
            "continents", [
                new("Europe", "Europe", "", ["ucl"]),
                new("South America", "", "", ["libertadores"]),
                new("North America", "", "", ["concacaf"]),
                new("Africa", "", "", ["caf"]),
                new("Asia", "", "", ["afc"]),
            ]),
        new("glory-fra", "Glory Hunter (France)",
            "Five league-and-cup doubles, then the two European nights. Four doubles are fixed; the fifth is France here, Portugal in the other variant.",
            "legs", [
                new("England", "England", "double", ["epl", "facup"]),
                new("Spain", "Spain", "double", ["laliga", "copadelrey"]),
                new("Italy", "Italy", "double", ["seriea", "coppaitalia"]),
                new("Germany", "Germany", "double", ["bundesliga", "dfbpokal"]),
                new("France", "France", "double", ["ligue1", "coupedefrance"]),
                new("Europe", "Europe", "pair", ["ucl", "uel"]),
            ]),
        new("glory-por", "Glory Hunter (Portugal)",
            "Five league-and-cup doubles, then the two European nights. Four doubles are fixed; the fifth is Portugal here, France in the other variant.",
            "legs", [
                new("England", "England", "double", ["epl", "facup"]),
                new("Spain", "Spain", "double", ["laliga", "copadelrey"]),
                new("Italy", "Italy", "double", ["seriea", "coppaitalia"]),
                new("Germany", "Germany", "double", ["bundesliga", "dfbpokal"]),
                new("Portugal", "Portugal", "double", ["primeiraliga", "tacadeportugal"]),
                new("Europe", "Europe", "pair", ["ucl", "uel"]),
            ]),
        new(CustomKey, "Custom",
            "Your own list. Add whatever your career is actually chasing — nothing here has to add up to anything.",
            "won", null),
    ];
}
