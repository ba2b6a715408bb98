namespace IxreVia.Contracts.Desktop;

/// <summary>The Taster face allowance and the related error codes.</summary>
public static class TasterLimits
{
    /// <summary>
    /// This is the intake allowance counted per season. Once every face is used, SpentCode is the
    /// answer.
    /// </summary>
    public const int IntakeFacesPerSeason = 25;

    /// <summary>The caller has used every intake/taster face.</summary>
    public const string SpentCode = "taster_spent";

    public const string PassRequiredCode = "pass_required";
    public const string FacesRequiredCode = "faces_required";
    public const string BusyCode = "busy";
    public const string FacesLimitCode = "faces_limit";
    public const string RestingCode = "resting";
}
