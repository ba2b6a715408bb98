/*
 * Scores how willing one player is to join a given club. ReadOurs loads that club's squad
 * abilities, division tier and best staff ability from DuckDB into an FmInterestClub. Score
 * combines that club with one player's JoinLikelihoodInputs into several signed terms and a total
 * that never falls below -100000. OfferedStatus, LevelOf and YouthDevelopmentRulesOut feed Score,
 * and a youth-rule rejection forces the total down to that floor. Squashed maps a signed margin
 * onto a logarithmic scale.
 */
using System.Collections.Generic;
using System.Globalization;
using DuckDB.NET.Data;
using FMPlayerDb;

namespace FMScoring;

public static class FmInterestSum
{
    /// <summary>
    /// Indexed by squad status 1 to 22; index 0 is never read because LevelOf rejects status 0.
    /// </summary>
    private static readonly int[] Level = [0, 10, 9, 8, 7, 7, 7, 6, 6, 5, 4, 4, 4, 3, 2, 8, 7, 7, 7, 7, 7, 5, 1];

    /// <summary>
    /// A current club in this set, or one with reputation 9500 or more, has positive loan interest
    /// divided by three in Score.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<long> EliteClubs =
    [
        602L,
        630L,
        676L,
        679L,
        868L,
        915L,
        1708L,
        1736L,
    ];

    /// <summary>
    /// Our club counts as a super club if it is in this set or has reputation 9500 or more: a
    /// positive money mismatch doubles and the division gap uses the flat 100 factor.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<long> SuperClubs =
    [
        630L,
        679L,
        680L,
        868L,
        1736L,
    ];

    public const int SquadCount = 12;

    public const int DefaultPassMark = 1000;

    /// <summary>
    /// Lowest total Score returns, and the total that a youth-rule rejection forces.
    /// </summary>
    private const double Floor = -100000;

    public const int YouthContract = 3;

    /// <summary>
    /// The level of one squad status. Null for any status outside 1–22.
    /// </summary>
    public static int? LevelOf(int? squadStatus)
        => squadStatus is > 0 and < 23 ? Level[squadStatus.Value] : null;

    /// <summary>
    /// The squad status we offer: how many of our players rate above the candidate (goalkeepers
    /// count against the goalkeeper list) picks the bucket. Capped at 10.
    /// </summary>
    public static int OfferedStatus(int ability, bool goalkeeper, int? age, FmInterestClub us)
    {
        ArgumentNullException.ThrowIfNull(us);
        // Counts our players of the same kind (goalkeeper or outfield) whose ability is strictly
        // above his; equal ability does not count.
        var surplus = (goalkeeper ? us.GoalkeeperAbility : us.OutfieldAbility).Count(a => a > ability);
        var bucket = goalkeeper
            ? surplus switch { 0 => 8, 1 => 7, _ => 4 }
            : surplus switch { < 2 => 10, < 5 => 9, < 10 => 8, < 15 => 7, < 20 => 6, _ => 1 };
        // Results always fall from 7 to 10. With 3 better outfielders: bucket 9, 12, capped to 10.
        // With 20 or more better at age 25: 5, then 8. Same at age 20 or unknown age: 3, then
        // 3+3+1 = 7.
        var level = bucket == 1 ? (age is >= 22 ? 5 : 3) : bucket;
        return Math.Min(level + 3 + (level == 3 ? 1 : 0), 10);
    }

    /// <summary>
    /// Scores a player for a move to us: the money mismatch, the division and club reputation gaps,
    /// the squad-status interest, the recent-move penalty, the foreign-senior penalty and the youth
    /// rule. Returns null when our club, our reputation, the man's ability or age is missing, or
    /// when he is neither free nor at a club.
    /// </summary>
    public static FmInterestTerms? Score(JoinLikelihoodInputs? p, FmInterestClub? us)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The property pattern binds ourRep, ca and age only when they are non-null, so if any is
        // missing the method returns null.
        if (!(us is not null &&
              p is { OurClubReputation: int ourRep, CurrentAbility: int ca, Age: int age } && (p.IsFreeAgent || p.IsAtClub)))
        {
            return null;
        }

        var isFree = p.IsFreeAgent;
        var potential = p.PotentialAbility is > 0 ? p.PotentialAbility.Value : ca;
        // A missing, non-positive or suspect club reputation falls back to 1500.
        var theirReputation = p.CurrentClubReputation is > 0 && !p.CurrentClubReputationIsSuspect
            ? p.CurrentClubReputation.Value
            : 1500;
        var playerReputation = p.PlayerReputation ?? 0;
        var worldReputation = p.WorldReputation ?? 0;
        var gk = p.IsGoalkeeper;
        var ourTier = us.DivisionTier;
        int? theirTier = isFree ? null : p.CurrentDivisionTier;
        // Converts years to days, so 1 year gives 365.25; null when unknown, and null fails every
        // later days-left range test.
        var daysLeft = p.ContractYearsRemaining is { } years ? years * 365.25 : (double?)null;
        var superClub = SuperClubs.Contains(us.ClubId) || ourRep >= 9500;
        var moneyOurs = us.BestTwelveAbility * 220.0;
        var level = LevelOf(p.SquadStatus);
        var lvl = level ?? 0;
        var status = OfferedStatus(ca, gk, age, us);
        // Status he expects where he is: his current level when at a club; otherwise 3 under 22; 8
        // (our tier 1) or 9 when his world reputation is above 95% of ours; else 7.
        var thenStatus = level.HasValue && !isFree ? level.Value
            : age < 22 ? 3
            : worldReputation > 0.95 * ourRep ? (ourTier == 1 ? 8 : 9)
            : 7;
        if (gk && thenStatus == 6)
        {
            thenStatus = 7;
        }

        var moneyThem = moneyOurs;
        // Under 200 days left with a reputation below ours adds 8%; otherwise under 400 days adds
        // 6%. For example, 33000 at 300 days gives 34980.
        if (!isFree && daysLeft is >= 0 and <= 199 && playerReputation < ourRep)
        {
            moneyThem *= 1.08;
        }
        else if (!isFree && daysLeft is >= 0 and <= 399)
        {
            moneyThem *= 1.06;
        }
        moneyThem = Math.Max(moneyThem, 8500);

        // Young players at clubs add a quarter of their headroom: ability 120, potential 160, age
        // 20 gives 130 × 220 = 28600.
        var moneyDeltaBase = isFree || age >= 26 ? ca * 220.0 : (ca + 0.25 * Math.Max(potential - ca, 0)) * 220.0;
        if (gk && moneyDeltaBase > 30000)
        {
            moneyDeltaBase *= 0.98;
        }
        moneyDeltaBase = Math.Min(moneyDeltaBase, 38000);

        // Factor 8 when he is at a club whose reputation beats ours, else 4.
        var moneyMismatch = (moneyThem - moneyDeltaBase) * (!isFree && ourRep < theirReputation ? 8 : 4);
        if (moneyMismatch < 0 && !isFree && age >= 24)
        {
            moneyMismatch *= playerReputation > 1.4 * ourRep ? 20
                : playerReputation > 1.3 * ourRep ? 10
                : playerReputation > 1.2 * ourRep ? 5
                : playerReputation > 0.9 * ourRep ? 2 : 1;
        }
        if (moneyMismatch > 0 && !isFree && superClub)
        {
            moneyMismatch *= 2;
        }
        // Later steps override earlier ones: under-18s at a club end at 0, and a player aged 30 or
        // more with world reputation of at least 6250 takes -50000 when our tier is above 1.
        if (age <= 21 && worldReputation <= 5250)
        {
            moneyMismatch = Math.Min(moneyMismatch, 20000);
        }
        if (!isFree && age < 18)
        {
            moneyMismatch = 0;
        }
        if (age >= 30 && worldReputation >= 6250 && ourTier > 1)
        {
            moneyMismatch = -50000;
        }

        var divisionRepPost = 0.0;
        // Applies only to a player at a club whose nation differs from ours, with squad level at
        // least 7 when 200 days or less remain, or at least 5 otherwise. An unknown level counts
        // as 0 and fails.
        if (!isFree
            && p is { OurDivisionReputation: int dr, CurrentDivisionReputation: int t } && p.NationId != us.NationId
            && lvl >= (daysLeft is >= 0 and <= 200 ? 7 : 5))
        {
            const double clubDivisionUnit = 50.0;
            var ourDivision = dr / clubDivisionUnit * (ourTier > 1 ? 0.8 : 1);
            var theirDivision = t / clubDivisionUnit * (theirTier > 1 ? 0.8 : 1);
            var divisionDelta = ourDivision - theirDivision;
            // With our reputation 9000 in tier 1 and theirs 6000 in tier 2, ours is 180 and theirs
            // 96. Since 180 exceeds 1.75 × 96 = 168, the result is 500 × 84 = 42000.
            divisionRepPost = superClub ? 100 * divisionDelta
                : ourDivision > 1.75 * theirDivision ? 500 * divisionDelta
                : ourDivision > 1.1 * theirDivision ? 300 * divisionDelta
                : theirDivision > 1.75 * ourDivision ? 600 * divisionDelta
                : theirDivision > 1.1 * ourDivision ? 400 * divisionDelta
                : 100 * divisionDelta;
            // A null days-since-joined fails the 500-day test.
            if (ourDivision < theirDivision && theirReputation > ourRep && p.DaysSinceJoinedClub is <= 500)
            {
                divisionRepPost *= 1.5;
            }
        }

        var ceiling = Math.Min(4.0 * ourRep, 36000);
        var currentClub = Math.Min(4.0 * theirReputation, 36000);
        // An unknown level (0) is also scaled here.
        if (!isFree && lvl <= 6 && lvl != 4)
        {
            currentClub *= 0.8;
        }
        var currentClubRepMismatch = ceiling - currentClub;
        // A ceiling of 20000 against 23000 gives -3000, which falls in the ×4 band: -12000.
        currentClubRepMismatch = currentClubRepMismatch <= -4001 ? 6 * currentClubRepMismatch
            : currentClubRepMismatch <= -3001 ? 5 * currentClubRepMismatch
            : currentClubRepMismatch <= -2001 ? 4 * currentClubRepMismatch
            : currentClubRepMismatch < -1000 ? 2 * currentClubRepMismatch
            : currentClubRepMismatch;

        var worldRepMismatch = ceiling - Math.Min(4.0 * worldReputation, 36000);
        // Never positive: our reputation 5000 gives 20000, world reputation 5500 gives 22000, so
        // -2000 × 8 = -16000.
        worldRepMismatch = Math.Min(worldRepMismatch < -500 ? 8 * worldRepMismatch : worldRepMismatch, 0);
        var clubRepMismatch = (!isFree ? currentClubRepMismatch : 0) + worldRepMismatch;
        // Multiplies by five for an at-club player aged 19 or under, in a division of at most 179
        // units, whose potential beats 1.1 or 1.2 times our best twelve.
        if (clubRepMismatch < 0 && !isFree && age <= 19 &&
            p is { OurDivisionReputation: int dr2 } && dr2 / 50.0 <= 179 &&
            potential * 220 > moneyOurs * (ourRep >= 8000 ? 1.2 : 1.1))
        {
            clubRepMismatch *= 5;
        }

        var ourIntent = status - thenStatus;
        var repGap = ourRep - playerReputation;
        // The gap is kept as-is only when both the reputation gap and the intent are negative;
        // otherwise it is multiplied by 5.
        var repApproach = repGap < 0 && ourIntent < 0 ? repGap : 5 * repGap;
        if (ourTier is >= 3 && theirTier == 1 && repGap < 0)
        {
            repApproach = 5 * repApproach + 10 * Math.Min(0, ourRep - theirReputation);
        }
        var loanInterest = 0.0;
        // Zero intent leaves interest at 0; positive intent is floored at 0 and negative intent is
        // capped at 0.
        if (ourIntent > 0)
        {
            loanInterest = Math.Max(0, playerReputation * ourIntent + repApproach);
        }
        else if (ourIntent < 0)
        {
            const double MajorClubRepThreshold = 3999;
            const double LocalRepCap = 0.85;
            const double ElevatedInterestMultiplier = 10;
            const double FullInterestMultiplier = 30;
            double interestMultiplier;
            // The multiplier is 10 (30 for goalkeepers) when world reputation is above 3999 and
            // player reputation is above 85% of ours; else 5 above 70%; else 1.
            if (worldReputation > MajorClubRepThreshold && playerReputation > LocalRepCap * ourRep)
            {
                interestMultiplier = gk ? FullInterestMultiplier : ElevatedInterestMultiplier;
            }
            else
            {
                const double RepLossCap = 0.7;
                interestMultiplier = playerReputation > RepLossCap * ourRep ? 5 : 1;
            }
            loanInterest = Math.Min(0, playerReputation * ourIntent * interestMultiplier + repApproach);
        }

        if (loanInterest > 0 && !isFree && (EliteClubs.Contains(p.CurrentClubId ?? 0) || theirReputation >= 9500))
        {
            loanInterest /= 3;
        }
        if (!isFree && age < 18)
        {
            loanInterest = 0;
        }

        var goalRunPenalty = 0.0;
        if (!isFree)
        {
            var days = p.DaysSinceJoinedClub;
            var daysSinceStart = p.DaysSinceContractStart;
            // Fewer than 250 days since joining gives a positive remainder; -1 means no recent
            // arrival.
            var newArrival = days is >= 0 and < 250 ? 250 - days.Value : -1;
            // A contract started within 100 days and after he joined, with no known end or 300 or
            // more days left, counts as a new signature and takes priority over arrival.
            var freshenedMove = daysSinceStart is >= 0 and < 100 &&
                                daysSinceStart < (days ?? int.MaxValue) && daysLeft is null or >= 300;
            var newSignature = freshenedMove ? 100 - daysSinceStart.Value : -1;
            var recentMove = newSignature > 0 ? newSignature : newArrival;
            if (recentMove > 0)
            {
                var loyalty = p.Loyalty is > 0 ? p.Loyalty.Value : 10;
                // Status is always 7 to 10, so (11 - status) is 1 to 4. Joined 200 days ago with
                // loyalty 10 and status 10 gives -(51 × 10 × 1 × 100) = -51000.
                goalRunPenalty = -(recentMove + 1) * loyalty * (11 - status) * 100;
                if (newSignature > 0 && age <= 23)
                {
                    goalRunPenalty /= 2;
                }
            }
        }

        var foreignNation = p.NationId is { } pn && pn != us.NationId;
        var elsewhere = p.CurrentClubNationId != us.NationId;
        var foreignSeniorPenalty = 0;
        if (!isFree && status >= 8 && foreignNation && elsewhere &&
            ourTier is >= 4 &&
            theirTier == 1 && p is { CurrentDivisionReputation: int currentDivisionRep, OurDivisionReputation: int ourDivisionRep } &&
            currentDivisionRep / 50.0 - 10 > ourDivisionRep / 50.0)
        {
            foreignSeniorPenalty = -100000;
        }

        var youthRuleRejection = YouthDevelopmentRulesOut(p, us, potential, age);
        // A youth rejection replaces the sum with Floor; otherwise the sum is clamped at Floor.
        var total = youthRuleRejection
            ? Floor
            : Math.Max(moneyMismatch + divisionRepPost + clubRepMismatch + loanInterest + goalRunPenalty + foreignSeniorPenalty, Floor);

        // Staff ability 150 gives 1000, the same as DefaultPassMark, which is used when no staff
        // ability is known.
        var bestStaffScore = us.BestStaffAbility is { } staffAbility
            ? 20 * (200 - staffAbility)
            : DefaultPassMark;

        return new FmInterestTerms(
            Round(moneyMismatch),
            Round(divisionRepPost),
            Round(clubRepMismatch),
            Round(loanInterest),
            Round(goalRunPenalty),
            foreignSeniorPenalty,
            status,
            Round(total),
            bestStaffScore,
            youthRuleRejection);
    }

    public static bool YouthDevelopmentRulesOut(JoinLikelihoodInputs? p, FmInterestClub? us, int potential, int age)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(us);
        // Only a player at another club, not a free agent, with our reputation known, can be ruled
        // out.
        if (!(p is { IsAtClub: true, IsFreeAgent: false, IsAtOurClub: false, OurClubReputation: int ourRep }))
        {
            return false;
        }

        // If any bit of mask 41 is set, he is kept in.
        if (p.ContractFlags is { } flags && (flags & 41) != 0)
        {
            return false;
        }

        if (age > 17 && p.ContractTypeCode != YouthContract)
        {
            return false;
        }

        // A division reputation over 179 units of 50 keeps him in; an unknown reputation passes
        // on.
        if (p.OurDivisionReputation is { } reputation && reputation / 50.0 > 179)
        {
            return false;
        }

        // The × 220 cancels out, so a best twelve of 150 with reputation 8000 needs potential
        // above 180.
        return potential * 220.0 > us.BestTwelveAbility * 220.0 * (ourRep >= 8000 ? 1.2 : 1.1);
    }

    /// <summary>
    /// Signed logarithm of the margin in thousands: 1000 gives ln 2 ≈ 0.69, -3000 gives -ln 4 ≈
    /// -1.39, and 0 gives 0.
    /// </summary>
    public static double Squashed(int margin)
        => Math.Sign(margin) * Math.Log(1 + Math.Abs(margin) / 1000.0);

    /// <summary>
    /// Returns null when no player with positive ability is found; tier and staff stay null when
    /// their tables are absent.
    /// </summary>
    public static FmInterestClub? ReadOurs(DuckDBConnection connection, uint clubId)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var outfield = new List<int>();
        var goalkeeper = new List<int>();
        using (var command = connection.CreateCommand())
        {
            // Keeps players owned by the club unless they are on loan elsewhere, with the highest
            // ability first.
            command.CommandText =
                "SELECT CurrentAbility, IsGoalkeeper FROM players WHERE ClubId = $club " +
                "AND COALESCE(LoanClubId, 0) IN (0, $club) AND CurrentAbility > 0 " +
                "ORDER BY CurrentAbility DESC;";
            command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var ability = System.Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                // A null goalkeeper flag counts as outfield.
                if (!reader.IsDBNull(1) && System.Convert.ToBoolean(reader.GetValue(1), CultureInfo.InvariantCulture))
                {
                    goalkeeper.Add(ability);
                }
                else
                {
                    outfield.Add(ability);
                }
            }
        }

        if (outfield.Count + goalkeeper.Count == 0)
        {
            return null;
        }

        int? tier = null;
        int? reputation = null;
        if (DuckBuild.TableExists(connection, "club_state") && DuckBuild.TableExists(connection, "competitions"))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT d.Tier, d.NationId FROM club_state cs " +
                "JOIN competitions d ON d.Id = cs.DivisionId WHERE cs.ClubId = $club;";
            command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                tier = reader.IsDBNull(0) ? null : System.Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                reputation = reader.IsDBNull(1) ? null : System.Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
            }
        }

        int? staffBest = null;
        if (DuckBuild.TableExists(connection, "staff"))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT MAX(CurrentAbility) FROM staff WHERE ClubId = $club AND CurrentAbility > 0;";
            command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
            var best = command.ExecuteScalar();
            staffBest = best is not (null or DBNull)
                ? System.Convert.ToInt32(best, CultureInfo.InvariantCulture)
                : null;
        }

        // A non-positive tier is stored as null.
        return new FmInterestClub(
            clubId,
            tier is > 0 ? tier : null,
            reputation,
            outfield,
            goalkeeper,
            staffBest);
    }

    /// <summary>
    /// Midpoints round away from zero, so -2.5 becomes -3.
    /// </summary>
    private static int Round(double value)
        => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}
