/*
 * Holds optional appearance values under an unsigned Uid; a null field means the value is absent,
 * and IsEmpty reports whether any of the checked fields holds a value.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

#nullable disable

namespace FMDatabase.Save;

public sealed record SaveAppearance(uint Uid)
{
    /// <summary>
    /// Takes its value from the constructor parameter of the same name, but an init or
    /// with-expression can still replace it.
    /// </summary>
    public uint                Uid               { get; init; } = Uid;
    public int?   Ethnicity         { get; init; }
    public int?   HairColour        { get; init; }
    public int?   HairLength        { get; init; }
    public int?   SkinTone          { get; init; }
    public int?   BodyType          { get; init; }
    public int?   HeightCm          { get; init; }
    public int?   WeightKg          { get; init; }
    public long?  Flags             { get; init; }
    public bool?  AppearanceGenerated { get; init; }
    public int?   EyeColour         { get; init; }
    public int?   FacialHairLength  { get; init; }
    public int?   FacialHairColour  { get; init; }
    public int?   FaceDetail        { get; init; }
    public int?   HairColourGroup   { get; init; }
    public long?  PersonFlags       { get; init; }

    /// <summary>
    /// True only when all thirteen listed fields are null; Uid, AppearanceGenerated and PersonFlags
    /// are not checked, so a record with just those set still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        Ethnicity    == null && HairColour   == null && HairLength   == null &&
        SkinTone     == null && BodyType     == null && HeightCm     == null &&
        WeightKg     == null && Flags        == null && EyeColour    == null &&
        FacialHairLength == null && FacialHairColour == null && FaceDetail == null &&
        HairColourGroup  == null;
}
