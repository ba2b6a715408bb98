/*
 * Scores how well footballers fit socially into a squad and clusters the squad into four groups.
 * TypeOf gives each person a personality type, Parts turns one person's view of another into seven
 * terms, a total and a gate, and AffinityAndParts starts from the pairwise score against a group's
 * first member and adjusts it member by member. Groups ranks, seeds, moves and folds the squad
 * into four lists, and ForTarget and ForMember map a group index and score to a labelled verdict.
 * The Explain methods return the same numbers step by step, and the injected context is the only
 * shared state.
 */
namespace FMScoring;

public sealed class SquadFit(SquadFitContext context)
{
    /// <summary>
    /// The context is required, and a null one throws at construction, so later members never check
    /// it.
    /// </summary>
    private readonly SquadFitContext context = context ?? throw new ArgumentNullException(nameof(context));

    /// <summary>Lowest affinity that lets a player join a group.</summary>
    public const int JoinThreshold = 150;

    /// <summary>Lowest aggregate that counts as a fit (predicting).</summary>
    public const int PredictFloor = 99;

    /// <summary>
    /// Verdict uses this for group 0: a score of 316 or more is ExcellentFit.
    /// </summary>
    public const int StrongCutoff = 316;

    /// <summary>
    /// Verdict uses this for group 0: a score from 266 to 315 is GoodFit, and anything lower is
    /// DecentFit.
    /// </summary>
    public const int FairCutoff = 266;

    /// <summary>
    /// Verdict uses this for groups 1 and 2: a score must be above 264 to get the Unlikely label
    /// rather than the Awkward one.
    /// </summary>
    public const int SecondaryCutoff = 264;

    /// <summary>
    /// Forwards the person's attributes unchanged, so both overloads classify identically.
    /// </summary>
    public static PersonalityType TypeOf(SquadFitPerson p, bool allRules = true) =>
        TypeOf(p.Ambition, p.Loyalty, p.Pressure, p.Professionalism, p.Sportsmanship, p.Temperament,
            p.Determination, p.Leadership, p.Age, allRules);

    public static PersonalityType TypeOf(int amb, int loy, int pre, int pro, int spo, int tem, int det,
        int lead, int age, bool allRules = true)
    {
        // Rules are tried in order and the first match wins, so a player who meets ModelCitizen is
        // never checked for any later type, such as BornLeader.
        if (spo >= 15 && loy >= 15 && pro >= 15 && det >= 14 && amb >= 12 && tem >= 15 && pre >= 14)
            return PersonalityType.ModelCitizen;
        if (det >= 14 && amb >= 14 && pro >= 14 && tem <= 9)
            return PersonalityType.Perfectionist;
        // With allRules false, every rule guarded by allRules is skipped and the player falls
        // through to later rules: a player with pro 3 and tem 2 is Temperamental normally but is
        // classified further down otherwise.
        if (allRules && pro <= 10 && tem <= 4)
            return PersonalityType.Temperamental;
        // Leader types need both age 23 or more and leadership 19 or more; BornLeader then needs
        // determination and leadership both at 20.
        if (age >= 23 && lead >= 19)
            return det == 20 && lead == 20 ? PersonalityType.BornLeader
                : spo >= 18 && tem >= 18 ? PersonalityType.CharismaticLeader
                : PersonalityType.Leader;
        if (pro >= 18 && tem >= 10)
            return pro == 20 && age >= 23 ? PersonalityType.ModelProfessional : PersonalityType.Professional;
        if (det >= 18)
            return amb >= 12 ? PersonalityType.Driven : PersonalityType.Determined;
        if (allRules && pro <= 4 && det <= 9)
            return pro == 1 ? PersonalityType.Slack : PersonalityType.Casual;
        if (allRules && loy <= 6 && amb >= 16)
            return loy <= 3 ? PersonalityType.Mercenary : PersonalityType.Fickle;
        if (amb >= 16 && loy <= 9)
            return amb == 20 ? PersonalityType.VeryAmbitious : PersonalityType.Ambitious;
        if (allRules && amb <= 5 && loy >= 11)
            return PersonalityType.Unambitious;
        if (det <= 9 && spo >= 18)
            return spo == 20 ? PersonalityType.Honest : PersonalityType.Sporting;
        if (allRules && spo <= 4 && det >= 11)
            return spo == 1 ? PersonalityType.Unsporting : PersonalityType.Realist;
        if (allRules && det <= 5 && amb <= 9)
            return det == 1 ? PersonalityType.EasilyDiscouraged : PersonalityType.LowDetermination;
        if (amb <= 7 && loy >= 18)
            return loy >= 20 ? PersonalityType.VeryLoyal : PersonalityType.Loyal;
        if (det >= 15 && pre >= 17)
            return pre == 20 ? PersonalityType.IronWilled : PersonalityType.Resilient;
        if (allRules && det <= 9 && pre <= 3)
            return pre == 1 ? PersonalityType.Spineless : PersonalityType.LowSelfBelief;
        if (tem >= 10 && pre >= 15)
            return spo >= 15 ? PersonalityType.LightHearted
                : pro > 10 ? PersonalityType.Spirited
                : PersonalityType.Jovial;
        if (det >= 15)
            return pro >= 15 ? PersonalityType.Resolute : PersonalityType.FairlyDetermined;
        if (pro >= 15)
            return PersonalityType.FairlyProfessional;
        if (amb >= 15)
            return PersonalityType.FairlyAmbitious;
        if (loy >= 15)
            return PersonalityType.FairlyLoyal;
        return spo >= 15 ? PersonalityType.FairlySporting : PersonalityType.Balanced;
    }

    /// <summary>
    /// Only the three leader types get a non-zero bonus, which IsLeader depends on; Personality
    /// uses the difference of two bonuses as its starting offset.
    /// </summary>
    private static int LeaderBonus(PersonalityType type) => type switch
    {
        PersonalityType.BornLeader => 80,
        PersonalityType.CharismaticLeader => 70,
        PersonalityType.Leader => 60,
        _ => 0,
    };

    private static bool IsLeader(PersonalityType type) => LeaderBonus(type) > 0;

    /// <summary>
    /// ModelCitizen counts as professional here alongside the three professional types; Personality
    /// uses this for the lower-tier case.
    /// </summary>
    private static bool IsProfessionalType(PersonalityType type) => type switch
    {
        PersonalityType.Professional or PersonalityType.ModelProfessional
            or PersonalityType.FairlyProfessional or PersonalityType.ModelCitizen => true,
        _ => false,
    };

    /// <summary>
    /// A higher score means a better tier, and a null or unknown tier scores -1, below tier 3's 0;
    /// Personality only compares these scores.
    /// </summary>
    private static int TierScore(int? tier) => tier switch
    {
        0 => 9000,
        1 => 7500,
        2 => 6000,
        3 => 0,
        _ => -1,
    };

    /// <summary>Pairwise affinity of <paramref name="a"/> toward <paramref name="b"/>.</summary>
    public int Pairwise(SquadFitPerson a, SquadFitPerson b, bool predicting = false) =>
        Parts(a, b, predicting).Total;

    /// <summary>The breakdown behind <see cref="Pairwise"/>.</summary>
    public PairParts Parts(SquadFitPerson a, SquadFitPerson b, bool predicting = false)
    {
        // Every term measures a's view of b, so Parts(a, b) and Parts(b, a) can differ.
        int nationality = Nationality(a, b);
        int tenure = Tenure(a, b);
        int personality = Personality(a, b);
        // Reads b's likes and dislikes of a, passing b's uid first; the net value is doubled in
        // the total.
        int relationship = context.Likes(b.Uid, a.Uid) - context.Dislikes(b.Uid, a.Uid);
        int relationshipTerm = 2 * relationship;
        int age = Age(a.Age, b.Age);
        int professionalism = Professionalism(a, b);
        // A tier 0 person with professionalism 5 or more never gets a negative professionalism
        // term.
        if (a.Tier == 0 && a.Professionalism >= 5)
            professionalism = Math.Max(0, professionalism);
        int language = Language(a, b);

        int total = nationality + tenure + personality + relationshipTerm + age + professionalism + language;
        // A net relationship of 50 or more adds 2000, far above JoinThreshold.
        if (relationship >= 50) total += 2000;
        bool open;
        // Long tenure (term above 29), predicting or a positive relationship only needs the
        // relationship to be -4 or better; otherwise the pair must also share a language, by the
        // context override if set, else by equal languages or a missing language on either side.
        if (tenure > 29 || predicting || relationship > 0)
            open = relationship > -5;
        else
            open = (context.SameLanguage?.Invoke(a, b) ??
                    (a.Language is null || b.Language is null || a.Language == b.Language))
                   && relationship >= -4;
        if (!open)
        {
            // A shut pair is let through when both share the same non-zero primary nation, both
            // have caps, and the relationship is -10 or better; it then gets JoinThreshold added
            // and is tagged AgeGap below.
            if (a.PrimaryNation != 0 && a.PrimaryNation == b.PrimaryNation &&
                a.Caps > 0 && b.Caps > 0 && relationship >= -10)
            {
                total += JoinThreshold;
            }
            else
            {
                // Shut pairs keep their terms for explanation but report a total of 0.
                return new PairParts(nationality, tenure, personality, relationshipTerm, age, professionalism,
                    language, 0) { Gate = PairGate.Shut };
            }
        }
        var gate = open ? PairGate.None : PairGate.AgeGap;
        // A weak total with a harsh age term is zeroed: an age term of -20 with a total of 250
        // gives 0 and the AgeGap gate.
        if (total <= 299 && age <= -12)
        {
            total = 0;
            gate = PairGate.AgeGap;
        }
        return new PairParts(nationality, tenure, personality, relationshipTerm, age, professionalism, language, total)
        {
            Gate = gate,
        };
    }

    /// <summary>
    /// A shared known language gives 100, or 50 when it is the home language and b holds the home
    /// nation; otherwise it sums 10 times b's level over a's languages that b speaks at level 5 or
    /// more, so b at level 7 in a's language gives 70.
    /// </summary>
    private int Language(SquadFitPerson a, SquadFitPerson b)
    {
        var home = context.HomeLanguage;
        if (a.Language is { } la && la == b.Language)
            return la == home && b.Nations.Contains(context.HomeNationId) ? 50 : 100;
        int Spoken(int? language)
        {
            int level = LevelIn(b, language, home);
            return level >= SpokenLevel ? 10 * level : 0;
        }
        int clique = Spoken(a.Language);
        if (a.Spoken is { } spoken)
        {
            foreach (int language in spoken.Keys)
                if (language != a.Language) clique += Spoken(language);
        }
        else if (a.Tier is not null && home is not null && a.Language != home)
            clique += Spoken(home);
        return clique;
    }

    /// <summary>
    /// <paramref name="p"/>'s level in <paramref name="language"/>: full for their own language
    /// and for the home language while at the club, else the spoken level, else the home-language
    /// level when no spoken languages are on file.
    /// </summary>
    private static int LevelIn(SquadFitPerson p, int? language, int? home) =>
        language is null ? 0 :
        language == p.Language || language == home && p.Tier is not null
            ? 10
            : p.Spoken?.GetValueOrDefault(language.Value, 0)
                ?? (language == home ? p.HomeLanguageLevel : 0);

    /// <summary>
    /// Levels below 5 add nothing to the language term.
    /// </summary>
    private const int SpokenLevel = 5;

    private const int England = 765;

    /// <summary>
    /// Uses the earliest shared non-zero nation by list position: both first nations give 150, a
    /// first with a second give 50, and positions summing to 2 or more give -50.
    /// </summary>
    private int Nationality(SquadFitPerson a, SquadFitPerson b)
    {
        for (int i = 0; i < a.Nations.Count; i++)
            for (int j = 0; j < b.Nations.Count; j++)
            {
                if (a.Nations[i] != 0 && a.Nations[i] == b.Nations[j])
                    return Math.Max(0, 200 - 100 * (i + j)) - 50;
            }
        // With no shared nation and either primary nation equal to England, the same region from
        // context gives 150; otherwise the term is -50.
        if (a.PrimaryNation == England || b.PrimaryNation == England)
            return (context.RegionOf(a.PrimaryNation) == context.RegionOf(b.PrimaryNation) ? 200 : 0) - 50;
        return -50;
    }

    /// <summary>Newcomers keep their fraction; everyone else counts between 1 and 10 years.</summary>
    private static double ClampYears(double years) => years <= 0.75 ? years : Math.Clamp(years, 1, 10);

    /// <summary>Time-at-club term; 0 when <paramref name="b"/> has no tier.</summary>
    private static int Tenure(SquadFitPerson a, SquadFitPerson b)
    {
        // When b is untiered, tenure adds nothing.
        if (b.Tier is null) return 0;
        // ClampYears keeps values up to 0.75 as they are and clamps the rest to between 1 and 10,
        // so 0.8 counts as 1 and 12 counts as 10.
        double mine = ClampYears(a.YearsAtClub), theirs = ClampYears(b.YearsAtClub);
        if (mine >= 3 && theirs >= 3) return 100;
        double difference = Math.Min(5, Math.Abs(mine - theirs));
        // Example: mine 0.5 and theirs 2 give a difference of 1.5 and 100 - 10 × 0.5 = 95; with
        // a's adaptability 11, the next lines give 95 / 10 = 9 by integer division.
        int value = difference == 0 ? 100 : (int)(100 - 10 * Math.Abs(theirs - difference));
        if (theirs <= 0.5) value /= 21 - b.Adaptability;
        if (mine <= 0.5) value /= 21 - a.Adaptability;
        return value;
    }

    /// <summary>
    /// Starts from the difference of the leader bonuses, then adds or replaces it by tier relation,
    /// using the category from SquadFitTables.PairCategory.
    /// </summary>
    private static int Personality(SquadFitPerson a, SquadFitPerson b)
    {
        var typeA = TypeOf(a);
        var typeB = TypeOf(b);
        int offset = LeaderBonus(typeA) - LeaderBonus(typeB);
        int category = SquadFitTables.PairCategory(typeA, typeB);
        bool leader = IsLeader(typeA);
        int tierA = TierScore(a.Tier), tierB = TierScore(b.Tier);

        // Here a holds the better tier; every category adds a positive amount, and leaders get
        // less for categories 1 and 2.
        if (tierB < tierA)
        {
            int delta = category switch
            {
                1 => leader ? 20 : 100,
                2 => leader ? 30 : 80,
                3 => 70,
                4 => 30,
                _ => 10,
            };
            offset += delta;
        }
        else if (tierA == tierB)
        {
            // In the same tier, categories 1 and 2 help non-leaders but cost leaders, and
            // categories 4 and above cost everyone.
            int delta = category switch
            {
                1 => leader ? -40 : 30,
                2 => leader ? -30 : 20,
                3 => 20,
                4 => -20,
                _ => -40,
            };
            offset += delta;
        }
        else
        {
            // When a is below b, a table value replaces the offset, dropping the leader
            // difference; a professional b then adds 10 plus the influence gap divided by 1000, so
            // a gap of 2500 adds 12.
            var expected = SquadFitTables.BehindInHierarchy(category);
            if (expected is { } e)
                offset = e;
            if (IsProfessionalType(typeB))
                offset += (b.Influence - a.Influence) / 1000 + 10;
        }
        return offset;
    }

    /// <summary>
    /// Examples: ages 24 and 25 give 40, cut to 8 because b is 23 to 30; two 20-year-olds give 30,
    /// doubled to 60; ages 31 and 35 give 26, doubled to 52; gaps of 3 to 5 under 30 give 0. The
    /// result is clamped to -20 to 60.
    /// </summary>
    private static int Age(int ageA, int ageB)
    {
        int diff = Math.Abs(ageA - ageB);
        int age = diff <= 2 ? 30 + 10 * diff :
                  ageA >= 30 && ageB >= 30 ? 30 - diff :
                  diff >= 6 ? 30 - 10 * diff : 0;
        age = ageB >= 23 && ageB <= 30 ? age / 5 :
              ageA <= 22 && ageB <= 22 || ageA >= 30 && ageB >= 30 ? 2 * age : age;
        return Math.Clamp(age, -20, 60);
    }

    /// <summary>
    /// Close values reward a's level: 15 against 12 gives 75 - 30 = 45. When both are 10 or more,
    /// 18 against 10 gives 54 - 80 = -26. Other gaps fall through to fixed penalties, checked in
    /// order.
    /// </summary>
    private int Professionalism(SquadFitPerson a, SquadFitPerson b)
    {
        int pa = a.Professionalism, pb = b.Professionalism;
        int diff = Math.Abs(pa - pb);
        if (diff < 5) return 5 * pa - 10 * diff;
        if (Math.Min(pa, pb) >= 10) return 3 * pa - 10 * diff;

        bool sameNation = a.PrimaryNation != 0 && a.PrimaryNation == b.PrimaryNation;
        if (sameNation || a.Tier is not null && b.Tier is not null) return -100;
        if (Math.Min(pa, pb) < 6 || Math.Max(pa, pb) > 14) return -200;
        if (b.Language is { } lb && lb == a.Language && lb != context.HomeLanguage) return -50;
        return -150;
    }

    /// <summary>Fit of <paramref name="player"/> for <paramref name="group"/>: pairwise against
    /// the group's first member, then per-member bumps.</summary>
    public int Affinity(IReadOnlyList<SquadFitPerson> group, SquadFitPerson player, bool predicting = false) =>
        AffinityAndParts(group, player, predicting).Score;

    /// <summary>
    /// Returns (0, 0) for an empty group; steps, when given, records each adjustment with the
    /// values before and after.
    /// </summary>
    private (int Score, int OutSum) AffinityAndParts(IReadOnlyList<SquadFitPerson> group, SquadFitPerson player,
        bool predicting, List<SquadFitStep>? steps = null)
    {
        if (group.Count == 0) return (0, 0);

        var first = group[0];
        // When the player is the first member, the default parts give a starting total of 0.
        var teamParts = first.Uid != player.Uid ? Parts(first, player, predicting) : default;
        int total = teamParts.Total;
        // Players who count as fitting the home language never get the compatriot or language bump
        // below.
        bool fitsEnglishLevel = player.PrimaryNation == context.HomeNationId ||
            player.Tier is not null || (player.Language is { } l && l == context.HomeLanguage);

        foreach (var member in group)
        {
            // The first member already counted through the pairwise start.
            if (member.Uid == player.Uid || member.Uid == first.Uid) continue;
            int before = total;
            // A like of 50 or more in either direction wins over a dislike; only without it does
            // the member's dislike of 50 or more halve the running total.
            if (context.Likes(member.Uid, player.Uid) >= 50 || context.Likes(player.Uid, member.Uid) >= 50)
            {
                total += 2000;
                steps?.Add(new SquadFitStep(member.Uid, SquadFitStepKind.Friendship, before, total));
            }
            else if (context.Dislikes(member.Uid, player.Uid) >= 50)
            {
                total /= 2;
                steps?.Add(new SquadFitStep(member.Uid, SquadFitStepKind.Dislike, before, total));
            }
            // Checked after each member, so bumps stop once the total reaches JoinThreshold; equal
            // primary nations add 37, otherwise twice Proficiency is added.
            if (total < JoinThreshold && !fitsEnglishLevel)
            {
                before = total;
                bool sameNation = member.PrimaryNation == player.PrimaryNation;
                total += sameNation ? 37 : 2 * Proficiency(player, member);
                if (total != before)
                    steps?.Add(new SquadFitStep(member.Uid, sameNation
                        ? SquadFitStepKind.Compatriot : SquadFitStepKind.Language, before, total));
            }
            before = total;
            // Types here skip the allRules rules, and the factors compound and truncate: three
            // category-5 members take 1000 to 850, 722 and then 613.
            int category = SquadFitTables.PairCategory(TypeOf(player, false), TypeOf(member, false));
            if (category == 4) total = (int)(total * 0.95f);
            else if (category == 5) total = (int)(total * 0.85f);
            if (total != before)
                steps?.Add(new SquadFitStep(member.Uid, SquadFitStepKind.PersonalityClash, before, total));
        }

        // The outsider sum comes only from the first member's parts, and is 0 when the player is
        // that member.
        return (total, first.Uid == player.Uid ? 0 : teamParts.OutSum);
    }

    private int Proficiency(SquadFitPerson p, SquadFitPerson m)
    {
        // A context override replaces the built-in rule entirely.
        if (context.Proficiency is { } proficiency) return proficiency(p, m);
        return (p.Language, m.Language) switch
        {
            ({ } a, { } b) when a == b => 10,
            (_, { } b) when p.Spoken is { } spoken => spoken.GetValueOrDefault(b, 0),
            _ => 0,
        };
    }

    /// <summary>Verdict for a candidate from outside the squad: the best of the first three occupied groups.</summary>
    public SquadFitVerdict ForTarget(IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups,
        SquadFitPerson target)
    {
        // Only the first three occupied groups are scored, so indexes refer to that shortened
        // list, not to the caller's list.
        ArgumentNullException.ThrowIfNull(groups);
        var tried = Tried(groups);
        int bestGroup = 3;
        int? bestValue = null;
        for (int g = 0; g < tried.Count; g++)
        {
            // The score and the outsider sum are computed together.
            var (value, outSum) = AffinityAndParts(tried[g], target, true);
            // A group is picked when its score or its outsider sum is at least 99 and beats the
            // stored best, but the stored best is always the score, even when the outsider sum
            // made the pick.
            if (value >= PredictFloor && (bestValue is null || value > bestValue) ||
                outSum >= PredictFloor && (bestValue is null || outSum > bestValue))
            {
                bestGroup = g;
                bestValue = value;
            }
        }
        // While fewer than four groups are occupied, a pick is kept even if its score is below 99,
        // as can happen when the outsider sum made it.
        if (bestValue is { } best && (best >= PredictFloor || !FloorApplies(groups)))
            return Verdict(bestGroup, best);
        // With no pick, or with the floor failing, the target is peripheral, carrying any
        // below-floor best or else 0.
        return new SquadFitVerdict(3, bestValue ?? 0, SquadFitLabel.Peripheral);
    }

    /// Up to three occupied groups.
    private static IReadOnlyList<IReadOnlyList<SquadFitPerson>> Tried(
        IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups) =>
        [.. groups.Where(g => g.Count > 0).Take(3)];

    /// The floor only applies once four groups have someone in them.
    private static bool FloorApplies(IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups) =>
        groups.Count(g => g.Count > 0) >= 4;

    /// Verdict for a squad member: peripheral from the fourth group on, else the
    /// average pairwise score against the rest of the group.
    public SquadFitVerdict ForMember(IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups,
        SquadFitPerson player)
    {
        // Only the first group holding the player's uid counts, and the score uses plain Pairwise
        // with none of Affinity's member bumps.
        ArgumentNullException.ThrowIfNull(groups);
        for (int g = 0; g < groups.Count; g++)
        {
            if (!groups[g].Any(m => m.Uid == player.Uid)) continue;
            if (g >= 3) return new SquadFitVerdict(3, 0, SquadFitLabel.Peripheral);
            var others = groups[g].Where(m => !(m.Uid == player.Uid)).ToList();
            // A player alone in a top-three group scores 0, giving DecentFit in group 0 and the
            // Awkward label in groups 1 and 2; the average is truncated.
            int value = others.Count == 0 ? 0 :
                (int)others.Average(m => Pairwise(player, m));
            return Verdict(g, value);
        }
        return new SquadFitVerdict(3, 0, SquadFitLabel.Peripheral);
    }

    /// <summary>
    /// Runs ForTarget's loop again while capturing steps, then asks ForTarget for the verdict so
    /// the two cannot disagree on it.
    /// </summary>
    public SquadFitExplanation ExplainTarget(IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups,
        SquadFitPerson target)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var tried = Tried(groups);

        // Full trace per tried group, mirroring ForTarget: every number that
        // decides the pick, with which member contributed and which rule fired.
        var readings = new List<SquadFitGroupReading>();
        int? bestValue = null;
        int taken = -1;
        for (int g = 0; g < tried.Count; g++)
        {
            var steps = new List<SquadFitStep>();
            var (value, outSum) = AffinityAndParts(tried[g], target, true, steps);
            if (value >= PredictFloor && (bestValue is null || value > bestValue) ||
                outSum >= PredictFloor && (bestValue is null || outSum > bestValue))
            {
                bestValue = value;
                taken = g;
            }
            // Parts is recomputed against each group's first member, even when that member is the
            // target.
            readings.Add(new SquadFitGroupReading(g, tried[g][0].Uid,
                Parts(tried[g][0], target, true), steps, value, outSum, false));
        }
        var verdict = ForTarget(groups, target);
        // Taken is set only when the verdict lands on the group picked here, so a pick turned
        // peripheral by the floor marks no reading.
        readings = [.. readings.Select(r => r with { Taken = r.Group == taken && verdict.Group == taken })];

        return new SquadFitExplanation(verdict, false, readings, []);
    }

    public SquadFitExplanation ExplainMember(IReadOnlyList<IReadOnlyList<SquadFitPerson>> groups,
        SquadFitPerson player)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Searches only the first three groups, matching ForMember, so a player in the fourth gets
        // the verdict with no pairs.
        var verdict = ForMember(groups, player);

        // The player's own group: straight pairings, no bonuses (ForMember
        // never applies Affinity either).
        var own = groups.Take(3).FirstOrDefault(g => g.Any(m => m.Uid == player.Uid));
        var pairs = own is null ? [] : own.Where(m => !(m.Uid == player.Uid))
            .Select(m => new SquadFitMemberPair(m.Uid, Parts(player, m)))
            .ToList();
        return new SquadFitExplanation(verdict, true,
            Array.Empty<SquadFitGroupReading>(), pairs);
    }

    /// <summary>
    /// Example: 300 in group 0 is GoodFit; exactly 264 in group 1 is Awkward, because the cutoff
    /// must be exceeded.
    /// </summary>
    private static SquadFitVerdict Verdict(int group, int value) => group switch
    {
        0 => new SquadFitVerdict(0, value,
            value >= StrongCutoff ? SquadFitLabel.ExcellentFit : value >= FairCutoff ? SquadFitLabel.GoodFit
            : SquadFitLabel.DecentFit),
        1 or 2 => new SquadFitVerdict(group, value,
            value > SecondaryCutoff ? SquadFitLabel.UnlikelyCoreSocialGroupFit : SquadFitLabel.AwkwardCoreSocialGroupFit),
        _ => new SquadFitVerdict(3, value, SquadFitLabel.Peripheral),
    };

    /// <summary>
    /// An empty squad gives four empty lists; any other squad also comes back as exactly four lists
    /// after the final padding.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SquadFitPerson>> Groups(IReadOnlyList<SquadFitPerson> squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        if (squad.Count == 0)
            return [Array.Empty<SquadFitPerson>(), Array.Empty<SquadFitPerson>(),
                Array.Empty<SquadFitPerson>(), Array.Empty<SquadFitPerson>()];

        // 1. Rank: "friends" — members above the join threshold, ×1.2 for the best tier.
        var ranked = new List<(SquadFitPerson Player, int All)>(squad.Count);
        for (int i = 0; i < squad.Count; i++)
        {
            var player = squad[i];
            int all = 0;
            // Affinity on a one-person group is Parts(player, member), so the rank sums this
            // player's view of each teammate, counting only values at or above JoinThreshold.
            for (int j = 0; j < squad.Count; j++)
            {
                if (i == j) continue;
                var member = squad[j];
                // For earlier teammates, a pair the teammate already rates very highly (total
                // above 1000, or a doubled relationship term above 99) is not added again here.
                if (j < i)
                {
                    var parts = Parts(member, player);
                    if (parts.Total > 1000 || parts.Relationship > PredictFloor)
                        continue;
                }
                int f = Affinity(new[] { player }, member);
                if (f >= JoinThreshold) all += f;
            }
            // Tier 0 players get their sum raised by a fifth and truncated, so 1000 becomes 1200.
            if (player.Tier == 0) all = (int)(all * 1.2f);
            ranked.Add((player, all));
        }
        // The sort is stable, so equal sums keep squad order and the first such player seeds the
        // first group.
        var order = ranked.OrderByDescending(c => c.All).ToList();

        // 2. Seed groups with the strongest player.
        var groups = new List<List<SquadFitPerson>> { new() { order[0].Player } };

        // 3. Put each remaining player into the first group he clears the join
        //    threshold with, else he seeds a new group.
        foreach (var (player, all) in order.Skip(1))
        {
            // A rank sum above 10000 always starts a new group; otherwise the player joins the
            // first existing group, in creation order, that scores at least JoinThreshold.
            var placed = all > 10000 ? null :
                groups.FirstOrDefault(g => Affinity(g, player) >= JoinThreshold);
            if (placed is null) groups.Add([player]);
            else placed.Add(player);
        }

        // 4. Re-sort by size.
        groups = [.. groups.OrderByDescending(g => g.Count)];

        // 5. Move members, from the tail, to another group they fit better.
        for (int gi = groups.Count - 1; gi >= 0; gi--)
        {
            var group = groups[gi];
            for (int mi = group.Count - 1; mi >= 0; mi--)
            {
                if (mi >= group.Count) continue;
                var member = group[mi];
                // The first member of a multi-member group anchors its Affinity and is never
                // moved; a lone member may move.
                if (mi == 0 && group.Count > 1) continue;
                // Staying gets a bonus of 1 when alone and 10 otherwise, so a move needs at least
                // JoinThreshold and a strictly higher score than this.
                int own = Affinity(group, member) + (group.Count == 1 ? 1 : 10);
                List<SquadFitPerson>? target = null;
                foreach (var other in groups)
                {
                    // Groups are matched by reference because two lists can hold equal contents.
                    if (ReferenceEquals(other, group) || other.Count == 0) continue;
                    int score = Affinity(other, member);
                    if (score >= JoinThreshold && score > own) { target = other; own = score; }
                }
                if (target is not null)
                {
                    group.RemoveAt(mi);
                    target.Add(member);
                }
            }
        }
        // Moves can empty groups, so empties are dropped and the rest re-sorted before folding.
        groups = [.. groups.Where(g => g.Count > 0).OrderByDescending(g => g.Count)];

        // 6. Fold groups past the fourth into the top three, else the fourth.
        if (groups.Count > 4)
        {
            // Each member of the fifth group onward goes to its best top-three group, or to the
            // fourth when none reaches JoinThreshold.
            foreach (var leftover in groups.Skip(4))
            {
                for (int mi = leftover.Count - 1; mi >= 0; mi--)
                    (BestOfTopThree(groups, leftover[mi]) ?? groups[3]).Add(leftover[mi]);
                leftover.Clear();
            }
            groups = [.. groups.Take(4)];
        }

        // 7. Protect the top three, else peripherals.
        if (groups.Count >= 4)
        {
            // Fourth-group members are offered to the top three one at a time, so later members
            // are scored against groups already enlarged.
            for (int mi = groups[3].Count - 1; mi >= 0; mi--)
            {
                var member = groups[3][mi];
                var host = BestOfTopThree(groups, member);
                if (host is not null) { groups[3].RemoveAt(mi); host.Add(member); }
            }
        }

        // 8. Largest first, empties dropped. Then pad to four and move lone
        //    members of the top three to the fourth.
        groups = [.. groups.Where(g => g.Count > 0).OrderByDescending(g => g.Count)];
        while (groups.Count < 4) groups.Add([]);
        // A top-three group with one member is emptied into the fourth, so those slots can come
        // back empty.
        for (int dr = 0; dr < 3; dr++)
            if (groups[dr].Count == 1) { groups[3].Add(groups[dr][0]); groups[dr].Clear(); }

        return [.. groups.Select(g => (IReadOnlyList<SquadFitPerson>)g)];
    }

    /// <summary>The best fit for <paramref name="member"/> among the top three groups, or null.</summary>
    private List<SquadFitPerson>? BestOfTopThree(List<List<SquadFitPerson>> groups, SquadFitPerson member)
    {
        // Keeps the highest Affinity of at least JoinThreshold, with ties going to the earlier
        // group, and returns null when none qualifies.
        List<SquadFitPerson>? target = null;
        int best = int.MinValue;
        for (int i = 0; i < Math.Min(3, groups.Count); i++)
            if (Affinity(groups[i], member) is int score && score >= JoinThreshold && score > best)
            {
                target = groups[i];
                best = score;
            }
        return target;
    }

    /// <summary>Per-term breakdown of Pairwise.</summary>
    public readonly record struct PairParts(
        int Nationality, int Tenure, int Personality, int Relationship,
        int Age, int Professionalism, int Language, int Total)
    {
        /// <summary>Which gate Pairwise passed through.</summary>
        public PairGate Gate { get; init; }

        /// Weighted sum of the terms, used by the predicting pick.
        public int OutSum =>
            (int)(100.0 * Age / 80 + 2000.0 / 80)
            + Relationship + Nationality + Tenure
            + 100 * Personality / JoinThreshold
            + (int)(100 * Professionalism / 200.0 + 10000.0 / 200)
            + 2 * Language;
    }
}
