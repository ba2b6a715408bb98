/*
 * Carries one player's identity and appearance values as an immutable record and converts them to
 * and from PlayerRow. From builds the record from a row's matching properties, and ToRow copies
 * them back into a new row.
 */
namespace IxreVia.Contracts.Pocket;

public sealed record PocketFaceSubject(
    long UniqueId,
    int HolderOrdinal,
    string Name,
    int Age,
    string DateOfBirth,
    int Gender,
    int NationId,
    string Nation,
    string NationName,
    int HeightCm,
    int? Ethnicity,
    int? SkinTone,
    int? HairColour,
    int? HairColourGroup,
    int? HairLength,
    int? EyeColour,
    int? FacialHairLength,
    int? FacialHairColour,
    int? FaceDetail,
    int? BodyType,
    int? WeightKg,
    long? AppearanceFlags,
    int? AppearanceGenerated,
    long? PersonFlags)
{
    /// <summary>
    /// Arguments are passed by position, so their order must match the record's parameter list;
    /// swapping two fields of the same type, such as HairColour and HairLength, would still
    /// compile.
    /// </summary>
    public static PocketFaceSubject From(PlayerRow row)
    {
        // A null row throws ArgumentNullException before any property is read.
        ArgumentNullException.ThrowIfNull(row);

        return new PocketFaceSubject(
            row.UniqueId, row.HolderOrdinal, row.Name, row.Age, row.DateOfBirth,
            row.Gender, row.NationId, row.Nation, row.NationName, row.HeightCm,
            row.Ethnicity, row.SkinTone, row.HairColour, row.HairColourGroup,
            row.HairLength, row.EyeColour, row.FacialHairLength,
            row.FacialHairColour, row.FaceDetail, row.BodyType, row.WeightKg,
            row.AppearanceFlags, row.AppearanceGenerated, row.PersonFlags);
    }

    /// <summary>
    /// Any PlayerRow property not set here keeps its default, and IsNewgen is always true whatever
    /// the source row held, so From followed by ToRow need not reproduce the original row.
    /// </summary>
    public PlayerRow ToRow() => new()
    {
        UniqueId = UniqueId,
        HolderOrdinal = HolderOrdinal,
        Name = Name,
        Age = Age,
        DateOfBirth = DateOfBirth,
        Gender = Gender,
        NationId = NationId,
        Nation = Nation,
        NationName = NationName,
        HeightCm = HeightCm,
        Ethnicity = Ethnicity,
        SkinTone = SkinTone,
        HairColour = HairColour,
        HairColourGroup = HairColourGroup,
        HairLength = HairLength,
        EyeColour = EyeColour,
        FacialHairLength = FacialHairLength,
        FacialHairColour = FacialHairColour,
        FaceDetail = FaceDetail,
        BodyType = BodyType,
        WeightKg = WeightKg,
        AppearanceFlags = AppearanceFlags,
        AppearanceGenerated = AppearanceGenerated,
        PersonFlags = PersonFlags,
        IsNewgen = true
    };
}
