/*
 * A record whose Summary gives the ageing sentence when CanAge is true, and otherwise Reason.
 */
namespace FMTools.Player;

public sealed record FaceAgeingOffer(bool CanAge, int FromAge, int ToAge, string Reason)
{
    public string Summary => CanAge ? $"Age his face from {FromAge} to {ToAge}." : Reason;
}
