using System.Globalization;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Squad;

namespace IxreVia.ViewModels.Contracts;

/// <summary>A titled group of contract lines.</summary>
public sealed record ContractGroup(string Title, IReadOnlyList<ContractLine> Lines);

/// <summary>The expiry counts of kept contracts: the most urgent bucket, then the next one up.</summary>
public sealed record ContractCounts(int WithinYear, int WithinTwoYears)
{
    /// <summary>Every contract the two counts span.</summary>
    public int Total => WithinYear + WithinTwoYears;
}

/// <summary>
/// Contract view over a set of people: players on the Now and Next plans by position group, the
/// coaching staff by their department. People with no readable expiry date, or one already past,
/// are left out.
/// </summary>
public static class ContractTimeline
{
    /// <summary>The urgency thresholds, in months.</summary>
    public const int UrgentMonths = 12, WarningMonths = 24;

    /// <summary>Job-role CA at or above which a staff member is flagged as strong.</summary>
    public const int StrongRoleCa = 150;

    /// <summary>How urgent a contract is: 0 no markings, 1 within two years, 2 within a year; an
    /// expiry already past carries no marking.</summary>
    public static int Urgency(DateOnly ends, DateOnly today) =>
        ends < today ? 0 :
        ends <= today.AddMonths(UrgentMonths) ? 2 :
        ends <= today.AddMonths(WarningMonths) ? 1 : 0;

    /// <summary>Parses a save's contract-expiry string — <c>yyyy-MM-dd</c>. Anything that is not a
    /// date (empty, <c>0000-00-00</c>, or a year at or before 1900) is no expiry at all.</summary>
    public static DateOnly? Date(string text)
    {
        // Year 1900 and earlier are treated as no expiry, as are strings that fail the exact
        // invariant-culture format, so callers only ever see a real date or null.
        var parsed = DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) && date.Year > 1900 ? date : (DateOnly?)null;
        return parsed;
    }

    private static readonly (string Key, string Title)[] PositionGroups =
    {
        ("GK", "Goalkeepers"), ("DF", "Defenders"), ("MF", "Midfielders"), ("FW", "Attackers"),
    };

    /// <summary>Players on either plan whose contract runs to today or later, grouped by position;
    /// each player counts once, is marked when absent from the Now plan, and is flagged strong when
    /// his effective CA in the slot reaches the league's top.</summary>
    public static IReadOnlyList<ContractGroup> Squad(IEnumerable<SquadSlot> slots, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(slots);
        // The first slot in input order that holds a player fixes his group, label and CA; later
        // Now or Next entries for him are skipped.
        var seen = new HashSet<long>();
        var lines = new List<(string Group, ContractLine Line)>();
        var slotList = slots.ToList();
        // These are players in any slot's Now entries; anyone outside this set is marked as absent
        // from the Now plan.
        var tracked = slotList
            .SelectMany(s => s.NowEntries)
            .Select(e => e.Player?.UniqueId)
            .OfType<long>()
            .ToHashSet();
        foreach (var slot in slotList)
        {
            // The group comes from the slot's Now position, even for entries taken from the Next
            // plan.
            var group = PositionGroupClassifier.Classify(slot.PositionFor(IxreVia.Contracts.ScoringPhase.InPossession));
            foreach (var entry in slot.NowEntries.Concat(slot.NextEntries))
                if (entry.Player is { } player && seen.Add(player.UniqueId) &&
                    Date(player.Row.ContractExpiryDate) is { } ends && ends >= today)
                {
                    // The CA is scored for the slot's Now position, so the same player could score
                    // differently in another slot.
                    var effectiveCa = SquadScoring.EffectiveCa(player.Perspective(false), slot.PositionFor(IxreVia.Contracts.ScoringPhase.InPossession));
                    // With no league spread this is null, and the lifted comparison below then
                    // yields false, so the player is never flagged strong.
                    var topEffectiveCa = slot.LeagueSpreadFor(IxreVia.Contracts.ScoringPhase.InPossession)?.Top.EffectiveCa;
                    // Every player line is passed as kept, so all of them enter the counts.
                    lines.Add((
                        group,
                        new ContractLine(
                            player.UniqueId,
                            player.Name,
                            slot.Label,
                            ends,
                            Urgency(ends, today),
                            !tracked.Contains(player.UniqueId),
                            true,
                            player.Age,
                            null,
                            effectiveCa,
                            effectiveCa >= topEffectiveCa,
                            slot.PositionFor(IxreVia.Contracts.ScoringPhase.InPossession).Key)));
                }
        }
        // Groups come out in the fixed GK, DF, MF, FW order; lines whose group key is none of
        // these never appear, and empty groups are dropped.
        return PositionGroups
            .Select(g => new ContractGroup(g.Title, lines.Where(l => l.Group == g.Key).Select(l => l.Line).ToList()))
            .Where(g => g.Lines.Count > 0)
            .ToList();
    }

    /// <summary>Coaching staff whose contract runs to today or later, grouped by department in the
    /// departments' order; roles no department names land under "Other". Empty groups are left out,
    /// and each group sorts by expiry, then name.</summary>
    public static IReadOnlyList<ContractGroup> Staff(
        IEnumerable<StaffRow> staff, IReadOnlyCollection<long> kept, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(staff);
        ArgumentNullException.ThrowIfNull(kept);
        // The null check here is what makes the Ends! reads below safe.
        var lines = staff
            .Select(s => (s, Ends: Date(s.ContractExpiryDate)))
            .Where(x => x.Ends is { } ends && ends >= today)
            .Select(x => (
                Department: Department(x.s.JobCode),
                Line: new ContractLine(
                    x.s.StaffId,
                    x.s.Name ?? "Unknown",
                    x.s.Job ?? string.Empty,
                    x.Ends!.Value,
                    Urgency(x.Ends!.Value, today),
                    false,
                    kept.Contains(x.s.StaffId),
                    x.s.Age, x.s.WageGbpPerWeek, x.s.JobRoleCa, x.s.JobRoleCa >= StrongRoleCa, null)))
            .ToList();
        return StaffDepartments.All
            .Select(d => d.Label)
            .Append("Other")
            .Select(title => new ContractGroup(
                title,
                lines.Where(l => l.Department == title).Select(l => l.Line)
                    .OrderBy(l => l.Ends).ThenBy(l => l.Name, StringComparer.Ordinal).ToList()))
            .Where(g => g.Lines.Count > 0)
            .ToList();
    }

    /// <summary>The department a job holds, read off the staff-role table; unrecognised roles fold
    /// into "Other".</summary>
    private static string Department(int? jobCode)
    {
        var role = StaffRoles.ForJob(jobCode);
        // A role missing from the table and a role no department lists both fall under "Other".
        return role is null ? "Other"
             : StaffDepartments.All.FirstOrDefault(d => d.RoleKeys.Contains(role.Key)) is { } dept ? dept.Label
             : "Other";
    }

    /// <summary>The kept counts over every line of the groups.</summary>
    public static ContractCounts Count(IEnumerable<ContractGroup> groups) =>
        Count(groups.SelectMany(g => g.Lines));

    /// <summary>The kept lines counted by urgency: within a year, then within two years.</summary>
    public static ContractCounts Count(IEnumerable<ContractLine> lines)
    {
        // Urgency 0 is never counted, and the bands include their ends: an expiry exactly 12
        // months out counts as within a year.
        var kept = lines.Where(l => l.IsKept).ToList();
        return new ContractCounts(
            kept.Count(l => l.Urgency == 2),
            kept.Count(l => l.Urgency == 1));
    }
}
