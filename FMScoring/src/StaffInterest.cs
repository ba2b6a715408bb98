/*
 * Decides how willing a person is to take one staff job at one club by first checking hard
 * exclusions and then adding up independent score terms. Score calls RuleOut first; any reason it
 * returns short-circuits to -10000, so Situation is built only for eligible candidates. Situation
 * holds the shared facts (employment, contract, standing, rust, own-job flag) that every term
 * reads. WageOffer is computed once and shared by Distance and Wage. JobStep compares the offered
 * job's value with the held one, and CoachBonus is added only when that step is positive. The wage
 * term comes last because it reads the running total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMScoring;

/// <summary>
/// Will a named person take a staff job with a given club? The answer is the sum of the game's terms:
/// a start value, the nationality clash, the stature and league-level gaps, standard of living,
/// continent and distance, rivalries, his attachments and managers, the step the job is from the one
/// he does now and, for a job the club does not already hold, the wage. A candidate whose own
/// conditions rule him out scores -10000 with the reason.
/// </summary>
public static partial class StaffInterest
{
    public const int DefinitelyMargin = 4000;
    public const int UnlikelyMargin   = -2000;
    // The bar the score is judged against: 500 + 7*(200 - the judge's CA).
    public static int Bar(double judgeCa) => (int)(500 + 7 * (200 - judgeCa));
    public const int PlayerStaffBarRaise = 4000; // added to the bar for a candidate who is still a player

    /// <summary>
    /// The continent id for Europe, compared with the club's ContinentId and the person's
    /// NationalityContinent.
    /// </summary>
    const int Europe = 2;
    const double BigNameWorld = 6749;
    const double CaFloor = 40;
    /// <summary>
    /// Wage returns no penalty when the wage he asks or earns is below this.
    /// </summary>
    const double WageMin = 192;

    // The fifteen person-side preference families, in PlayerDb's record order (0..14).
    public static readonly string[] Families = { "Manager", "AM", "Coach", "Physio", "Scout", "GK",
        "Fitness", "Board", "DoF", "HoYD", "HoPD", "TD", "Analyst", "SportsSci", "SetPiece" };

    /// <summary>
    /// Maps each family name to its position in the 15-entry preference array. Pref indexes through
    /// it, so a name missing here would throw; every caller passes a name from Families or from
    /// JobFamily's values.
    /// </summary>
    static readonly Dictionary<string, int> FamilyIndex = Families
        .Select((f, i) => (f, i)).ToDictionary(p => p.f, p => p.i);

    // Job-code -> preference family, and the other way round.
    static readonly Dictionary<int, string> JobFamily = new()
    {
        [16]="Manager", [20]="AM", [2]="Coach", [12]="Physio", [50]="Physio", [14]="Scout", [44]="Scout",
        [34]="GK", [26]="Fitness", [22]="SetPiece", [4]="Board", [24]="Board", [70]="Board", [84]="Board",
        [10]="DoF", [64]="HoYD", [86]="HoPD", [58]="Analyst", [60]="Analyst", [62]="Analyst",
        [40]="SportsSci", [48]="SportsSci", [88]="TD",
    };
    /// <summary>
    /// Gives one code per family, used when NaturalJob turns a top preference into a job. Families
    /// with several codes map to just one of them, for example Physio to 12 and Analyst to 60.
    /// </summary>
    static readonly Dictionary<string, int> FamilyJob = new()
    {
        ["Manager"]=16, ["AM"]=20, ["Coach"]=2, ["Physio"]=12, ["Scout"]=14, ["GK"]=34, ["Fitness"]=26,
        ["SetPiece"]=22, ["Board"]=4, ["DoF"]=10, ["HoYD"]=64, ["HoPD"]=86, ["Analyst"]=60,
        ["SportsSci"]=48, ["TD"]=88,
    };

    // JobValue's per-family ceiling weight (A) and its lower knot (B).
    static readonly Dictionary<int, (double A, double B)> JobWeight = new()
    {
        [20]=(1.8,.2), [10]=(2.5,.2), [88]=(2.25,.2), [64]=(2,.2), [12]=(1.3,.1), [50]=(1.6,.1),
        [14]=(1.3,.1), [44]=(1.6,.1), [48]=(1.3,.1), [40]=(1.6,.1), [86]=(1.55,.1), [58]=(1.2,.1),
        [60]=(1.1,.1), [62]=(1.5,.1), [2]=(1.5,.2), [34]=(1.5,.2), [26]=(1.5,.2), [22]=(1.5,.2),
        [16]=(3,.2),
    };
    // Jobs whose value is scaled by the offered club's reputation against the one he works for.
    static readonly HashSet<int> RatioJobs = new() { 2,3,12,16,17,20,21,26,34,35,42,46,48,60 };

    // Jobs that carry no job-step term.
    static readonly HashSet<int> NoStepJobs = new() { 4, 6, 8, 24, 28, 38, 46, 66, 68, 70, 80, 84 };
    // The owners, the board and the committees.
    static readonly HashSet<int> BoardJobs = new() { 4, 6, 8, 24, 66, 68, 70, 80, 84 };
    // The jobs the game does not offer.
    static readonly HashSet<int> DroppedJobs = new() { 52, 54, 56, 82 };
    // The team staff jobs that career plans against team staff rule out.
    static readonly HashSet<int> TeamStaff = new() { 2, 16, 20, 22, 26, 34, 12, 50, 38, 40, 46, 48, 58, 60, 62 };
    // The science jobs: distance counts for them unless the wage offered is over 9999.
    static readonly HashSet<int> SciJobs = new() { 40,41,48,49,58,59,60,61,62,63 };
    // The scouting jobs: the distance term is cut to a fifth when he lives in the club's nation.
    static readonly HashSet<int> ScoutJobs = new() { 14,15,44,45 };
    // The senior jobs take a bigger share of the room left in the wage budget.
    static readonly HashSet<int> SeniorJobs = new() { 10,88,86,64,38,46,20,2,22,26,34,40,48 };
    // The Russian nationality clash with bids from clubs in Europe and the other listed nations.
    static readonly HashSet<int> RussiaList = new() { 791, 215446 };
    static readonly HashSet<int> RussiaExemptEurope = new() { 758, 775, 791, 799, 802 };
    static readonly HashSet<int> RussiaOther = new() { 116, 135, 138, 364, 390, 1435, 1438 };
    /// <summary>
    /// Used by Continent; a continent id missing here weighs 1.
    /// </summary>
    static readonly Dictionary<int, int> ContinentWeight = new()
        { [0]=8, [1]=8, [2]=20, [3]=8, [4]=1, [5]=18 };

    /// <summary>
    /// Returns 0 for every family when the array is missing or not exactly 15 long. Score never
    /// reaches the terms in that case, because RuleOut rejects such a person.
    /// </summary>
    static double Pref(StaffInterestPerson p, string family)
        => p.Preferences is { Length: 15 } a ? a[FamilyIndex[family]] : 0;

    /// <summary>
    /// Chooses a job for a person who holds none. His highest non-Board preference wins, and ties
    /// keep the earlier family because the comparison is strict. A positive PreferredJobCode that
    /// is not a board job overrides that choice.
    /// </summary>
    public static int NaturalJob(StaffInterestPerson p)
    {
        // Coach is the fallback when preferences are missing or too weak.
        int job = 2;
        if (p.Preferences is { Length: 15 } prefs)
        {
            int best = -1;
            for (int i = 0; i < Families.Length; i++)
            {
                if (Families[i] != "Board" && prefs[i] > best)
                {
                    best = prefs[i];
                    job = FamilyJob[Families[i]];
                }
            }
            // A top preference of 1 or less counts as no real wish, so the job resets to Coach.
            if (best <= 1) job = 2;
        }
        int code = p.PreferredJobCode is int pj && pj > 0 && !BoardJobs.Contains(pj) ? pj : job;
        // Analyst codes are split by skill: judging ability 14 against tactical knowledge 11 gives
        // 14 ≥ 13.2, so the result is 58.
        if (code is 58 or 60)
            code = p.JudgingPlayerAbility >= 1.2 * p.TacticalKnowledge ? 58 : 60;
        return code;
    }

    /// <summary>
    /// Returns the job to score for a person and whether it counts as first team. A held 38 is
    /// treated as 46, and a person with no job falls back to NaturalJob.
    /// </summary>
    public static (int, bool) FmJob(StaffInterestPerson p)
    {
        int job = p.JobCode is int jc ? (jc == 38 ? 46 : jc) : NaturalJob(p);
        // first is false only for a manager (16) who holds that job, is not first team, and has a
        // club with a positive id.
        bool first = !(job == 16 && p.JobCode.HasValue && !p.CurrentFirstTeam && p.ClubId is > 0);
        // A first-team 16 becomes 20. A sitting non-first-team manager keeps 16 with first false,
        // which is the only way job 16 gets past RuleOut's manager check. For example, JobCode 16,
        // CurrentFirstTeam false and ClubId 5 gives (16, false).
        return (job == 16 && first ? 20 : job, first);
    }

    public static StaffInterestAnswer Score(StaffInterestPerson p, StaffInterestClub us, int job, bool firstTeam = true)
    {
        // The raise applies whenever PlayingClubId has a value, including zero or negative ids,
        // which RuleOut's "Still playing" test does not reject.
        int bar = Bar(us.JudgeCurrentAbility) + (p.PlayingClubId is null ? 0 : PlayerStaffBarRaise);
        string? reason = RuleOut(p, us, job, firstTeam);
        // A ruled-out answer still carries the bar, so callers can show it next to the reason.
        if (reason != null) return new StaffInterestAnswer(job, -10000, bar, reason);
        var s = new Situation(p, us);
        double rust = s.Rust;
        double offer = WageOffer(us, job);
        // A negative FavoursUs adds nothing, and each positive point is worth 10.
        double value = StartValue(s) + NationPair(s) + Stature(s, rust) + StandardOfLiving(s) + Continent(s)
            + Distance(s, job, offer) + LevelGap(s, rust) + 10 * Math.Max(0, p.FavoursUs)
            + FavouredClubsRivalry(s) + HisClubRivalry(s) + Attachment(s) + HisManager(s) + OurManager(s);
        // The step is computed apart from the other terms because CoachBonus needs its sign.
        double step = JobStep(s, job, firstTeam);
        value += step + CoachBonus(s, job, step);
        // Wage must come after every other term, since it stays silent when the running total is
        // already below -2999. The term is skipped when Situation marks the job as his own.
        if (!s.Own) value += Wage(s, value, offer);
        // The value is truncated toward zero and clamped to int's range before the cast, so very
        // large totals saturate instead of overflowing.
        return new StaffInterestAnswer(job, (int)Math.Clamp(Math.Truncate(value), int.MinValue, int.MaxValue), bar, null);
    }

    /// <summary>Rule out what no amount of money or desire fixes - the candidate's own conditions.</summary>
    static string? RuleOut(StaffInterestPerson p, StaffInterestClub us, int job, bool firstTeam)
    {
        // The checks run in order and the first match is the reason returned, so reordering them
        // changes the message a candidate gets.
        if (p.ClubId == us.ClubId) return "Already at the club";
        if (p.PlayingClubId is > 0) return "Still playing";
        if (p.JobCode is int jc && BoardJobs.Contains(jc))
            return "Not a staff job";
        if (p.JobCode is int jd && DroppedJobs.Contains(jd))
            return "Not offered by FM";
        // Only game values 1 and 2 are compared; any other value on the person passes. The message
        // names the club's game.
        if (p.FootballGame is 1 or 2 && p.FootballGame != us.Game)
            return us.Game == 1 ? "Women's football" : "Men's football";
        if (p.Preferences is not { Length: 15 })
            return "Job preferences not read";
        // This is the strongest of the 14 non-Board preferences.
        double bMax = Families.Where(f => f != "Board").Max(f => Pref(p, f));
        // A jobless person whose Board preference is at least 15 and strictly above every other
        // family is treated as board material.
        if (p.JobCode is null && Pref(p, "Board") >= 15 && Pref(p, "Board") > bMax)
            return "Board member";
        // Masking with 254 clears the low bit, so 16 and 17 are both caught. Through FmJob, only a
        // sitting non-first-team manager is scored for 16.
        if ((job & 254) == 16 && firstTeam)
            return "Manager candidate";
        // Codes 0 and 1, and negative codes, mean there is no job to offer.
        if (job < 2) return "No job to offer";
        if (p.Retiring && p.PlayingClubId is null)
            return "Retiring";
        // A null day count passes this check, as does the contract check below.
        if (p.JobCode is not null && p.DaysSinceJoined is <= 29)
            return "Joined his club within 30 days";
        if (p.JobCode is not null && p.DaysSinceContractStart is <= 29)
            return "Signed a contract within 30 days";
        // Here too the low bit is masked off, so the odd code next to a team staff job is also
        // ruled out.
        if (p.PlanAgainstTeamStaff && TeamStaff.Contains(job & 254)) return "Career plans";
        if (p.DislikesUs >= 51) return "Dislikes the club";
        if (p.DislikesOurManager >= 51) return "Dislikes the manager";
        // The clash is checked both ways: the club's nation is in the list and his is 800, or the
        // club's is 800 and his is in the list.
        if ((RussiaList.Contains(us.NationId) && p.NationId == 800)
            || (us.NationId == 800 && p.NationId is int n && RussiaList.Contains(n)))
            return "Nationality";
        if (p.JobCode is not null && p.ClubId is > 0 && p.HisClubIsOurFierceRival)
            return "His club is a fierce rival";
        return null;
    }

    /// <summary>
    /// Returns a multiplier of 1 or less that shrinks with days out of work. The thresholds depend
    /// on his world reputation tier, on the club's reputation when he is top tier, and on the big
    /// flag.
    /// </summary>
    static double RustFactor(double world, int daysOut, double ourRep, bool big)
    {
        if (world >= 8000)
        {
            if (ourRep >= 8500) return After(daysOut, (300, .98), (600, .96));
            if (ourRep >= 8250) return After(daysOut, (600, .98), (900, .96));
            return After(daysOut, (1200, .98), (1500, .96));
        }
        if (world >= 7000) return After(daysOut, (900, .98), (1200, .96), (1500, .95));
        if (big) return After(daysOut, (600, .98), (900, .96), (1200, .95));
        if (world >= 5000) return After(daysOut, (300, .98), (600, .96), (900, .95));
        return After(daysOut, (200, .98), (300, .96), (600, .95));

        // The steps are ascending, so the last limit exceeded decides the factor, and a day count
        // equal to a limit does not count. For example, world 7500 and 1000 days out passes 900
        // but not 1200, which gives 0.98.
        static double After(int days, params (int Days, double Factor)[] steps)
        {
            double factor = 1;
            foreach (var (limit, f) in steps)
                if (days > limit) factor = f;
            return factor;
        }
    }

    /// <summary>
    /// Starts from a job-dependent share of the wage budget, then lifts it toward the unspent
    /// budget. For example, budget 100000, bill 90000 and job 2 (senior) give 1500 and room 4000.
    /// Since 4000 &gt; 2100, the offer becomes 2100 + 0.1 × 1900 = 2290.
    /// </summary>
    public static double WageOffer(StaffInterestClub us, int job)
    {
        double budget = us.WageBudget;
        double share = job == 16 ? 0.05
            : job is 10 or 20 or 38 or 46 or 64 or 86 or 88 ? 0.02
            : job is 2 or 22 or 26 or 34 or 40 or 48 ? 0.015 : 0.0125;
        double offer = budget * share;
        // The assistant's offer is floored at 110% of the current assistant's wage.
        if (job == 20) offer = Math.Max(offer, 1.1 * us.AssistantWage);
        // Every share is at most 5% of the budget, so this 12.5% cap can only lower an offer
        // raised by the assistant-wage floor.
        if (offer >= 5001 && budget >= 501) offer = Math.Min(offer, Math.Max(500, 0.125 * budget));
        bool senior = SeniorJobs.Contains(job);
        // A bill at or above the budget gives a room of 0 or less, which leaves the offer
        // unchanged.
        double room = (budget - us.WageBill) * (job == 16 ? 0.9 : senior ? 0.4 : 0.25);
        if (room > 0)
            offer = room <= 1.4 * offer ? Math.Max(offer, room) : 1.4 * offer + (senior ? 0.1 * (room - 1.4 * offer) : 0);
        return offer;
    }

    /// <summary>
    /// Gives an employed person a penalty and an unemployed person a bonus of zero or more.
    /// </summary>
    static double StartValue(Situation s)
    {
        double standing = s.Standing;
        if (s.Employed)
        {
            double rep = Math.Min(Math.Min(standing, 1.15 * s.HisRep) / 5, 1000);
            int days = s.DaysInJob ?? 9999;
            // This counts contract days beyond a year, multiplied for a recent signing. Signed 90
            // days ago gives floor(450/90) = 5. With fewer than 360 days left the count is
            // negative, which shrinks the penalty and can even make the term positive.
            double contract = (Math.Min(s.P.DaysToExpiry ?? 0, 30000) - 360)
                * Math.Max(1, Math.Floor((540 - (s.P.DaysSinceContractStart ?? 9999)) / 90.0));
            double tie = Math.Truncate(standing <= 1499 ? contract / 30 : standing <= 1999 ? contract / 15 : contract / 10);
            // Between 30 and 119 days in the job, this short-tenure figure replaces rep and tie.
            // For example, 45 days gives 50000/4 = 12500, and that returns -4166.
            double value = days >= 30 && days <= 119 ? 50000 / Math.Max(1, Math.Floor(days / 10.0)) : rep + tie;
            return Math.Truncate(Math.Abs(value) >= 1500 ? -value / 3 : -value / 2);
        }
        // The start is standing/5, capped at 1000 below 1500 standing and at 1500 otherwise.
        double start = Math.Min(standing / 5, standing < 1500 ? 1000 : 1500);
        bool abroad = s.P.LocationNation != s.Us.NationId;
        bool sameContinent = s.P.LocationContinent == s.Us.ContinentId;
        // Negating the start makes the final Max(0) return 0, so the bonus disappears for a big
        // name abroad. A club at 8000 or more on his continent is the exception.
        if (abroad && s.Big && !(s.Us.Reputation >= 8000 && sameContinent)) start = -start;
        double ours = s.Us.Reputation;
        double high = start * (ours >= 9000 ? 3 : ours >= 8000 ? 2 : ours >= 7000 ? 1 : ours >= 6000 ? 1 / 3.0 : ours >= 4500 ? 0.25 : 0.2);
        double mid = start * (ours >= 6000 ? 1 : ours >= 4500 ? 0.5 : ours >= 3250 ? 1 / 3.0 : 0.2);
        // Standing 7500 gives a start of 1500, and a club at 8500 doubles it to 3000. Standing
        // 5000 gives 1000, which a club at 5000 halves to 500.
        return Math.Max(0, Math.Truncate(start >= 1400 ? high : start > 800 ? mid : start / 2));
    }

    static double NationPair(Situation s)
    {
        // A missing nation becomes -1, which matches no list, so there is no clash.
        int his = s.P.NationId ?? -1;
        int ours = s.Us.NationId;
        // The check runs both ways: his nation is listed and the club is in Europe (outside the
        // exemptions) or in one of the other nations, or the reverse with the sides swapped.
        bool clash = RussiaList.Contains(his) && (s.Us.ContinentId == Europe && !RussiaExemptEurope.Contains(ours) || RussiaOther.Contains(ours))
            || RussiaList.Contains(ours) && (s.P.NationalityContinent == Europe && !RussiaExemptEurope.Contains(his) || RussiaOther.Contains(his));
        return clash ? -Math.Truncate(1.5 * s.P.CurrentReputation) : 0;
    }

    /// <summary>
    /// Compares the club's stature and reputation with his, scaled by rust. Gains are multiplied up
    /// and losses damped for a free agent; for an employed person it is the other way round.
    /// </summary>
    static double Stature(Situation s, double rust)
    {
        bool free = !s.Employed && !s.Big;
        double stature = s.Us.Stature;
        double rep = s.Us.Reputation;
        if (free)
        {
            // A free agent who is not big sees the club as 5% bigger (2.5% below 8000 stature),
            // capped at 10000.
            double lift = stature >= 8000 ? 1.05 : 1.025;
            stature = Math.Min(stature * lift, 10000);
            rep = Math.Min(rep * lift, 10000);
        }
        double his = !s.Employed ? 0.95 * s.Standing : s.P.HisStature ?? s.HisRep;
        double hisRep = !s.Employed ? s.P.CurrentReputation : s.P.HisParentReputation ?? s.HisRep;
        // Loyalty of 15 or more lengthens the settling-in period from 720 to 1080 days.
        int settled = s.P.Loyalty >= 15 ? 1080 : 720;
        // A null DaysInJob becomes 99999, so it never counts as unsettled.
        int cap = s.Employed && (s.DaysInJob ?? 99999) < settled ? 9500
            : his >= 9001 && his > 1.05 * stature ? 9000 : 8500;
        his = Math.Min(his, cap);
        hisRep = Math.Min(hisRep, stature >= 9001 && stature > 1.05 * his ? 9000 : 8500);
        double gap = stature - his * rust;
        double repGap = rep - hisRep * rust;
        // For an affiliate club, reputation carries 80% of the mix; otherwise stature carries 90%.
        double mix = s.Us.Affiliate ? 0.2 * gap + 0.8 * repGap : 0.9 * gap + 0.1 * repGap;
        double value;
        // A free agent's mix of 400 becomes 4000, while -600 only becomes -300.
        if (free)
            value = mix < -1500 ? mix / 3 : mix <= -501 ? mix * 0.5 : mix < 0 ? mix
                : mix <= 499 ? mix * 10 : mix <= 999 ? mix * 5 : mix * 3;
        else
            value = mix > 0 && his * rust >= 9001 ? mix * (hisRep * rust >= 8001 ? 0.25 : 0.5)
                : mix < -500 ? mix * 5 : mix <= -201 ? mix * 4 : mix <= 1000 ? mix * 3 : mix * 2;
        return Math.Clamp(Math.Truncate(value), -8000.0, 8000.0);
    }

    static double StandardOfLiving(Situation s)
    {
        // Returns no term when either tier is unknown, and gaps beyond ±2 also give 0.
        if (s.Us.EconomicTier is not int ours || s.P.LocationEconomicTier is not int his) return 0;
        return (ours - his) switch { -2 => 1000, -1 => 500, 1 => -5000, 2 => -10000, _ => 0 };
    }

    static double Continent(Situation s)
    {
        int his = s.P.LocationContinent is int c && ContinentWeight.TryGetValue(c, out int w) ? w : 1;
        int ours = ContinentWeight.TryGetValue(s.Us.ContinentId, out int o) ? o : 1;
        // Only a heavier weight on his side is penalised, at 50 per point. Weight 20 against 8
        // gives -600.
        return -50 * Math.Max(0, his - ours);
    }

    /// <summary>
    /// This is the great-circle distance on a 3956-mile radius, truncated to whole miles, and null
    /// when any coordinate is missing.
    /// </summary>
    static double? Miles(double? lat1, double? lon1, double? lat2, double? lon2)
    {
        if (lat1 is not double a || lon1 is not double b || lat2 is not double c || lon2 is not double d) return null;
        double h = Math.Pow(Math.Sin((Rad(c) - Rad(a)) / 2), 2)
            + Math.Cos(Rad(a)) * Math.Cos(Rad(c)) * Math.Pow(Math.Sin(Rad(d - b) / 2), 2);
        // Min(1, …) keeps Asin inside its domain when rounding pushes the value just past 1.
        return Math.Truncate(2 * Math.Asin(Math.Min(1, Math.Sqrt(h))) * 3956);

        static double Rad(double deg) => deg * Math.PI / 180;
    }

    static double Distance(Situation s, int job, double offer)
    {
        bool sci = SciJobs.Contains(job);
        // A club at 8000 or more on his continent ignores distance, except for science jobs whose
        // offer is 9999 or less.
        if (s.Own || s.Us.Reputation >= 8000 && s.P.LocationContinent == s.Us.ContinentId && !(sci && !(offer > 9999)))
            return 0;
        if (Miles(s.P.Latitude, s.P.Longitude, s.Us.Latitude, s.Us.Longitude) is not double miles) return 0;
        double adapt = s.P.Adaptability;
        double d = miles / 2;
        IReadOnlySet<int>? holders = s.Us.HolderNations.TryGetValue(job, out var found) ? found : null;
        bool plain;
        if (s.Us.Reputation <= 5249)
        {
            bool near = holders is { Count: > 0 } || miles == 0;
            // At a small club with no nations holding this job, 600 miles becomes 31 × 300 - 1500
            // = 7800.
            d = near ? d : 31 * d - 1500;
            plain = near;
        }
        else
        {
            bool remote = sci && offer <= 9999 && miles >= 200;
            int weight = job is 40 or 41 or 62 or 63 ? 15 : 30;
            // A remote science job with weight 30 at 400 miles gives 200 + 31 × 100 = 3300.
            d = remote ? d + (weight + 1) * (d - 100) : d;
            plain = !remote;
        }
        bool held = holders != null && s.P.LocationNation is int ln && holders.Contains(ln);
        // Outside his region, and with no holding nation, the distance is multiplied by the club's
        // TierByte + 1.
        if (!held && s.P.LocationRegion != s.Us.RegionId) d *= s.Us.TierByte + 1;
        int age = s.P.Age ?? 40;
        // This age factor is used from 60 up, replacing the adaptability path. Age 65 with
        // adaptability 11 gives 10 × 20/60 + 1.5 ≈ 4.83.
        double old = (age - 55) * (31 - adapt) / 60 + (age >= 75 ? 5 : age >= 70 ? 3 : age >= 65 ? 1.5 : 0);
        double m = (11 - adapt) / 2;
        // Low adaptability increases the multiplier. Adaptability 3 gives m = 4, which the 1.1
        // band lifts to 4.4.
        m = m > 4 ? m * 1.25 : m > 3 ? m * 1.1 : m;
        double n = adapt <= 9 ? d * m : d;
        if (!s.Employed) n = s.P.NationId == s.Us.NationId ? n / 8 : n;
        else n = s.P.LocationContinent == s.Us.ContinentId ? n / 2 : n;
        // When the distance is not plain, the adaptability and nationality reductions are dropped
        // and d is kept.
        d = age >= 60 ? d * old : plain ? n : d;
        if (ScoutJobs.Contains(job) && s.P.LocationNation == s.Us.NationId) d /= 5;
        // Under 100 miles the term is always 0, whatever was computed above.
        return miles < 100 ? 0 : -Math.Truncate(d);
    }

    static double LevelGap(Situation s, double rust)
    {
        double league = s.Us.LeagueReputation;
        double standing = s.Standing;
        double level = 0.9 * standing;
        double his;
        if (s.Employed)
            his = s.P.HisLeagueReputation is double hl ? (s.P.CurrentReputation > 1.3 * hl ? level : hl) : 1500;
        else
            his = level + (league < 6000 && s.P.LocationNation != s.Us.NationId ? 6000 - league : 0);
        double gap = league - rust * his;
        double clamped = Math.Clamp(gap, -8000.0, 6000.0);
        double world = s.P.WorldReputation;
        double scaled = world >= 7000 ? clamped : world >= 6000 ? clamped / 2 : clamped / 3;
        // With no contract, a negative gap is divided by 3 to 15 and skips the world-reputation
        // scaling. For example, league 4000, standing 6000 and o 6000 fail both comparisons, so
        // the divisor is 3.
        if (!s.HasContract && gap < 0)
        {
            double o = rust * his;
            int div = league > 0.9 * standing ? (o >= 8001 ? 15 : o >= 7501 ? 12 : 10)
                : o > 1.2 * standing ? (o >= 8001 ? 10 : o >= 7501 ? 7 : 5)
                : o >= 8001 ? 5 : o >= 7501 ? 4 : 3;
            return Math.Truncate(clamped / div);
        }
        return Math.Truncate(scaled);
    }

    /// <summary>
    /// Fierce doubles the value and level 100 or more multiplies it by 1.5. Levels from 85 to 99
    /// leave it unchanged.
    /// </summary>
    static double RivalryValue(StaffInterestRivalry r, double v)
    {
        if (r.Fierce) return v * 2;
        if (r.Level >= 100) return v * 1.5;
        if (r.Level <= 84)
        {
            // At level 84 or less, class 2 keeps a third of the value and class 3 half, and a
            // rival in another nation halves it again.
            v = r.Class == 2 ? v / 3 : r.Class == 3 ? v / 2 : v;
            if (r.OtherNation) v /= 2;
        }
        return v;
    }

    static double HisClubRivalry(Situation s)
    {
        // This needs an employed person and a rivalry of 60 or more. Strong favour for his club
        // (60+) or for us (above 74) cancels it. Level 70, class 1, same nation gives -1400.
        if (s.Employed && s.P.HisClubRivalsUs is StaffInterestRivalry r && r.Level >= 60
            && !(s.P.FavoursHisClub >= 60) && !(s.P.FavoursUs > 74))
            return -Math.Truncate(RivalryValue(r, 20.0 * r.Level));
        return 0;
    }

    static double FavouredClubsRivalry(Situation s)
    {
        double total = 0;
        foreach (var (favour, r) in s.P.FavouredRivals)
        {
            // A favoured club counts when his favour for it is 60 or more and the rivalry level is
            // 60 or more. It stops counting when his favour for us reaches 85, or is 60 or more
            // and above his favour for that club.
            if (r.Level >= 60 && !(favour < 60)
                && (!(s.P.FavoursUs >= 60) || !(s.P.FavoursUs >= 85) && !(s.P.FavoursUs > favour)))
                total += RivalryValue(r, r.Level * 100.0 * (favour - 50) / 50);
        }
        return -Math.Truncate(total);
    }

    static double Attachment(Situation s)
        => !s.Employed ? 0 : -(s.P.FavoursHisClub > 0 ? s.P.FavoursHisClub : -s.P.DislikesHisClub);

    static double HisManager(Situation s)
        => !s.Employed ? 0 : -(s.P.LikesHisManager > 0 ? 48 * s.P.LikesHisManager : -120 * s.P.DislikesHisManager);

    static double OurManager(Situation s)
    {
        double value = (s.P.LikesOurManager > 0 ? s.P.LikesOurManager : -s.P.DislikesOurManager) * 120;
        // Liking is halved when he is currently a first-team manager.
        return value > 0 && s.P.JobCode == 16 && s.P.CurrentFirstTeam ? value / 2 : value;
    }

    /// <summary>
    /// Rises linearly from low at 1 toward top, but reaches only low + 13/19 of the span at 14
    /// before jumping to top at 15. Top 1.5, low 0.2 and v 8 give about 0.679.
    /// </summary>
    static double PrefFactor(double v, double top, double low)
        => v <= 1 ? 0 : v >= 15 ? top : low + (top - low) * (v - 1) / 19;

    /// <summary>
    /// Values a job from 0 to 200 for this person. The offered job may be scaled by the ratio of
    /// the offered club's reputation to the one he holds.
    /// </summary>
    static double JobValue(StaffInterestPerson p, int? job, bool first, double? refRep, bool refFirst, bool refAff,
        double? offRep, bool offFirst, bool offAff, bool currentlyGk)
    {
        if (job is not int code) return 0;
        int family = code & 254;
        double coach = Pref(p, "Coach");
        double value;
        if (family == 16 && !first)
        {
            double top = Pref(p, "Manager") >= 10 ? 2 : 1.9;
            // A non-first-team manager's job is valued from the coaching preference, topping out
            // at 100 or 95.
            value = 50 * (coach <= 1 ? 0 : coach >= 15 ? top : 0.4 + 1.2 * (coach - 1) / 19);
        }
        else if (!JobFamily.TryGetValue(family, out string? name) || !JobWeight.TryGetValue(family, out var weight))
        {
            // A family without weights is worth 50; the board families are worth 0.
            value = JobFamily.TryGetValue(family, out string? other) && other == "Board" ? 0 : 50;
        }
        else
        {
            double pref = Pref(p, name);
            // An assistant's weak preference is replaced by a coaching preference of 15 or more.
            if (family == 20 && pref <= 14 && coach >= 15) pref = coach;
            bool none = false;
            if (family is 22 or 26 or 34)
            {
                double skill = Math.Floor((family == 34 ? p.CoachingGoalkeeping
                    : family == 26 ? p.CoachingFitness : p.CoachingSetPieces) + 0.4);
                if (coach >= 15) pref = Math.Max(pref, skill);
                none = coach <= 1 && Pref(p, "GK") <= 1 && Pref(p, "Fitness") <= 1 && Pref(p, "SetPiece") <= 1;
            }
            // Set pieces use the plain linear curve, which reaches A only at 20 and has no jump at
            // 15.
            double factor = family == 22
                ? (pref <= 1 ? 0 : weight.B + (weight.A - weight.B) * (pref - 1) / 19)
                : PrefFactor(pref, weight.A, weight.B);
            value = 50 * factor;
            if (family == 20 && currentlyGk) value *= 1.1;
            if (none) value = 0;
        }
        if (RatioJobs.Contains(code) && refRep is double held && offRep is double offered
            && (first != refFirst || refAff || offAff || Math.Abs(offered - held) >= 6001))
        {
            double heldValue = (refFirst ? held : 0.7 * held) * (refFirst && refAff ? 0.8 : 1);
            double offeredValue = (offFirst ? offered : 0.7 * offered) * (offFirst && offAff ? 0.8 : 1);
            value *= Math.Clamp(offeredValue / (heldValue > 0 ? heldValue : 1), 0.1, 1.5);
        }
        return Math.Clamp(Math.Truncate(value), 0.0, 200.0);
    }

    /// <summary>
    /// Multiplies his preference for the job by an adjusted reputation. JobStep sorts the result
    /// into bands; preference 15 and reputation 6000 give 90000.
    /// </summary>
    static double JobRating(Situation s, int job)
    {
        double pref = JobFamily.TryGetValue(job & 254, out string? family) ? Pref(s.P, family) : 0;
        double rep = s.P.CurrentReputation;
        double world = s.P.WorldReputation;
        if (s.P.LocationNation != s.Us.NationId && !s.Big)
        {
            bool region = s.P.LocationRegion == s.Us.RegionId;
            bool near = s.P.LocationContinent == s.Us.ContinentId && (s.P.Age ?? 40) <= 54 && rep >= 5250;
            double w = s.Us.Reputation >= 7000 ? (region ? 0.4 : 0.5)
                : rep >= 8000 ? (region ? 0.05 : 0.1)
                : rep >= 7000 ? (region ? 0.1 : 0.2)
                : rep >= 6000 ? (region ? 0.2 : 0.6)
                : region ? 0.3 : 0.8;
            // When abroad, he is judged on world reputation, blended with his own only when he is
            // near, young enough and well known.
            rep = near ? w * world + (1 - w) * rep : world;
        }
        bool employed = s.Employed;
        double cap = rep >= 8000 ? 1.025 : rep >= 7000 ? 1.075 : 1.2;
        // The reputation is capped at a multiple of 50 × current ability.
        if (rep >= 6000 || !employed) rep = Math.Min(rep, cap * 50 * s.P.CurrentAbility);
        if (rep >= 6000 && employed)
        {
            // Employed names at 6000 or more are also capped by their club, taken as the smaller
            // of its stature and 1.25× its league reputation.
            double club = Math.Min(s.P.HisStature ?? s.HisRep, 1.25 * (s.P.HisLeagueReputation ?? 1e9));
            double lift = club >= 9000 ? 1.05 : club >= 8000 ? 1.1 : 1.25;
            rep = Math.Min(rep, lift * club);
        }
        return pref * rep;
    }

    /// <summary>
    /// Scores the step from his current or natural job to the offered one. Gains are multiplied by
    /// rating bands, and losses use penalties per point that depend on contract and status.
    /// </summary>
    static double JobStep(Situation s, int job, bool firstTeam)
    {
        if (NoStepJobs.Contains(job & 254)) return 0;
        StaffInterestPerson p = s.P;
        int current = p.JobCode ?? NaturalJob(p);
        double? hisRep = s.Employed ? s.HisRep : null;
        bool gk = p.JobCode == 34;
        double offered = JobValue(p, job, firstTeam, hisRep, p.CurrentFirstTeam, p.HisClubAffiliate,
            s.Us.Reputation, firstTeam, s.Us.Affiliate, gk);
        // The held job gets no reputation ratio, so only the offered side is scaled.
        double held = JobValue(p, current, p.CurrentFirstTeam || !s.Employed, null, p.CurrentFirstTeam,
            p.HisClubAffiliate, null, p.CurrentFirstTeam, false, gk);
        double gain = offered - held;
        // An offered value of 0 falls through every earlier grade to -10, whatever is held.
        int step = offered > 1.2 * held ? 5
            : offered == held && offered >= 50 ? 0
            : offered > held ? 2
            : offered == 0 ? -10
            : offered >= 0.8 * held ? -2 : -5;
        // This large negative value outweighs any total the other terms can reach.
        if (step == -10) return -100000;
        double rating = JobRating(s, job);
        bool contract = s.HasContract;
        double value;
        if (gain > 0)
            value = gain * (rating < 70000 ? 5 : rating < 100000 ? 10 : rating < 130000 ? 15 : 20);
        else
        {
            double per = p.JobCode == 16 && p.CurrentFirstTeam
                ? Band(new[] { 130000.0, 100000, 70000 },
                       new[] { (1000.0, 500.0), (800.0, 400.0), (600.0, 300.0), (400.0, 200.0) })
                : !s.Employed
                ? Band(new[] { 130000.0, 100000, 70000 },
                       new[] { (500.0, 400.0), (400.0, 300.0), (200.0, 150.0), (150.0, 100.0) })
                : Band(new[] { 145000.0, 130000, 100000, 70000 },
                       new[] { (800.0, 600.0), (400.0, 300.0), (300.0, 200.0), (200.0, 100.0), (100.0, 50.0) });
            // A gain of 0 gives 0. An employed person with rating 110000, a contract and a gain of
            // -20 pays 300 per point, which is -6000.
            value = gain * per;
        }
        // Only gains are capped at 8000; losses are not limited.
        return Math.Truncate(Math.Min(value, 8000));

        // Falls to the last pair when the rating is below every threshold. It captures rating and
        // contract, so it must run after they are set.
        double Band(double[] bands, (double WithContract, double Without)[] values)
        {
            for (int i = 0; i < bands.Length; i++)
                if (rating >= bands[i]) return contract ? values[i].WithContract : values[i].Without;
            return contract ? values[^1].WithContract : values[^1].Without;
        }
    }

    static double CoachBonus(Situation s, int job, double step)
    {
        int family = job & 254;
        // The bonus applies only to the goalkeeping, fitness and set-piece coaching jobs, and only
        // when the step is positive.
        if (step <= 0 || family is not (22 or 26 or 34)) return 0;
        double skill = family == 34 ? s.Us.ManagerCoachingGoalkeeping
            : family == 26 ? s.Us.ManagerCoachingFitness : s.Us.ManagerCoachingSetPieces;
        double level = Math.Clamp(Math.Floor(skill + 0.4), 1.0, 20.0);
        double points = 50 * skill;
        // Both tests together require skill of at least 15. Skill 16 gives 300/5 × 16 = 960.
        if (!(5 * skill - 2 >= 73) || !(points >= 700)) return 0;
        return Math.Truncate((points - 500) / 5 * level);
    }

    static double Wage(Situation s, double running, double offer)
    {
        // A contracted person is judged on his current wage, others on the wage they ask.
        double? asked = s.HasContract ? s.P.Wage : s.P.AskedWage;
        if (asked is not double wage || wage < WageMin || running < -2999 || wage <= 1.5 * offer) return 0;
        // A wage of 3000 against an offer of 1500 exceeds 2250 and gives -10000. An offer of 0 or
        // less gives a flat -30000.
        return offer <= 0 ? -30000 : Math.Truncate(-5000 * wage / offer);
    }

    sealed partial class Situation
    {
        public StaffInterestPerson P { get; }
        public StaffInterestClub Us { get; }
        public bool AtClub { get; }
        public bool National { get; }
        /// <summary>
        /// Employed selects the employed branch of most terms and turns on the attachment and
        /// his-manager terms.
        /// </summary>
        public bool Employed { get; }
        public bool HasContract { get; }
        /// <summary>
        /// When Own is true, Distance returns 0 and Score skips the wage term.
        /// </summary>
        public bool Own { get; }
        public double Standing { get; }
        public bool Big { get; }
        public int? DaysInJob { get; }
        public int DaysOut { get; }
        /// <summary>
        /// Rust scales his side of the stature and league gaps.
        /// </summary>
        public double Rust { get; }
        /// <summary>
        /// An unknown or non-positive club reputation counts as 1500.
        /// </summary>
        public double HisRep => P.HisClubReputation is > 0 ? P.HisClubReputation.Value : 1500;
    }
}
