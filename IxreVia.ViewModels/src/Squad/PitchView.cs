namespace IxreVia.ViewModels.Squad;

/// <summary>Which shape the pitch shows.</summary>
public enum PitchView
{
    InPossession,
    OutOfPossession,
    Combined,
}
