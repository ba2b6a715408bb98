namespace FMTools.Player;

/// <summary>
/// A face's appearance as the renderer takes it: every look value as its save code. It is built
/// from a decoded player (PlayerFaceGenerationRequestFactory), aged along its look timeline
/// (LookChanges) and read onto the desktop wire under IxreVia.Contracts' FaceAppearanceWire names.
/// </summary>
public sealed record LocalFaceAppearance
{
    public LocalFaceAppearance(
        string UniqueId,
        int Age,
        int Ethnicity,
        int SkinTone,
        int HairColour,
        int HairLength,
        int FacialHairLength,
        int FacialHairColour,
        int EyeColour,
        int BodyType,
        bool IsFemale,
        int SquadOrdinal)
    {
        Uid = UniqueId;
        this.Age = Age;
        EthnicityCode = Ethnicity;
        this.SkinTone = SkinTone;
        HairColourCode = HairColour;
        HairLengthCode = HairLength;
        this.FacialHairLength = FacialHairLength;
        FacialHairColourCode = FacialHairColour;
        EyeColourCode = EyeColour;
        BodyTypeCode = BodyType;
        Female = IsFemale;
        Holder = SquadOrdinal;
    }

    public string Uid { get; init; }
    public int Age { get; init; }
    public int EthnicityCode { get; init; }
    /// <summary>1..20, lightest to darkest.</summary>
    public int SkinTone { get; init; }
    public int HairColourCode { get; init; }
    public int HairLengthCode { get; init; }
    /// <summary>0 none, 1 stubble, 2 a short beard, 3 a full beard.</summary>
    public int FacialHairLength { get; init; }
    public int FacialHairColourCode { get; init; }
    public int EyeColourCode { get; init; }
    public int BodyTypeCode { get; init; }
    public bool Female { get; init; }
    /// <summary>Which holder of the uid this face is (0 for the first).</summary>
    public int Holder { get; init; }
}
