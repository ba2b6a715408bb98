using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Staff;

/// <summary>Where the club's staff department ranks against the other clubs in its league.</summary>
/// <param name="Key"><see cref="StaffDepartments"/>' key for the department.</param>
/// <param name="Label">Display label.</param>
/// <param name="Rank">Where the club sits in the league for it - 1 is the best in the
/// league, and <see cref="Of"/> is how many there are. Null when the club has no reading
/// in any of the department's roles.</param>
/// <param name="Of">How many clubs the ranking runs over.</param>
public sealed record StaffDepartmentRank(string Key, string Label, int? Rank, int Of)
{
    /// <summary>Where the club would sit with the targets counted in - null when it would
    /// sit the same, or when there were no targets to count.</summary>
    public int? RankAfterTargets { get; init; }

    /// <summary><see cref="Fill"/> for <see cref="RankAfterTargets"/> - <see cref="Fill"/>
    /// itself when there is none.</summary>
    public double FillAfterTargets => RankAfterTargets is { } r && Of > 0 ? 1.0 - (r - 1.0) / Of : Fill;

    /// <summary>Where after the targets as words - "3rd / 20".</summary>
    /// <remarks>Empty when there is no place after the targets.</remarks>
    public string RankAfterTargetsText => RankAfterTargets is { } r ? $"{r}{Ordinal(r)} / {Of}" : "";

    /// <summary>Where it sits as words - "3rd / 20", and "–" when there is no reading.</summary>
    public string RankText => Rank is { } r ? $"{r}{Ordinal(r)} / {Of}" : "–";

    /// <summary>How close to the top it sits - 1 at the top, going down to 1 / <see cref="Of"/>
    /// at the bottom, and 0 when there is no reading.</summary>
    /// <remarks>Straight line between first and last.</remarks>
    public double Fill => Rank is { } r && Of > 0 ? 1.0 - (r - 1.0) / Of : 0;

    /// <summary>"1st", "2nd", "3rd", "4th" - and "11th", "12th", "13th" for the teens, which
    /// is why this is not only a switch on the last digit.</summary>
    private static string Ordinal(int n)
    {
        // 112 gives "th" through the teens check; 122 gives "nd".
        int tens = n % 100, ones = n % 10;
        if (tens is 11 or 12 or 13) return "th";
        return ones switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }
}

/// <summary>Ranks the departments against the other clubs in the league, read out of
/// <see cref="StaffPlannerDto.League"/>.</summary>
public static class StaffDepartmentRanks
{
    /// <summary>The departments, ranked - <see cref="StaffDepartments.All"/>' order.
    /// Empty when the club is not known.</summary>
    /// <param name="activeTargets">Role key → target ability. With it, each department also
    /// gets the place the targets would put it in; without it,
    /// <see cref="StaffDepartmentRank.RankAfterTargets"/> is null. It can only ever move a
    /// department up: a role counts the higher of the club's best and the target.</param>
    public static IReadOnlyList<StaffDepartmentRank> From(StaffPlannerDto data,
        IReadOnlyDictionary<string, int>? activeTargets = null)
    {
        if (data.ClubId is not { } ours) return [];
        // First teams only.
        var firstTeam = data.League.Where(l => l.Side == 0).ToList();
        // Our club is added even with no first-team lines. Distinct keeps it from being counted
        // twice.
        var clubs = firstTeam.Select(l => l.ClubId).Append(ours).Distinct().ToList();
        // The league size sets the floor, so clubs with no lines still count in "of".
        int of = Math.Max(clubs.Count, data.LeagueClubs);
        return StaffDepartments.All.Select(department =>
        {
            // Each role counts the club's best ability in it, or 0 if the club has nobody there,
            // so a gap drags the average down: 120 and nothing gives 60.
            double Average(long club) => department.RoleKeys
                .Select(role => firstTeam.Where(l => l.ClubId == club && l.RoleKey == role)
                                         .Select(l => l.BestRoleCa).DefaultIfEmpty(0).Max())
                .Average();
            double mine = Average(ours);
            // Only clubs strictly above push the place down, so tied clubs share a place. An
            // average of 0 or below gives no place.
            int? rank = mine > 0
                ? 1 + clubs.Count(c => c != ours && Average(c) > mine)
                : null;

            int? afterTargets = null;
            if (activeTargets is not null
                && department.RoleKeys.Any(activeTargets.ContainsKey))
            {
                // A role with no target adds 0, so Max keeps the club's own best there: best 100
                // and target 130 give 130.
                double withTargets = department.RoleKeys
                    .Select(role => firstTeam.Where(l => l.ClubId == ours && l.RoleKey == role)
                        .Select(l => l.BestRoleCa)
                        .Append(activeTargets.GetValueOrDefault(role)).Max())
                    .Average();
                // Other clubs keep their current averages; only ours changes.
                int counted = 1 + clubs.Count(c => c != ours && Average(c) > withTargets);
                // Stored only when the average rises and the place moves, so null means the same
                // place.
                if (withTargets > mine && counted != rank) afterTargets = counted;
            }
            return new StaffDepartmentRank(department.Key, ShortLabel(department), rank, of)
            {
                RankAfterTargets = afterTargets,
            };
        }).ToList();
    }

    /// <summary>The label the cards show - "Medical"/"Analysis" for those two departments,
    /// otherwise <see cref="StaffDepartment.Label"/>.</summary>
    private static string ShortLabel(StaffDepartment department) => department.Key switch
    {
        "Medical" => "Medical",
        "Analysis" => "Analysis",
        _ => department.Label,
    };
}
