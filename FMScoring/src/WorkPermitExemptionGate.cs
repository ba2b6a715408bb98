using FMDatabase;

namespace FMScoring;

/// <summary>
/// Whether a player counts as foreign to a club, and so as one the club must find a
/// permit for. The rule:
///
/// 1. The club's own nation is compared with the player's nationality, any second
///    nationality and any nation they have settled status in, which sorts out
///    same-nation and dual nationalities before a single list is consulted.
/// 2. Whatever is left is looked at against the nation treatment lists on the game
///    date: does the club's nation treat the player's nation as non-foreign, or are
///    both nations members of the same freedom-of-movement agreement?
/// 3. Anyone still standing is foreign.
///
/// Without a game date or without the nation treatment lists the answer is unknown.
/// </summary>
public static class WorkPermitExemptionGate
{
    /// <summary>
    /// Tried in this order, and the first agreement both nations share is the one named in the
    /// verdict.
    /// </summary>
    private static readonly int[] FreedomOfMovementAgreements = [0, 1, 5];

    /// <summary>
    /// A null treatments index throws even when the nationality alone would settle the answer. A
    /// missing club or player nation gives Unknown, not foreign.
    /// </summary>
    public static PermitExemptionVerdict Evaluate(
        PermitPlayer player,
        int? clubNationId,
        DateOnly? date,
        NationTreatmentIndex treatments)
    {
        ArgumentNullException.ThrowIfNull(treatments);

        // The pattern catches null, zero and negative ids alike.
        if (clubNationId is not > 0)
        {
            return PermitExemptionVerdict.Unknown("the club's nation is not in this database");
        }

        if (player.NationId is not > 0)
        {
            return PermitExemptionVerdict.Unknown("this player has no nationality on record");
        }

        var club = clubNationId.Value;
        var primary = player.NationId.Value;
        if (primary == club)
        {
            return new PermitExemptionVerdict(
                PermitExemption.Exempt, "a national of the club's nation", primary);
        }

        // Second nations are checked before settled ones, so a player matching the club on both
        // gets the "eligible" reason.
        foreach (var n in player.SecondNations)
        {
            if (n == club)
            {
                return new PermitExemptionVerdict(
                    PermitExemption.Exempt, "eligible for the club's own nation", n);
            }
        }

        foreach (var n in player.SettledNations)
        {
            if (n == club)
            {
                return new PermitExemptionVerdict(
                    PermitExemption.Exempt, "has settled status there", n);
            }
        }

        // A same-nation, second-nation or settled match is decided without a date, so only the
        // remaining players need one.
        if (date is not DateOnly today)
        {
            return PermitExemptionVerdict.Unknown("this database carries no game date");
        }

        // Without the nation treatment lists nothing below can decide, so the answer
        // is unknown rather than foreign.
        if (treatments.IsEmpty)
        {
            return PermitExemptionVerdict.Unknown("the nation treatment lists were not imported");
        }

        // Settled nations are left out of the list lookups. The nationality comes first, then
        // second nations in list order, and the first nation that passes is the one reported.
        foreach (var nation in Candidates(player))
        {
            var treatment = treatments.Treats(
                club, nation, NationTreatmentList.Nnfr, today);
            if (treatment.Treated)
            {
                return new PermitExemptionVerdict(
                    PermitExemption.Exempt, $"treated as non-foreign ({treatment.Reason})", nation);
            }

            // For each nation the non-foreign list is consulted before the agreements.
            if (SharedFreedomOfMovement(treatments, club, nation, today) is { } agreement)
            {
                return new PermitExemptionVerdict(
                    PermitExemption.Exempt, $"both nations are in agreement {agreement} on this date", nation);
            }
        }

        return new PermitExemptionVerdict(PermitExemption.NotExempt, "foreign to the club's nation", null);
    }

    private static int? SharedFreedomOfMovement(
        NationTreatmentIndex treatments, int clubNation, int playerNation, DateOnly date)
    {
        foreach (var agreement in FreedomOfMovementAgreements)
        {
            if (treatments.IsInAgreement(clubNation, agreement, date)
                && treatments.IsInAgreement(playerNation, agreement, date))
            {
                return agreement;
            }
        }

        return null;
    }

    /// <summary>
    /// Evaluate has already checked that NationId is above zero, so here it always yields the
    /// nationality first.
    /// </summary>
    private static IEnumerable<int> Candidates(PermitPlayer player)
    {
        if (player.NationId is > 0)
        {
            yield return player.NationId.Value;
        }

        foreach (var n in player.SecondNations)
        {
            yield return n;
        }
    }
}
