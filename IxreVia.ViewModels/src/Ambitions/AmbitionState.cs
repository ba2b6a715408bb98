namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// Where an ambition stands. The declaration order is the urgency (<see cref="AmbitionStates.Urgency"/>):
/// what is already past comes before what can still be pulled back, and Can't tell comes last of the
/// states a single ambition takes. Slipping, after it, is a past season's score only.
/// </summary>
public enum AmbitionState
{
    Missed,
    Over,
    AtRisk,
    OnTrack,
    Met,
    CantTell,

    /// <summary>A past season where some, not all, of the known ambitions were met.</summary>
    Slipping,
}
