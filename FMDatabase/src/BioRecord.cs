namespace FMDatabase;

/// <summary>
///     A biography region together with the name block sitting immediately ahead of it.
/// </summary>
public readonly record struct BioRecord(MappedFile Data, int BioStart, NameBlock Name, PersonRecordLayout Layout)
{
    /// <summary>The biography's trait mask.</summary>
    public byte[] TraitMaskBytes
        => TraitMask.Read(Data, Name);

    /// <summary>Date of birth as stored by FM, or <c>null</c> when the stored value does not resolve to a date.</summary>
    public DateOnly? DateOfBirth
        => FmDate.Decode(Data.U32(BioStart), 1930, 2016);

    /// <summary>Nation id at the layout's nation offset, or 0 when the stored value does not fit in an int.</summary>
    public int NationId
    {
        get
        {
            var dword = Data.U32(BioStart + Layout.BioNation);
            // A dword above int.MaxValue would turn negative when cast, so it is reported as 0
            // instead. For example, 0x80000000 gives 0.
            return dword > int.MaxValue ? 0 : (int)dword;
        }
    }
}
