/*
 * Builds the list of build position options once, from Positions.All. Each option has its type
 * name as Id, a humanised display name, a short match engine key and its in-possession roles
 * sorted by display name. Lookups turn an Id, a short key such as "CB", or a free-text position
 * summary into one of those options. A summary is parsed first by the words before any bracket,
 * using the bracketed flank code to tell central from wide, then by its comma-separated
 * abbreviation codes. A lookup that matches nothing returns null.
 */
using FMTools.Models;
using FMTools.Models.AllPositions;
using FMTools.Suitability;

namespace FMTools.Builder;

public static class PlayerBuildCatalog
{
    /// <summary>
    /// Exact, case-sensitive match on Id; scans Positions in order and returns the first hit.
    /// </summary>
    public static BuildPositionOption? Find(string id)
        => Positions.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The key is trimmed and upper-cased, so " cb " finds CentralDefender; an unknown key maps to
    /// an empty Id, which matches no type name and so gives null.
    /// </summary>
    public static BuildPositionOption? ForPositionKey(string? positionKey)
        => string.IsNullOrWhiteSpace(positionKey)
            ? null
            : Find(positionKey.Trim().ToUpperInvariant() switch
            {
                "GK" => nameof(Goalkeeper),
                "CB" => nameof(CentralDefender),
                "FB" => nameof(FullBack),
                "WB" => nameof(WingBack),
                "DM" => nameof(DefensiveMidfielder),
                "CM" => nameof(CentralMidfielder),
                "AM" => nameof(AttackingMidfielder),
                "W" => nameof(Winger),
                "ST" => nameof(Striker),
                _ => string.Empty
            });

    public static BuildPositionOption? ForPositionSummary(string? positionSummary)
    {
        if (string.IsNullOrWhiteSpace(positionSummary))
            return null;

        // Example "Defender (R)": head "DEFENDER", flank code "R", not central, so FullBack;
        // "Defender (RLC)" has a C and gives CentralDefender.
        var open = positionSummary.IndexOf('(');
        var head = Letters(open >= 0 ? positionSummary[..open] : positionSummary);
        var close = open >= 0 ? positionSummary.IndexOf(')', open) : -1;
        // With no ')' after the '(', close is -1, the flank code stays empty and the position
        // counts as central.
        var flankCode = close > open ? Letters(positionSummary[(open + 1)..close]) : string.Empty;
        var central = flankCode.Length == 0 || flankCode.Contains('C');
        var byName = ClassifyName(head, central);
        if (byName != null)
            return Find(byName);

        // Flat abbreviations name the flank in the code: DR/DL full-back,
        // WBR/WBL wing-back, DMR/DML defensive mid.
        foreach (var token in positionSummary.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Letters strips spaces and brackets, so " AM (L)" becomes "AML", which has no C and
            // gives Winger.
            var code = Letters(token);
            if (code.Length == 0)
                continue;
            var byCode = ClassifyCode(code);
            if (byCode != null)
                return Find(byCode);
        }
        return null;
    }

    /// <summary>
    /// Order matters: "DEFENSIVEMIDFIELDER" and "ATTACKINGMIDFIELDER" both contain "MIDFIELDER", so
    /// they are tested before it. Head has spaces removed, so "Wing Back" arrives as "WINGBACK".
    /// </summary>
    private static string? ClassifyName(string head, bool central)
    {
        if (head.Contains("GOALKEEPER", StringComparison.Ordinal))
            return nameof(Goalkeeper);
        if (head.Contains("WINGBACK", StringComparison.Ordinal))
            return nameof(WingBack);
        if (head.Contains("DEFENSIVEMIDFIELDER", StringComparison.Ordinal))
            return nameof(DefensiveMidfielder);
        if (head.Contains("ATTACKINGMIDFIELDER", StringComparison.Ordinal))
            return central ? nameof(AttackingMidfielder) : nameof(Winger);
        if (head.Contains("DEFENDER", StringComparison.Ordinal))
            return central ? nameof(CentralDefender) : nameof(FullBack);
        if (head.Contains("MIDFIELDER", StringComparison.Ordinal))
            return central ? nameof(CentralMidfielder) : nameof(Winger);
        if (head.Contains("STRIKER", StringComparison.Ordinal) || head.Contains("FORWARD", StringComparison.Ordinal))
            return nameof(Striker);
        return null;
    }

    /// <summary>
    /// Two-letter prefixes are tested before the bare "D" and "M", so "DML" is a defensive
    /// midfielder and not a defender. A C anywhere marks the code central: "DR" gives FullBack,
    /// "DC" gives CentralDefender, and "MC" gives CentralMidfielder.
    /// </summary>
    private static string? ClassifyCode(string code)
    {
        var central = code.Contains('C');
        if (code.StartsWith("GK", StringComparison.Ordinal))
            return nameof(Goalkeeper);
        if (code.StartsWith("WB", StringComparison.Ordinal))
            return nameof(WingBack);
        if (code.StartsWith("DM", StringComparison.Ordinal))
            return nameof(DefensiveMidfielder);
        if (code.StartsWith("AM", StringComparison.Ordinal))
            return central ? nameof(AttackingMidfielder) : nameof(Winger);
        if (code.StartsWith("ST", StringComparison.Ordinal) || code.StartsWith("FW", StringComparison.Ordinal) || code.StartsWith("CF", StringComparison.Ordinal))
            return nameof(Striker);
        if (code.StartsWith("D", StringComparison.Ordinal))
            return central ? nameof(CentralDefender) : nameof(FullBack);
        if (code.StartsWith("M", StringComparison.Ordinal))
            return central ? nameof(CentralMidfielder) : nameof(Winger);
        return null;
    }

    /// <summary>
    /// Keeps letters only, upper-cased invariantly, so digits, slashes, spaces and brackets are
    /// removed.
    /// </summary>
    private static string Letters(string value)
        => new(value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// ForPositionKey maps these same short keys back to type names, so the two must change
    /// together; a type missing here uses its own name as key in Build.
    /// </summary>
    private static readonly Dictionary<string, string> MatchEngineKeys = new(StringComparer.Ordinal)
    {
        [nameof(Goalkeeper)] = "GK",
        [nameof(CentralDefender)] = "CB",
        [nameof(FullBack)] = "FB",
        [nameof(WingBack)] = "WB",
        [nameof(DefensiveMidfielder)] = "DM",
        [nameof(CentralMidfielder)] = "CM",
        [nameof(AttackingMidfielder)] = "AM",
        [nameof(Winger)] = "W",
        [nameof(Striker)] = "ST",
    };

    /// <summary>
    /// Static initialisers run in declaration order, so MatchEngineKeys above is already filled
    /// when Build runs; moving this property above that field would make Build read a null
    /// dictionary.
    /// </summary>
    public static IReadOnlyList<BuildPositionOption> Positions { get; } = Build();

    private static IReadOnlyList<BuildPositionOption> Build()
    {
        var result = new List<BuildPositionOption>();
        foreach (var position in FMTools.Models.Positions.All)
        {
            var typeName = position.GetType().Name;
            // Roles are sorted by display name with ordinal comparison, so upper-case letters sort
            // before lower-case ones.
            var roleOptions = position.InPossessionRoles
                .Select(role => new BuildRoleOption(role, role.GetType().Name, DisplayNameFormatter.Humanize(role.GetType().Name)))
                .OrderBy(role => role.DisplayName, StringComparer.Ordinal)
                .ToArray();
            result.Add(new BuildPositionOption(
                position,
                typeName,
                DisplayNameFormatter.Humanize(typeName),
                MatchEngineKeys.GetValueOrDefault(typeName, typeName),
                roleOptions));
        }
        return result;
    }
}
