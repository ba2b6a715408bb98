namespace FMDbApp.Services;

/// <summary>One thing worth saying about a top-up.</summary>
public sealed record SaveUpdateNotice(
    SaveUpdateStage Stage,
    string          Detail,
    double?         Fraction = null,
    bool            FromPass = false);
