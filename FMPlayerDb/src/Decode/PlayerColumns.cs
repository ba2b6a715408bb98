using FMDatabase;

namespace FMPlayerDb.Decode;

/// <summary>
/// The <c>players</c> columns both decoders fill, and the rules they fill them by.
/// </summary>
internal sealed class PlayerColumns
{
    /// <summary>
    /// The column of each of the fifteen position slots in FM's order (GK, SW, DL, DC, DR, DM, ML,
    /// MC, MR, AML, AMC, AMR, ST, WBL, WBR). The sweeper has no column.
    /// </summary>
    public static readonly string?[] PositionColumnNames =
    [
        "PosGoalkeeper", null, "PosDefenderLeft", "PosDefenderCentre", "PosDefenderRight",
        "PosDefensiveMidfielder", "PosMidfielderLeft", "PosMidfielderCentre", "PosMidfielderRight",
        "PosAttackingMidfielderLeft", "PosAttackingMidfielderCentre", "PosAttackingMidfielderRight",
        "PosStriker", "PosWingBackLeft", "PosWingBackRight",
    ];

    /// <summary>Adaptability, then the hidden personality attributes, in the bio's own order.</summary>
    public static readonly string[] PersonalityColumnNames = ["Adaptability", .. PersonRecord.HiddenAttributes];

    private readonly CareerTable _table;
    private readonly CareerColumn?[] _positions;
    private readonly CareerColumn[] _attributes;
    private readonly CareerColumn[] _personality;

    public PlayerColumns(CareerTable table)
    {
        _table = table;
        _positions = PositionColumnNames.Select(name => name is null ? null : Get(name)).ToArray();
        // Indexed by the attribute's offset, 0 to 53, which is also its place in a live record.
        _attributes = Enumerable.Range(0, PersonRecord.AttributeOffsets.Count)
            .Select(offset => Get(PersonRecord.AttributeOffsets[offset]))
            .ToArray();
        _personality = PersonalityColumnNames.Select(Get).ToArray();
    }

    public CareerTable Table => _table;

    /// <summary>A column the players table must carry.</summary>
    public CareerColumn Get(string name)
        => _table.Column(name) ?? throw new InvalidOperationException($"The players table has no {name} column.");

    /// <summary>The fifteen position ratings, on FM's 1-20 scale, and the summary and goalkeeper flag they give.</summary>
    public void SetPositions(int row, IReadOnlyList<int> slots)
    {
        for (var slot = 0; slot < _positions.Length; slot++)
            _positions[slot]?.SetInt(row, slot < slots.Count ? slots[slot] : 0);
        Get("PositionSummary").SetText(row, IntakeAges.PositionSummary(slots));
        Get("IsGoalkeeper").SetInt(row, slots.Count > 0 && slots[0] == 20 ? 1 : 0);
    }

    /// <summary>One attribute by its offset, 0 to 53, on the 1-20 scale.</summary>
    public void SetAttribute(int row, int offset, int value) => _attributes[offset].SetInt(row, value);

    /// <summary>Adaptability and the seven hidden attributes, in that order.</summary>
    public void SetPersonality(int row, IReadOnlyList<int> values)
    {
        for (var i = 0; i < _personality.Length && i < values.Count; i++)
            _personality[i].SetInt(row, values[i]);
    }

    /// <summary>
    /// Current and potential ability. A potential given as a star range is stored as 0, with the
    /// range in the two bounds.
    /// </summary>
    public void SetAbility(int row, int current, int low, int high, bool isRange)
    {
        Get("CurrentAbility").SetInt(row, current);
        Get("PotentialAbility").SetInt(row, isRange ? 0 : high);
        Get("PotentialAbilityMin").SetInt(row, low);
        Get("PotentialAbilityMax").SetInt(row, high);
        Get("PotentialAbilityIsRange").SetInt(row, isRange ? 1 : 0);
        RefreshGrowth(row);
    }

    /// <summary>
    /// The starting ability where none is set, and the two growth columns, by the rule of
    /// <see cref="PlayerDbSchema.RefreshGrowthColumns"/>.
    /// </summary>
    public void RefreshGrowth(int row)
    {
        var current = Get("CurrentAbility").GetInt(row) ?? 0;
        var potential = Get("PotentialAbility").GetInt(row) ?? 0;
        var startColumn = Get("StartingCurrentAbility");
        var start = startColumn.GetInt(row);
        if (start is null)
        {
            start = current;
            startColumn.SetInt(row, current);
        }

        Get("GrowthLeft").Set(row, potential > 0 ? Math.Max(potential - current, 0) : null);
        Get("GrowthLeftPercentage").Set(row, potential > 0 && potential > start
            ? Math.Min(100.0, Math.Max(0.0, 100.0 * (potential - current) / (potential - start.Value)))
            : null);
    }

    /// <summary>Birth date, birth year and the age on <paramref name="on"/>; a missing date leaves
    /// year and age at 0, as the NOT NULL columns need.</summary>
    public void SetBirth(int row, DateOnly? born, DateOnly on)
    {
        Get("DateOfBirth").Set(row, born?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        Get("BirthYear").SetInt(row, born?.Year ?? 0);
        Get("Age").SetInt(row, born is { } date ? AgeOn(date, on) : 0);
    }

    /// <summary>The nation by id, with its demonym, name and code from the nation table.</summary>
    public void SetNation(int row, int nationId, NationTable nations)
    {
        var nation = nations.Find(nationId);
        Get("NationId").SetInt(row, nationId);
        Get("Nation").Set(row, nation?.Demonym);
        Get("NationName").Set(row, nation?.Name);
        Get("NationCode").Set(row, nation?.Code);
    }

    /// <summary>The names a name block gives. The display name falls back to
    /// <paramref name="fallback"/> when the tables name nobody.</summary>
    public void SetNames(int row, in NameBlock block, NameTables names, string fallback)
    {
        var display = names.DisplayName(in block);
        Get("Name").SetText(row, string.IsNullOrWhiteSpace(display) ? fallback : display);
        Get("FirstName").Set(row, names.FirstName(block.FirstNameId));
        Get("Surname").Set(row, names.Surname(block.SurnameId));
        Get("CommonName").Set(row, names.CommonName(in block));
        Get("FullBirthName").Set(row, string.IsNullOrWhiteSpace(block.FullBirthName) ? null : block.FullBirthName);
    }

    /// <summary>The trait mask as a number, its count and the traits by name; all unknown when
    /// the mask is.</summary>
    public void SetTraits(int row, byte[]? mask)
    {
        long value = 0;
        if (mask is not null)
            for (var i = 0; i < mask.Length && i < 8; i++)
                value |= (long)mask[i] << (8 * i);
        Get("TraitMask").SetInt(row, value);
        Get("TraitCount").SetInt(row, FMDatabase.TraitMask.PopCount(mask));
        Get("Traits").Set(row, mask is null ? null : string.Join(", ", TraitNames.Resolve(mask)));
    }

    /// <summary>The club by id, with its short and full name from the club table; no club clears both.</summary>
    public void SetClub(int row, uint clubId, Func<uint, (string? Short, string? Full)> clubNames)
    {
        Get("ClubId").SetInt(row, clubId);
        var (shortName, fullName) = clubId == 0 ? (null, null) : clubNames(clubId);
        Get("Club").Set(row, shortName);
        Get("ClubName").Set(row, fullName);
    }

    /// <summary>Whole years from <paramref name="born"/> to <paramref name="on"/>, never negative.</summary>
    public static int AgeOn(DateOnly born, DateOnly on)
    {
        var age = on.Year - born.Year;
        if (on.Month < born.Month || (on.Month == born.Month && on.Day < born.Day))
            age--;
        return Math.Max(0, age);
    }

    /// <summary>
    /// Sets every NOT NULL column that is still null to its declared default, or to 0 or an empty
    /// text where it declares none, so the row can be written: a writer binds every column, and
    /// a bound NULL does not take the default. The decoders fill these wherever their source
    /// gives a value.
    /// </summary>
    public void FillRequired(int row)
    {
        foreach (var (column, fallback) in Required)
        {
            switch (column.Kind)
            {
                case CareerColumnKind.Integer when column.GetInt(row) is null:
                    column.SetInt(row, long.TryParse(fallback, out var number) ? number : 0);
                    break;
                case CareerColumnKind.Real when column.GetReal(row) is null:
                    column.SetReal(row, double.TryParse(fallback, System.Globalization.CultureInfo.InvariantCulture, out var real) ? real : 0);
                    break;
                case CareerColumnKind.Text when column.GetText(row) is null:
                    column.SetText(row, fallback?.Trim('\'') ?? "");
                    break;
            }
        }
    }

    private (CareerColumn Column, string? Default)[] Required => _required ??= CareerSchema.DeclaredColumns(_table.CreateSql)
        .Where(column => Contains(column.Constraints, "NOT NULL"))
        .Select(column => (Get(column.Name), DefaultOf(column.Constraints)))
        .ToArray();

    private (CareerColumn Column, string? Default)[]? _required;

    /// <summary>The literal after DEFAULT, or null when the column declares none.</summary>
    private static string? DefaultOf(string constraints)
    {
        var words = constraints.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var at = Array.FindIndex(words, word => word.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase));
        return at >= 0 && at + 1 < words.Length ? words[at + 1] : null;
    }

    private static bool Contains(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
