namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Reduces the prospects in a set of squad slots to one row each, with the words the side shows.
/// A prospect listed in several slots appears once and names every slot he is in.
/// </summary>
public static class YouthSummary
{
    /// <summary>
    /// Rows come out in the order each prospect is first met across the slots, not sorted.
    /// </summary>
    public static IReadOnlyList<YouthSummaryRow> From(IEnumerable<SquadSlot> slots)
    {
        ArgumentNullException.ThrowIfNull(slots);

        var players = new List<SquadPlannerPlayer>();
        var labels = new Dictionary<long, List<string>>();
        foreach (var slot in slots)
        {
            // Entries whose player is not a SquadPlannerPlayer, null ones included, are skipped
            // and never get a row.
            foreach (var player in slot.NextEntries.Select(e => e.Player).OfType<SquadPlannerPlayer>())
            {
                // Prospects are merged on UniqueId, so the first entry met supplies the name, age
                // and status.
                if (!labels.TryGetValue(player.UniqueId, out var slotLabels))
                {
                    labels[player.UniqueId] = slotLabels = new List<string>();
                    players.Add(player);
                }

                // A prospect listed twice under the same slot label still shows that label only
                // once.
                if (!slotLabels.Contains(slot.Label, StringComparer.Ordinal))
                    slotLabels.Add(slot.Label);
            }
        }

        return players
            .Select(p =>
            {
                var (status, placement, note) = Status(p);
                return new YouthSummaryRow(
                    p.UniqueId,
                    p.Name,
                    string.Join(" · ", labels[p.UniqueId]),
                    p.Age,
                    p.Row.PositionSummary ?? p.Member.PositionSummary,
                    status,
                    placement,
                    note);
            })
            .ToList();
    }

    /// <summary>
    /// Counts how the pool is placed. The youth squad is named only when every prospect available
    /// for one is available for the same one.
    /// </summary>
    public static YouthCover Cover(IReadOnlyList<YouthSummaryRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var available = rows.Where(r => r.Placement == YouthPlacement.Available).ToList();
        // Takes the text after the last " + " in an Available status. For "First Team + U21" that
        // is "U21".
        var youthSquads = available
            .Select(r => r.Status.Substring(r.Status.LastIndexOf(" + ", StringComparison.Ordinal) + 3))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The youth squad is null when no prospect is available, or when they split across youth
        // squads.
        return new YouthCover(
            rows.Count(r => r.Placement == YouthPlacement.Loan),
            available.Count,
            youthSquads.Count == 1 ? youthSquads[0] : null,
            rows.Count(r => r.Placement == YouthPlacement.Squad),
            rows.Count(r => r.Placement == YouthPlacement.FirstTeamOnly));
    }

    /// <summary>The short status, where the contract sends him, and the longer note behind it.</summary>
    private static (string Status, YouthPlacement Placement, string Note) Status(SquadPlannerPlayer player)
    {
        // Loan is checked first, so a loaned prospect reads as on loan even if he is also incoming
        // or shortlisted.
        if (player.IsOnLoan)
        {
            var club = player.LoanClub;
            return string.IsNullOrEmpty(club)
                ? ("On loan", YouthPlacement.Loan, "On loan; the save does not name the club")
                : ("Loan · " + club, YouthPlacement.Loan, "On loan at " + club);
        }

        if (player.IsIncoming)
            return ("Joining", YouthPlacement.NotAtClub, player.IncomingText ?? "Agreed to join the club; not here yet");

        if (player.IsShortlisted)
            return ("Not at the club", YouthPlacement.NotAtClub, "A youth target, not yet the club's player");

        var squad = string.IsNullOrEmpty(player.Squad) ? "No squad" : player.Squad;
        // An empty string and null mean different things here. Empty means available for no youth
        // squad. Null means no availability is recorded.
        return player.AvailableFor switch
        {
            "" => (squad + " only", YouthPlacement.FirstTeamOnly,
                "Not available for the club's U21s or U18s: he plays only when picked for the first team"),
            null => (squad, YouthPlacement.Squad, "Registered with the " + squad),
            var youthSquad => (squad + " + " + youthSquad, YouthPlacement.Available,
                "In the " + squad + ", and available for the " + youthSquad),
        };
    }
}
