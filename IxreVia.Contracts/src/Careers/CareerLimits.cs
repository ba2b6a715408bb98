using IxreVia.Contracts.Auth;

namespace IxreVia.Contracts.Careers;

/// <summary>
/// The single source of truth for the career slot cap. Every surface that needs to
/// ask "may I add or switch to a career?" calls <see cref="MaxCareers"/> /
/// <see cref="SlotsUsed"/> from here rather than re-encoding the literals.
/// </summary>
public static class CareerLimits
{
    /// <summary>The API <c>code</c> carried by a 409 career/save limit refusal.</summary>
    public const string LimitReachedCode = "career_limit";

    /// <summary>Per-career cap on saves a paid account may hold.</summary>
    public const int LinkedSavesCap = 3;

    /// <summary>
    /// The career cap for a tier: Free holds 1, Backroom holds 3, the top tier (Admin) is
    /// unlimited (null). An unknown tier reads as the most restrictive cap.
    /// </summary>
    public static int? MaxCareers(UserTier tier) => tier switch
    {
        UserTier.Free => 1,
        UserTier.Backroom => 3,
        UserTier.Admin => null, // sentinel: effectively unlimited
        _ => 1,                     // unknown tier reads as the safe (most restrictive) cap
    };

    /// <summary>Per-career cap on linked saves, resolved from the tier's career cap.</summary>
    public static int MaxLinkedSaves(UserTier tier) => MaxLinkedSaves(MaxCareers(tier));

    /// <summary>The same linked-saves cap, keyed by an already-resolved
    /// <c>maxCareers</c>. Null (unlimited) saturates to <see cref="LinkedSavesCap"/>;
    /// the result is clamped into <c>[0, LinkedSavesCap]</c>.</summary>
    public static int MaxLinkedSaves(int? maxCareers) =>
        Math.Clamp(maxCareers ?? LinkedSavesCap, 0, LinkedSavesCap);

    /// <summary>
    /// How many slots are TAKEN, given one value per saved save (its career id, or
    /// <c>0</c> for a save not yet connected to a career). Distinct career ids; one
    /// tile per saved save; ids not yet known each count on their own. The single
    /// definition — every surface that shows "N / total" counts through here.
    /// </summary>
    public static int SlotsUsed(IEnumerable<uint> saveCareerIds)
    {
        // Distinct career ids collapse, so several saves under one career take a single slot.
        var used = new HashSet<uint>();
        var unconnected = 0;
        foreach (var id in saveCareerIds)
        {
            // Zero means not yet connected; each such save counts as its own slot, since it can't
            // be matched to another.
            if (id == 0) unconnected++;
            else used.Add(id);
        }
        // Example: ids {5, 5, 7, 0, 0} give 2 distinct careers plus 2 unconnected, so 4 slots
        // used. Empty input gives 0.
        return used.Count + unconnected;
    }
}
