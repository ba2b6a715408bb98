namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Maps a player's free-text position summary (FM's ordered letter list, e.g.
/// "MC, AM/DM/ST") onto the squad screen's four position groups.
/// </summary>
public static class PositionGroupClassifier
{
    /// <summary>Goalkeeper.</summary>
    public const string Goalkeeper = "GK";

    /// <summary>Central defender.</summary>
    public const string Defender = "DF";

    /// <summary>Central, wide or defensive midfielder.</summary>
    public const string Midfielder = "MF";

    /// <summary>Striker.</summary>
    public const string Forward = "FW";

    /// <summary>
    /// Classifies one position token, reading only the part before any comma. Wingers
    /// are Midfielders, strikers are Forwards.
    /// </summary>
    public static string Classify(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Midfielder;

        // Only the text before the first comma counts, upper-cased so "st" matches like "ST".
        var code = token.Split(',')[0].Trim().ToUpperInvariant();

        if (code.Contains(Goalkeeper, StringComparison.Ordinal) ||
            code.StartsWith("GOALKEEPER", StringComparison.Ordinal))
            return Goalkeeper;

        // DM before D: "DM" also starts with D.
        if (code.Contains("DM", StringComparison.Ordinal) ||
            code.StartsWith("DEFENSIVE MIDFIELDER", StringComparison.Ordinal))
            return Midfielder;

        // Forwards are settled before the D test, so only codes without ST, FW or CF reach it.
        if (code.Contains("ST", StringComparison.Ordinal) || code.Contains(Forward, StringComparison.Ordinal) || code.Contains("CF", StringComparison.Ordinal))
            return Forward;

        // Reached only once DM is ruled out, so "D" and "WB" become Defenders.
        if (code.StartsWith('D') || code.Contains("WB", StringComparison.Ordinal) || code.Contains("WING-BACK", StringComparison.Ordinal))
            return Defender;

        // M, AM and anything unrecognised fall to Midfielder.
        return Midfielder;
    }

    /// <summary>The distinct groups across every token of a summary, de-duplicated.</summary>
    public static IEnumerable<string> ClassifyAll(string positionSummary)
    {
        if (string.IsNullOrWhiteSpace(positionSummary))
        {
            return [Midfielder];
        }

        // FM lists eligibility as positional options like "AM (C), ST (C)" or "DM (C), M (C)". Strip each option's bracketed qualifier first,
        // otherwise its letters leak into the code and misread the position.
        var codes = System.Text.RegularExpressions.Regex.Replace(positionSummary, @"\([^)]*\)", string.Empty)
	        .Split([',', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
	        .Select(Classify)
	        .Distinct()
	        .DefaultIfEmpty(Midfielder);
        // For "AM (C), ST (C)" the brackets go, leaving "AM" and "ST", which gives MF and FW. A
        // summary made only of brackets yields no codes and falls back to Midfielder.
        return codes;
    }

    /// <summary>Classifies one formation slot position by its key.</summary>
    public static string Classify(SquadPositionOption position) => position.Key switch
    {
        Goalkeeper => Goalkeeper,
        "CB" or "FB" or "WB" => Defender,
        "ST" => Forward,
        _ => Midfielder,
    };

    /// <summary>Section heading for a group.</summary>
    public static string DisplayName(string group) => group switch
    {
        Goalkeeper => "Goalkeepers",
        Defender => "Defenders",
        Forward => "Attackers",
        _ => "Midfielders",
    };
}
