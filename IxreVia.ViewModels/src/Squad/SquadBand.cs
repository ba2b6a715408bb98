namespace IxreVia.ViewModels.Squad;

/// <summary>Which band of a slot an entry sits in.</summary>
public enum SquadBand
{
    Now,
    Future,
    Transfer,
    YouthTarget,
}
