namespace FMDbApp.Services;

/// <summary>One thing worth saying about writing back to the save.</summary>
public sealed record SaveWriteNotice(SaveUpdateStage Stage, string Title, string Detail);
