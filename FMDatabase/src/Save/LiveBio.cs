namespace FMDatabase.Save;

/// <summary>Every projected coach biography field.</summary>
public readonly record struct LiveBio(
    NameBlock Name,
    long BioStart,
    DateOnly? DateOfBirth,
    int HeightCm,
    byte[] TraitMaskBytes,
    uint NationCode,
    byte[] Personality,
    DateOnly? MovedToNation = null);
