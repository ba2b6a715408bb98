namespace FMReader.Models;

// Numeric values are the save's codes (see FMDatabase's AppearanceReader and FMPlayerDb's PlayerDbSchema): they are
// stored and sent to the face renderer by number, so names the save has no code for come after
// the save's range. Hair colour 0..6 and eye colour 2..6 are the classes FMTools.Player's
// AppearanceFallbackSampler tables were recorded over (hair Black..PartiallyGrey; a stored grey,
// 3, shows as 0 or 2 on a young player; a reset block holds eye 3, Brown).

public enum Gender {
    Unknown = 0,
    Male = 1,
    Female = 2,
}

public enum Ethnicity {
    WhiteNorthernEuropean = 0,
    WhiteMediterraneanHispanic = 1,
    NorthAfricanMiddleEastern = 2,
    BlackAfricanCaribbean = 3,
    AsianCentralSouthIndian = 4,
    AsianSouthEast = 5,
    AsianPacific = 6,
    AmericanIndian = 7,
    NativeAustralian = 8,
    AsianWhiteMixed = 9,
    AsianEast = 10,
    BrazilianWhite = 11,
    Japanese = 12,
    BlackAfrican = 13,
    /// <summary>The save's 255: no usable ethnicity.</summary>
    DoNot = 255,
}

public enum HairColour {
    Black = 0,
    LightBlond = 1,
    Blond = 2,
    Grey = 3,
    Red = 4,
    LightBrown = 5,
    PartiallyGrey = 6,
    Brown = 7,
    Blonde = 8,
    Ginger = 9,
    White = 10,
}

public enum HairLength {
    ShavedOff = 0,
    Short = 1,
    Medium = 2,
    Long = 3,
    Bald = 4,
    NoHair = 5,
}

public enum EyeColour {
    LightBlue = 0,
    PureBlue = 1,
    Blue = 2,
    Brown = 3,
    Green = 4,
    Grey = 5,
    Hazel = 6,
    LightGreen = 7,
    HazelGreen = 8,
    Pearl = 9,
}

public enum FacialHairLength {
    Bare = 0,
    Stubble = 1,
    Medium = 2,
    Long = 3,
}

/// <summary>Codes 1..5 from the lightest build to the heaviest; 0 is unknown.</summary>
public enum BodyType {
    Ectomorph = 1,
    EctoMesomorph = 2,
    Mesomorph = 3,
    MesoEndomorph = 4,
    Endomorph = 5,
}

/// <summary>The save's face-detail roll, 0..10; 0 is none.</summary>
public enum FaceDetail {
    None = 0,
}

/// <summary>Which appearance fields a fallback drew rather than read.</summary>
[Flags]
public enum SampledAppearanceFields {
    None = 0,
    EyeColour = 1,
    FacialHairLength = 2,
    FacialHairColour = 4,
}
