using FMReader.Models;
using FMTools.Models;
using FMTools.Models.AllPositions;

namespace FMTools.Projection;

/// <summary>
/// Maps a position string (e.g. "AM (LC)", "M (RLC)") to the closest
/// position for the attribute-weighting pass.
///
/// Each group is parsed into a group code plus a bracketed side string.
/// Any central side ("C"), or no side at all, makes the player a true
/// centre; a left or right side with no centre is the wide variant.
///
/// Anything that cannot be mapped defaults to Central Midfielder (the widest
/// weighting set) with a note for the caller to surface.
/// </summary>
public static class PlayerPositionParser
{
    /// <summary>
    /// This method never returns null. The note is null on success and is set only when the default
    /// weighting was used.
    /// </summary>
    public static Position Parse(string? positionText, out string? note)
    {
        note = null;
        if (string.IsNullOrWhiteSpace(positionText))
        {
            note = "Position unknown; defaulted to Central Midfielder weighting.";
            return new CentralMidfielder();
        }

        // Multiple positions are comma-delimited; the primary (first) group
        // drives the projection weighting.
        var primaryGroup = SplitGroups(positionText).FirstOrDefault()?.Trim() ?? "";
        // A primary group that is blank, for example from input ", ST", maps to null and takes the
        // default path below.
        var mapped = MapGroup(primaryGroup);
        if (mapped is null)
        {
            note = $"Could not parse position '{positionText}'; defaulted to Central Midfielder weighting.";
            return new CentralMidfielder();
        }

        return mapped;
    }

    /// <summary>
    /// The player's full position set, deduplicated by model group.
    /// </summary>
    public static IReadOnlyList<Position> ParseAll(string? positionText)
    {
        if (string.IsNullOrWhiteSpace(positionText))
        {
            return Array.Empty<Position>();
        }

        // Deduplication is by runtime type, so "M (L), AM (R)" yields a single Winger. Results
        // keep the order of first appearance, and unmappable groups are dropped without a note.
        var seen = new HashSet<Type>();
        var result = new List<Position>();
        foreach (var group in SplitGroups(positionText))
        {
            var trimmed = group.Trim();
            // Stray or trailing commas produce empty groups, which are skipped here.
            if (trimmed.Length == 0)
            {
                continue;
            }

            var mapped = MapGroup(trimmed);
            if (mapped is not null && seen.Add(mapped.GetType()))
            {
                result.Add(mapped);
            }
        }

        return result;
    }

    /// <summary>
    /// The text is split only on commas outside brackets, so "AM (L,C), ST" gives "AM (L,C)" and "
    /// ST".
    /// </summary>
    private static IEnumerable<string> SplitGroups(string positionText)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < positionText.Length; i++)
        {
            var c = positionText[i];
            if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                // Clamping at zero means a stray ')' cannot make depth negative and block later
                // splits.
                depth = Math.Max(0, depth - 1);
            }
            else if (c == ',' && depth == 0)
            {
                yield return positionText[start..i];
                start = i + 1;
            }
        }

        // The final group is always yielded, and it is empty when the text ends with a comma.
        yield return positionText[start..];
    }

    /// <summary>
    /// Some sources use dashes for multi-word groups, others use spaces.
    /// Both should resolve.
    /// </summary>
    private static string NormaliseCode(string code) =>
        code.Replace('-', ' ').Trim() switch
        {
            "GOALKEEPER" => "GK",
            "DEFENDER" => "D",
            "WING BACK" => "WB",
            "DEFENSIVE MIDFIELDER" => "DM",
            "MIDFIELDER" => "M",
            "ATTACKING MIDFIELDER" => "AM",
            "STRIKER" or "FORWARD" => "ST",
            var other => other
        };

    private static Position? MapGroup(string group)
    {
        var parenOpen = group.IndexOf('(');
        // The code is uppercased before NormaliseCode is called, whose patterns match uppercase
        // text only.
        var primary = NormaliseCode((parenOpen >= 0 ? group[..parenOpen] : group).Trim().ToUpperInvariant());
        var duty = parenOpen >= 0
            ? group[(parenOpen + 1)..].TrimEnd(')').ToUpperInvariant()
            : "";

        // With "D (RLC)" the C is present, so the result is CentralDefender. With "D (RL)" the
        // result is FullBack, and plain "D" gives centre. A side string with none of L, R or C is
        // neither centre nor wide, so it falls to the central variant.
        var hasCentre = duty.Contains('C') || duty.Length == 0;
        var wide = !hasCentre && (duty.Contains('L') || duty.Contains('R'));

        return primary switch
        {
            "GK" => new Goalkeeper(),
            "D" => wide ? new FullBack() : new CentralDefender(),
            "WB" => new WingBack(),
            "DM" => new DefensiveMidfielder(),
            "M" => wide ? new Winger() : new CentralMidfielder(),
            "AM" => wide ? new Winger() : new AttackingMidfielder(),
            "ST" or "FW" or "CF" => new Striker(),
            _ => null
        };
    }
}
