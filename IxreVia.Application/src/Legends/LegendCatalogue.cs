/*
 * Turns JSON candidate files into LegendCandidate records. Read opens each existing file and
 * passes every entry of its "players" array to ReadOne. ReadOne takes each value from the first
 * source that has it: the abilityOverride member, then the authored member or the identity member,
 * then the player row deserialised from the "player" member, then a zero, null or empty default.
 * The helper methods translate authored snake_case keys into the save's column names and position
 * codes. Every problem they meet is added as a readable line to that candidate's warnings list
 * rather than thrown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using FMPlayerDb.Legends;
using FMTools.Projection;

using IxreVia.Application.Intake;
using IxreVia.Contracts;

namespace IxreVia.Application.Legends;

/// <summary>
/// Reads the *authored* member of a candidate file — the author's own numbers for a
/// player — falling back to the player row where the file has none.
/// </summary>
public static class LegendCatalogue
{
    /// <summary>
    /// The eight personality columns, in order. They are positional: nothing on disk
    /// names the column.
    /// </summary>
    public static readonly string[] PersonalityOrder =
        ["Adaptability", "Ambition", "Loyalty", "Pressure", "Professionalism", "Sportsmanship", "Temperament", "Controversy"];

    /// <summary>The five record-hidden columns.</summary>
    public static readonly string[] RecordHiddenColumns =
        ["Consistency", "ImportantMatches", "InjuryProneness", "Dirtiness", "Versatility"];

    /// <summary>The same five as the authored file spells them.</summary>
    private static readonly string[] AuthoredRecordHidden =
        ["consistency", "important_matches", "injury_proneness", "dirtiness", "versatility"];

    /// <summary>
    /// The positions the author names, spelled the way the save has them.
    /// </summary>
    private static readonly Dictionary<string, string> AuthoredPositions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["goalkeeper"] = "GK",
        ["defender_left"] = "DL",
        ["defender_centre"] = "DC",
        ["defender_right"] = "DR",
        ["defensive_midfielder"] = "DM",
        ["midfielder_left"] = "ML",
        ["midfielder_centre"] = "MC",
        ["midfielder_right"] = "MR",
        ["attacking_midfielder_left"] = "AML",
        ["attacking_midfielder_centre"] = "AMC",
        ["attacking_midfielder_right"] = "AMR",
        ["striker"] = "ST",
        ["wing_back_left"] = "WBL",
        ["wing_back_right"] = "WBR",
    };

    /// <summary>
    /// The two keys that do not fall out of the underscore rule.
    /// </summary>
    private static readonly Dictionary<string, AttributeType> AuthoredAttributeExceptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rushing_out"] = AttributeType.RushingOutTendency,
        ["tendency_to_punch"] = AttributeType.PunchingTendency,
    };

    /// <summary>Reads every listed file, in order.</summary>
    public static IReadOnlyList<LegendCandidate> Read(params string[] paths)
    {
        // A null array throws, but null or nonexistent paths inside it are skipped without any
        // warning.
        ArgumentNullException.ThrowIfNull(paths);

        List<LegendCandidate> candidates = [];
        foreach (string path in paths.Where(File.Exists))
        {
            // Each file must parse as a JSON object with a "players" array; invalid JSON, or a
            // file without that array, throws and stops the whole read.
            JsonObject document = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            foreach (JsonObject node in document["players"]!.AsArray().Select(n => n!.AsObject()))
            {
                // Only the file name is kept as the source, so two files with the same name in
                // different folders cannot be told apart.
                candidates.Add(ReadOne(node, Path.GetFileName(path)));
            }
        }
        return candidates;
    }

    private static LegendCandidate ReadOne(JsonObject node, string source)
    {
        List<string> warnings = [];
        // The "?" placeholder only labels the candidate; SplitName reads "name" again separately.
        string name = (string?)node["name"] ?? "?";

        // Each of these members is optional, but AsObject throws if one is present and is not a
        // JSON object.
        JsonObject? over = node["abilityOverride"]?.AsObject();
        JsonObject? authored = node["authored"]?.AsObject();
        JsonObject? player = node["player"]?.AsObject();
        JsonObject? identity = node["identity"]?.AsObject();

        // Without a "player" member there is no row, so every later fallback to the row yields
        // nothing.
        PlayerRow? row = player is null ? null : Deserialise(player);

        // For example, if abilityOverride lacks currentAbility and authored has 150, the result is
        // 150. If neither has it, the row's value is used, and with no row the result is 0.
        int current = (int?)over?["currentAbility"] ?? (int?)authored?["currentAbility"] ?? row?.CurrentAbility ?? 0;
        int potential = (int?)over?["potentialAbility"] ?? (int?)authored?["potentialAbility"] ?? row?.PotentialAbility ?? 0;

        // The same warnings list is passed to each helper, so the warnings stay in the order the
        // helpers ran.
        Dictionary<string, int> attributes = Attributes(over, authored, row, warnings);
        if (attributes.Count == 0)
        {
            warnings.Add("no attributes could be read — he would arrive with the host's own");
        }

        var positions = Positions(authored, row, warnings);
        var personality = Personality(identity, authored, warnings);

        // The height is looked up under authored.identity, not under the top-level identity member
        // that supplies date of birth and nation.
        int? height = (int?)authored?["identity"]?["height_cm"] ?? row?.HeightCm;

        var club = node["homeClub"]?.AsObject();
        // Only a literal true counts as a free agent; a missing value or false does not.
        bool free = (bool?)club?["freeAgent"] == true;
        long clubId = (long?)club?["clubId"] ?? 0;
        // The warning does not stop the candidate; it is still returned, with HomeClubId 0.
        if (!free && clubId <= 0)
        {
            warnings.Add("home club is not resolved to an id — no host can be searched for");
        }

        var (first, surname) = SplitName(node, row);
        var aliases = node["nameAliases"]?.AsObject();
        var vitals = authored?["identity"]?.AsObject();

        // Here the top-level identity member wins over the authored identity block, which is the
        // reverse of the order used for height.
        string? dateOfBirth = (string?)identity?["dateOfBirth"] ?? (string?)vitals?["date_of_birth"] ?? row?.DateOfBirth;
        int nation = (int?)identity?["nationId"] ?? row?.NationId ?? 0;
        string? nationName = (string?)identity?["nationName"] ?? (string?)vitals?["nationality"] ?? row?.NationName;
        var (left, right) = Feet(authored, row);
        // This approximate age has no row fallback and stays null when the authored file lacks it.
        int? sourceAge = (int?)vitals?["source_age_approx"];

        return new LegendCandidate(
            Name: name,
            HomeClub: (string?)club?["name"] ?? "(none)",
            HomeClubId: clubId,
            FreeAgent: free,
            CurrentAbility: current,
            PotentialAbility: potential,
            Attributes: attributes,
            Positions: positions,
            Personality: personality,
            HeightCm: height,
            FirstName: first,
            Surname: surname,
            FirstNameAliases: Aliases(aliases, "firstName"),
            SurnameAliases: Aliases(aliases, "surname"),
            PortraitFile: (string?)node["portrait"]?["file"],
            Source: source,
            Warnings: warnings,
            DateOfBirth: dateOfBirth,
            NationId: nation,
            NationName: nationName,
            LeftFoot: left,
            RightFoot: right,
            ApproximateAge: sourceAge);
    }

    /// <summary>
    /// The authored per-foot strength, else the row's, else nothing.
    /// </summary>
    private static (int Left, int Right) Feet(JsonObject? authored, PlayerRow? row)
    {
        // If an authored footStrength object exists, it replaces the row entirely. For example,
        // {"left":12} gives (12, 0) even when the row has a right-foot value.
        if (authored?["footStrength"] is JsonObject foot)
        {
            return ((int?)foot["left"] ?? 0, (int?)foot["right"] ?? 0);
        }
        return row is null ? (0, 0) : (row.LeftFoot, row.RightFoot);
    }

    /// <summary>
    /// Every authored attribute, by column name.
    /// </summary>
    private static Dictionary<string, int> Attributes(JsonObject? over, JsonObject? authored, PlayerRow? row, List<string> warnings)
    {
        // An override from the authoring tool wins outright.
        if (over?["attributes"] is JsonObject edit)
        {
            // Override keys must already be AttributeType names. Unknown keys and non-integer
            // values are dropped without a warning.
            Dictionary<string, int> fromOverride = new(StringComparer.Ordinal);
            foreach ((string column, JsonNode? value) in edit)
            {
                if (Enum.TryParse<AttributeType>(column, out AttributeType attribute) && value is not null && TryLevel(value, out int level))
                {
                    fromOverride[attribute.ToString()] = level;
                }
            }
            // Returning here means the authored attributes, hiddenAttributes and row are never
            // consulted once an override object exists, even an empty one.
            return fromOverride;
        }

        if (authored?["attributes"] is JsonObject attributes)
        {
            Dictionary<string, int> flat = new(StringComparer.Ordinal);
            // The group names (the outer keys) are ignored, and only their members are flattened
            // into one map.
            foreach (var (_, value) in attributes)
            {
                if (value is not JsonObject group)
                {
                    continue;
                }

                foreach ((string key, JsonNode? level) in group)
                {
                    // Non-integer levels are skipped before the key is checked, so they never
                    // produce an unknown-attribute warning.
                    if (!TryLevel(level, out int number))
                    {
                        continue;
                    }
                    if (!TryAuthoredAttribute(key, out AttributeType attribute))
                    {
                        warnings.Add($"attribute '{key}' is not one this project knows — skipped");
                        continue;
                    }
                    // If two groups give the same attribute, the later group overwrites the
                    // earlier one.
                    flat[attribute.ToString()] = number;
                }
            }

            // The five record-hidden values ride under their own names in this file.
            if (authored["hiddenAttributes"] is JsonObject record)
            {
                // RecordHiddenColumns and AuthoredRecordHidden are matched by index, so the two
                // arrays must keep the same order and length.
                for (int i = 0; i < RecordHiddenColumns.Length; i++)
                {
                    if (TryLevel(record[AuthoredRecordHidden[i]], out int value))
                    {
                        flat[RecordHiddenColumns[i]] = value;
                    }
                }
            }

            return flat;
        }

        // The row fallback applies only when neither an override nor an authored attributes object
        // exists.
        return row is null ? new(StringComparer.Ordinal) : PlayerRowAttributes.ByColumnName(PlayerRowAttributes.Flatten(row));
    }

    private static bool TryAuthoredAttribute(string key, out AttributeType attribute)
    {
        if (AuthoredAttributeExceptions.TryGetValue(key, out attribute))
        {
            return true;
        }
        // For example, "first_touch" becomes "FirstTouch" before parsing. RemoveEmptyEntries drops
        // the empty parts that doubled or trailing underscores would leave, so part[0] always
        // exists.
        return Enum.TryParse(string.Concat(key.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..])), out attribute);
    }

    private static bool TryLevel(JsonNode? node, out int level)
    {
        level = 0;
        // Only JSON values that read as an int succeed. A quoted number, a fraction, or a missing
        // node leaves level at 0 and returns false.
        return node is JsonValue value && value.TryGetValue<int>(out level);
    }

    private static IReadOnlyList<int>? Positions(JsonObject? authored, PlayerRow? row, List<string> warnings)
    {
        if (authored?["positions"] is JsonObject positions)
        {
            Dictionary<string, int> lifted = new(StringComparer.Ordinal);
            foreach ((string key, JsonNode? value) in positions)
            {
                // other_positions is not a single rating, so it is passed over without a warning.
                if (key == "other_positions")
                {
                    continue;
                }
                if (!TryLevel(value, out int rating))
                {
                    continue;
                }
                // Keys are matched without regard to case through the map's comparer and turned
                // into save codes such as "DC".
                if (!AuthoredPositions.TryGetValue(key, out string? name))
                {
                    warnings.Add($"position '{key}' has no slot in the save's fifteen — dropped");
                    continue;
                }
                lifted[name] = rating;
            }
            // If the authored positions object exists but nothing in it survives, the result is
            // null; the row is not used as a fallback in that case.
            return lifted.Count == 0 ? null : LegendSaveWriter.PositionsFrom(lifted);
        }

        return row is null ? null : LegendSaveWriter.PositionsFrom(PlayerRowAttributes.Positions(row));
    }

    private static IReadOnlyList<int>? Personality(JsonObject? identity, JsonObject? authored, List<string> warnings)
    {
        JsonObject? personality;
        Func<string, string> key;

        if (identity?["personality"] is JsonObject shipped)
        {
            personality = shipped;
            // In the identity form, keys are read exactly as PersonalityOrder spells them, such as
            // "Adaptability".
            key = name => name;
        }
        else if (authored?["hiddenAttributes"] is JsonObject hidden)
        {
            personality = hidden;
            // In the hiddenAttributes form, the same names are lowercased, such as "adaptability".
            // This is the same object that also supplies the snake_case record-hidden values.
            key = name => name.ToLowerInvariant();
        }
        else
        {
            return null;
        }

        int[] values = new int[PersonalityOrder.Length];
        List<string> missing = [];
        for (int i = 0; i < PersonalityOrder.Length; i++)
        {
            if (TryLevel(personality[key(PersonalityOrder[i])], out int value))
            {
                values[i] = value;
            }
            else
            {
                missing.Add(PersonalityOrder[i]);
            }
        }

        // The result is all or nothing: if any one of the eight values is missing, nothing is
        // returned, because a partial array would shift the later columns out of position.
        if (missing.Count > 0)
        {
            warnings.Add("personality NOT written — " + string.Join(", ", missing) + " missing, and the eight values are positional");
            return null;
        }
        return values;
    }

    private static IReadOnlyList<string> Aliases(JsonObject? node, string key)
    {
        if (node?[key] is not JsonArray array)
        {
            return [];
        }
        List<string> values = [];
        // Null and blank entries are dropped; the file's order is kept for the rest.
        values.AddRange(array.Select(v => (string?)v).OfType<string>().Where(v => !string.IsNullOrWhiteSpace(v)));
        return values;
    }

    /// <summary>
    /// The row's own first name and surname when it has both, else the file's name split
    /// at its last space.
    /// </summary>
    private static (string? First, string Surname) SplitName(JsonObject node, PlayerRow? row)
    {
        if (row is not null && !string.IsNullOrWhiteSpace(row.FirstName) && !string.IsNullOrWhiteSpace(row.Surname))
        {
            return (row.FirstName, row.Surname);
        }
        string whole = (string?)node["name"] ?? "";
        int cut = whole.LastIndexOf(' ');
        // For example, "Ana Lia Ferreira" splits into ("Ana Lia", "Ferreira"). A name with no
        // space, or whose only space is at index 0, becomes (null, whole name).
        return cut > 0 ? (whole[..cut], whole[(cut + 1)..]) : (null, whole);
    }

    /// <summary>
    /// Reads the player row tolerantly: booleans may be stored as `0`/`1`.
    /// </summary>
    private static PlayerRow Deserialise(JsonObject node)
    {
        // New options are built on each call. Property names match without regard to case, and the
        // converter lets a numeric 0 or 1 fill a bool property: a number is true when non-zero, a
        // string is parsed as "true" or "false", and any other token reads as false.
        JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new NumericBoolJsonConverter());
        return JsonSerializer.Deserialize<PlayerRow>(node, options)!;
    }
}

/// <summary>
/// Reads a boolean that the writer stored as a number.
/// </summary>
internal sealed class NumericBoolJsonConverter : JsonConverter<bool>
{
    /// <inheritdoc />
    public override bool Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False => false,
        JsonTokenType.Number => reader.GetInt64() != 0,
        JsonTokenType.String => bool.TryParse(reader.GetString(), out bool v) && v,
        _ => false,
    };

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}
