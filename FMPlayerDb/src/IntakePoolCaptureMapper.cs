using System.Runtime.CompilerServices;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Intake;

namespace FMPlayerDb;

/// <summary>
/// Converts an intake pool capture to and from its wire form. Attribute and position lists are
/// copied at the boundary, and each candidate's nation is resolved against the reference tables,
/// falling back to the managed club's nation when the code maps to nothing.
/// </summary>
public static class IntakePoolCaptureMapper
{
    /// <summary>
    /// Candidates keep their capture order; an empty pool gives an empty list.
    /// </summary>
    public static IntakePoolCaptureDto ToDto(IntakePoolCapture capture, IntakeReferenceData reference)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(reference);
        var boys = new List<IntakePoolIdentityDto>();
        foreach (var boy in capture.Candidates) boys.Add(ToDto(boy, reference));
        return new IntakePoolCaptureDto(capture.CareerId, capture.ManagedClubId, capture.GameDate,
            capture.IntakeYear, capture.CapturedUtc, capture.SaveName, boys);
    }

    private static IntakePoolIdentityDto ToDto(IntakePoolIdentity boy, IntakeReferenceData reference)
    {
        // A code of zero, or one that maps to no nation, takes the managed club's nation.
        var decoded = boy.NationCode > 0 ? reference.NationCodes.NationId((uint)boy.NationCode) : reference.ClubNationId;
        var nationId = decoded;
        if (nationId == 0) nationId = reference.ClubNationId;
        // Nation stays null only when both the code and the club's nation resolve to zero. The
        // lists are copied, so the wire form shares no arrays with the capture.
        return new IntakePoolIdentityDto(
            Slot: boy.Slot,
            FirstNameId: boy.FirstNameId,
            SurnameId: boy.SurnameId,
            NationCode: boy.NationCode,
            NationId: nationId,
            Nation: nationId == 0 ? null : reference.Nations.Name(nationId),
            Name: boy.Name,
            CurrentAbility: boy.CurrentAbility,
            PotentialAbility: boy.PotentialAbility,
            Attributes: boy.Attributes.ToArray(),
            Positions: boy.Positions.ToArray());
    }

    /// <summary>
    /// Only the nation code travels back; the resolved nation id and name are dropped and worked
    /// out again on the next conversion to the wire form.
    /// </summary>
    public static IntakePoolCapture FromDto(IntakePoolCaptureDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var identities = new List<IntakePoolIdentity>();
        foreach (var d in dto.Candidates)
            identities.Add(new IntakePoolIdentity(d.Slot, d.FirstNameId, d.SurnameId, d.NationCode,
                d.Positions.ToArray(), d.Attributes.ToArray(), d.CurrentAbility, d.PotentialAbility, d.Name));
        return new IntakePoolCapture(dto.CareerId, dto.ManagedClubId, dto.GameDate, dto.IntakeYear,
            dto.CapturedUtc, dto.SaveName, identities);
    }
}
