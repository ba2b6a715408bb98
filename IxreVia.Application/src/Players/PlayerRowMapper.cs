using IxreVia.Contracts;
using FMReader.Models;
using FMTools.Models.Attributes;
using FMScoring;
using System.Globalization;

namespace IxreVia.Application.Players;

/// <summary>
/// Rebuilds a FoundPlayer from a stored PlayerRow, so a projected horizon can be read through the
/// same PlayerAttributes contract the scorers already consume. Attribute names land through
/// ScoringAttributes, the cube's own contract.
///
/// Columns the store never held (the derived personality label, all monetary and star-relative
/// figures) are left empty here.
/// </summary>
public static class PlayerRowMapper
{
    /// <summary>The columns a squad row is made of - the cube's projection contract, the identity columns, and the report's structural fields.</summary>
    public static IReadOnlyList<string> ReadColumns { get; } = FMScoring.ScoringAttributes.Names.Concat(new[]
    {
        "UniqueId", "HolderOrdinal", "Name", "Age", "DateOfBirth", "PositionSummary",
        "HeightCm", "Gender", "Nation", "NationId", "NationName",
        "ClubId", "Club", "ClubName",
        "WageGbpPerWeek", "MinimumFeeReleaseClauseGbp", "LeftFoot", "RightFoot",
        "CurrentAbility", "PotentialAbility", "PotentialAbilityIsRange", "PotentialAbilityMin", "PotentialAbilityMax",
        "Consistency", "InjuryProneness", "ImportantMatches", "Professionalism", "Ambition", "Adaptability",
        "Loyalty", "Pressure", "Sportsmanship", "Temperament", "Leadership", "Controversy", "Dirtiness", "Versatility",
        "CurrentReputation", "WorldReputation", "Traits",
        "AppearanceFlags", "AppearanceGenerated", "BodyType", "Ethnicity", "EyeColour", "FaceDetail",
        "FacialHairColour", "FacialHairLength", "HairColour", "HairColourGroup", "HairLength",
        "PersonFlags", "SkinTone", "WeightKg",
        "PosGoalkeeper", "PosDefenderRight", "PosDefenderCentre", "PosDefenderLeft", "PosWingBackRight", "PosWingBackLeft",
        "PosDefensiveMidfielder", "PosMidfielderRight", "PosMidfielderCentre", "PosMidfielderLeft",
        "PosAttackingMidfielderRight", "PosAttackingMidfielderCentre", "PosAttackingMidfielderLeft", "PosStriker",
    }).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>What a fresh game has that the database cannot supply, so every report names its absences plainly.</summary>
    public static readonly IReadOnlyList<(string Label, string Reason)> NotInDatabase = new[]
    {
        ("Personality", "FM derives it from the hidden personality attributes at display time; it is not stored. The hidden attributes themselves are all present, and the computed DevelopmentScore is the orderable form of the same information."),
        ("TransferValue", "Valuations are computed by the running game from club, contract and market state. None of that is in the shipped database."),
        ("AskingPrice", "Same as TransferValue - a live negotiation figure, not a stored one."),
        ("CurrentAbilityStars", "Stars are a scout's opinion relative to your own squad, so they only exist inside a career. CurrentAbility /200 is the stored number."),
        ("PotentialAbilityStars", "As CurrentAbilityStars. PotentialAbility /200 is the stored number."),
    };

    /// <summary>
    /// Builds a FoundPlayer whose attributes come from the stored row. The fields the store never
    /// held are left blank or zero, as NotInDatabase lists.
    /// </summary>
    public static FoundPlayer ToFoundPlayer(PlayerRow row)
    {
        // The order is create, fill from the row, then hydrate. Hydrating before Fill would copy
        // an empty vector into the attributes.
        int[] vector = ScoringAttributes.CreateVector();
        ScoringAttributes.Fill(row, vector);
        // A fresh attributes object is created for each call, so the FoundPlayer returned shares
        // no attribute state with other rows.
        var attributes = ScoringAttributes.CreateAttributes();
        ScoringAttributes.Hydrate(vector, attributes);

        // Absent text columns become empty strings. An unparseable DateOfBirth becomes null, and a
        // HeightCm of 0 or less gives an empty Height. A Gender value outside the enum maps to
        // Unknown. When PotentialAbilityIsRange is false, only PotentialAbilityMax is used, as a
        // literal. A wage of 1500 reads "£1,500 p/w".
        return new FoundPlayer
        {
            UniqueId = row.UniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            HolderOrdinal = row.HolderOrdinal,
            Name = row.Name,
            Age = row.Age,
            DateOfBirth = DateOnly.TryParse(row.DateOfBirth, System.Globalization.CultureInfo.InvariantCulture, out DateOnly birth) ? birth : null,
            Position = row.PositionSummary,
            Height = row.HeightCm > 0 ? $"{row.HeightCm} cm" : string.Empty,
            Gender = Enum.IsDefined(typeof(Gender), row.Gender) ? (Gender)row.Gender : Gender.Unknown,
            // The personality *label* is FM's own derivation, computed from the hidden
            // personality attributes by the running game; it is not a stored column, so a
            // projection has none to name. The hidden attributes themselves are all here.
            Personality = null,
            // Stars are a scout's view of the player relative to YOUR squad - they do not
            // exist outside a career, and no projection or database holds them. The stored
            // truth is CurrentAbility/PotentialAbility (/200), which the reports carry.
            TransferValue = string.Empty,
            AskingPrice = string.Empty,
            CurrentAbilityStars = 0,
            PotentialAbilityStars = 0,
            Appearance = MapAppearance(row),
            Nation = row.Nation ?? string.Empty,
            NationId = row.NationId,
            NationName = row.NationName ?? string.Empty,
            ClubId = row.ClubId,
            Club = row.Club ?? string.Empty,
            ClubName = row.ClubName ?? string.Empty,
            Wage = row.WageGbpPerWeek is { } wage ? $"{wage.ToString("C0", UkCurrency)} p/w" : string.Empty,
            MinimumFeeReleaseClauseGbp = row.MinimumFeeReleaseClauseGbp,
            LeftFoot = row.LeftFoot.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RightFoot = row.RightFoot.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Attributes = attributes,
            Positions = MapPositionRatings(row),
            CurrentAbility = row.CurrentAbility,
            PotentialAbility = row.PotentialAbility,
            PotentialAbilityRange = row.PotentialAbilityIsRange
                ? new AbilityRange(row.PotentialAbilityMin, row.PotentialAbilityMax, true)
                : AbilityRange.Literal(row.PotentialAbilityMax),
            Consistency = row.Consistency,
            InjuryProneness = row.InjuryProneness,
            ImportantMatches = row.ImportantMatches,
            Professionalism = row.Professionalism,
            Ambition = row.Ambition,
            Adaptability = row.Adaptability,
            Loyalty = row.Loyalty,
            Pressure = row.Pressure,
            Sportsmanship = row.Sportsmanship,
            Temperament = row.Temperament,
            Leadership = row.Leadership,
            Controversy = row.Controversy,
            Dirtiness = row.Dirtiness,
            Versatility = row.Versatility,
            CurrentReputation = row.CurrentReputation,
            WorldReputation = row.WorldReputation,
            Traits = SplitTraits(row.Traits),
        };
    }

    /// <summary>
    /// Nullable appearance columns stay null when absent. HeightCm of 0 or less becomes null here,
    /// matching the empty Height text on the player.
    /// </summary>
    private static Appearance MapAppearance(PlayerRow row) => new()
    {
        Ethnicity = row.Ethnicity is { } e ? (Ethnicity)e : null,
        HairColour = row.HairColour is { } h ? (HairColour)h : null,
        HairLength = row.HairLength is { } l ? (HairLength)l : null,
        SkinTone = row.SkinTone,
        BodyType = row.BodyType is { } b ? (BodyType)b : null,
        HeightCm = row.HeightCm > 0 ? row.HeightCm : null,
        WeightKg = row.WeightKg,
        Flags = row.AppearanceFlags,
        AppearanceGenerated = row.AppearanceGenerated,
        EyeColour = row.EyeColour,
        FacialHairLength = row.FacialHairLength,
        FacialHairColour = row.FacialHairColour,
        FaceDetail = row.FaceDetail,
        HairColourGroup = row.HairColourGroup,
        PersonFlags = row.PersonFlags,
    };

    /// <summary>
    /// The fourteen Pos columns are copied one to one. These ratings become FoundPlayer.Positions,
    /// which SquadScoring passes to ResolveFamiliarity.
    /// </summary>
    private static PositionRatings MapPositionRatings(PlayerRow row) => new()
    {
        Goalkeeper = row.PosGoalkeeper,
        DefenderLeft = row.PosDefenderLeft,
        DefenderCentre = row.PosDefenderCentre,
        DefenderRight = row.PosDefenderRight,
        WingBackLeft = row.PosWingBackLeft,
        WingBackRight = row.PosWingBackRight,
        DefensiveMidfielder = row.PosDefensiveMidfielder,
        MidfielderLeft = row.PosMidfielderLeft,
        MidfielderCentre = row.PosMidfielderCentre,
        MidfielderRight = row.PosMidfielderRight,
        AttackingMidfielderLeft = row.PosAttackingMidfielderLeft,
        AttackingMidfielderCentre = row.PosAttackingMidfielderCentre,
        AttackingMidfielderRight = row.PosAttackingMidfielderRight,
        Striker = row.PosStriker,
    };

    /// <summary>
    /// The culture is fixed to en-GB so the wage always prints with a pound sign and UK grouping,
    /// whatever the machine's culture. The C0 format drops pence.
    /// </summary>
    private static readonly System.Globalization.CultureInfo UkCurrency = System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Null or whitespace gives an empty list. Entries are trimmed and blanks dropped, so "A, ,B"
    /// gives ["A", "B"].
    /// </summary>
    private static List<string> SplitTraits(string traits) => string.IsNullOrWhiteSpace(traits)
        ? new List<string>()
        : traits.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
