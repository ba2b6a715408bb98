using System.Globalization;
using System.Reflection;
using IxreVia.Contracts;
using FMPlayerDb;
using FMScoring;
using FMTools.Projection;

namespace IxreVia.Application.Legends;

/// <summary>
/// Turns an imported record into the wide row the rest of the application already
/// works in, and finds the portraits the source ships with it.
/// </summary>
public static class LegendProfile
{
    /// <summary>
    /// Writable int columns of <see cref="PlayerRow"/> named by an
    /// <see cref="AttributeType"/> or by one of the record's hidden columns.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> AttributeColumns =
        Enum.GetNames<AttributeType>()
            .Concat(LegendCatalogue.RecordHiddenColumns)
            .Distinct(StringComparer.Ordinal)
            .Select(name => typeof(PlayerRow).GetProperty(name))
            .Where(p => p is not null && p.PropertyType == typeof(int) && p.CanWrite)
            .ToDictionary(p => p!.Name, p => p!, StringComparer.Ordinal);

    /// <summary>
    /// Every name in PersonalityOrder must be a PlayerRow property. A missing one throws on p!.Name
    /// and fails type initialization on the first use of LegendProfile.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> PersonalityColumns =
        LegendCatalogue.PersonalityOrder
            .Select(name => typeof(PlayerRow).GetProperty(name))
            .ToDictionary(p => p!.Name, p => p!, StringComparer.Ordinal);

    // Index in the record's position list → PlayerRow column.
    private static readonly (int Index, string Column)[] PositionColumns =
    [
        (0,  nameof(PlayerRow.PosGoalkeeper)),
        (2,  nameof(PlayerRow.PosDefenderLeft)),
        (3,  nameof(PlayerRow.PosDefenderCentre)),
        (4,  nameof(PlayerRow.PosDefenderRight)),
        (5,  nameof(PlayerRow.PosDefensiveMidfielder)),
        (6,  nameof(PlayerRow.PosMidfielderLeft)),
        (7,  nameof(PlayerRow.PosMidfielderCentre)),
        (8,  nameof(PlayerRow.PosMidfielderRight)),
        (9,  nameof(PlayerRow.PosAttackingMidfielderLeft)),
        (10, nameof(PlayerRow.PosAttackingMidfielderCentre)),
        (11, nameof(PlayerRow.PosAttackingMidfielderRight)),
        (12, nameof(PlayerRow.PosStriker)),
        (13, nameof(PlayerRow.PosWingBackLeft)),
        (14, nameof(PlayerRow.PosWingBackRight)),
    ];

    /// <summary>
    /// The legend as a <see cref="PlayerRow"/>: identity, club, ability, feet, age,
    /// attributes, personality, development score and positions.
    /// </summary>
    public static PlayerRow ToRow(LegendCandidate legend, DateOnly? asOf = null)
    {
        ArgumentNullException.ThrowIfNull(legend);

        var row = new PlayerRow
        {
            UniqueId = 0,
            Name = legend.Name,
            FirstName = legend.FirstName,
            Surname = legend.Surname,
            Gender = 1,
            NationId = legend.NationId,
            NationName = legend.NationName,
            Nation = legend.NationName,
        };

        // A free agent is written with no club, even when HomeClubId is set.
        row.ClubId = legend.FreeAgent ? 0 : legend.HomeClubId;
        row.Club = legend.FreeAgent ? null : legend.HomeClub;
        row.ClubName = legend.FreeAgent ? null : legend.HomeClub;
        // A missing height becomes 0.
        row.HeightCm = legend.HeightCm ?? 0;

        row.CurrentAbility = legend.CurrentAbility;
        row.PotentialAbility = legend.PotentialAbility;
        // Potential is a single value, not a range: min and max both equal it.
        row.PotentialAbilityMin = legend.PotentialAbility;
        row.PotentialAbilityMax = legend.PotentialAbility;
        row.PotentialAbilityIsRange = false;

        row.LeftFoot = legend.LeftFoot;
        row.RightFoot = legend.RightFoot;

        // An approximate age wins; otherwise the age is worked out from the date of birth.
        if (legend.ApproximateAge is { } age && age > 0)
            row.Age = age;
        else if (DateOnly.TryParseExact(legend.DateOfBirth, "yyyy-MM-dd",
                     CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob))
        {
            // Birth year and date are set only here. An approximate age or an unparseable date
            // leaves them unset, and an unparseable date leaves Age unset too.
            row.BirthYear = dob.Year;
            row.DateOfBirth = legend.DateOfBirth;
            // Without asOf, the local machine's date is used.
            row.Age = AgeOn(dob, asOf ?? DateOnly.FromDateTime(DateTime.Today));
        }

        // Keys with no writable int column are ignored. Names match case-sensitively.
        foreach (var (key, value) in legend.Attributes)
            if (AttributeColumns.TryGetValue(key, out var column))
                column.SetValue(row, value);

        var traits = legend.Personality;
        // Personality is written only when there are exactly eight values, taken in
        // PersonalityOrder's order. Any other count leaves all eight columns as they were.
        if (traits is not null && traits.Count == 8)
            for (var i = 0; i < LegendCatalogue.PersonalityOrder.Length; i++)
                PersonalityColumns[LegendCatalogue.PersonalityOrder[i]].SetValue(row, traits[i]);

        // This runs after attributes and personality but before positions, so the score sees
        // default position columns.
        row.DevelopmentScore = PlayerRowDevelopment.Score(row);

        WritePositions(legend.Positions, row);

        return row;
    }

    /// <summary>
    /// The portrait's path in <paramref name="portraitFolder"/>, or null when the record
    /// names no portrait or names anything other than a bare file name.
    /// </summary>
    public static string? PortraitPath(string portraitFolder, LegendCandidate legend)
    {
        ArgumentNullException.ThrowIfNull(legend);
        if (string.IsNullOrWhiteSpace(legend.PortraitFile)) return null;
        var file = Path.GetFileName(legend.PortraitFile);
        // GetFileName strips any directory part. A record naming a path such as sub/x.png fails
        // this test and gets no portrait.
        if (!string.Equals(file, legend.PortraitFile, StringComparison.Ordinal)) return null;
        return Path.Combine(portraitFolder, file);
    }

    /// <summary>Summary of a full position list; empty when the list is missing or short.</summary>
    public static string PositionSummary(IReadOnlyList<int>? positions)
        => positions is null || positions.Count < 15
            ? string.Empty
            : IntakeAges.PositionSummary(positions);

    private static void WritePositions(IReadOnlyList<int> positions, PlayerRow row)
    {
        // A short or missing list leaves every position column, the summary and IsGoalkeeper at
        // their defaults. Index 1 has no column.
        if (positions is null || positions.Count < 15)
            return;

        foreach (var (index, column) in PositionColumns)
            typeof(PlayerRow).GetProperty(column)!.SetValue(row,
                positions[index]);

        row.PositionSummary = IntakeAges.PositionSummary(positions);
        // Only a goalkeeping rating of exactly 20 marks the row as a goalkeeper.
        row.IsGoalkeeper = positions[0] == 20;
    }

    private static int AgeOn(DateOnly born, DateOnly on)
    {
        var age = on.Year - born.Year;
        // Born 2000-06-15 and measured on 2024-06-14, the 24 drops to 23 because the birthday
        // hasn't come yet. A 29 February birthday counts on 28 February in non-leap years.
        if (born.AddYears(age) > on) age--;
        // A birth date after the as-of date gives 0 rather than a negative age.
        return Math.Max(0, age);
    }
}
