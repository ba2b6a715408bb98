using FMTools.Player;

namespace FMDbApp.ViewModels;

/// <summary>How far a generated face can be aged: from the age of the newest face on file up to his age now.</summary>
public static class FaceAgeingPlanner
{
    /// <summary>
    /// The offer for a face history whose oldest and newest faces were drawn at <paramref name="oldestAge"/> and
    /// <paramref name="newestAge"/> (null where unknown), for a player now <paramref name="currentAge"/> (0 unknown).
    /// </summary>
    public static FaceAgeingOffer OfferBand(int? oldestAge, int? newestAge, int currentAge)
    {
        var from = newestAge ?? oldestAge ?? 0;
        if (currentAge <= 0)
            return new FaceAgeingOffer(false, from, currentAge, "His age is not known, so his face cannot be aged.");
        if (from <= 0)
            return new FaceAgeingOffer(false, from, currentAge, "The faces on file carry no age to age him from.");
        return currentAge > from
            ? new FaceAgeingOffer(true, from, currentAge, "")
            : new FaceAgeingOffer(false, from, currentAge, $"His newest face is already drawn at {from}.");
    }
}
