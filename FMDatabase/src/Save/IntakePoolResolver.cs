using IxreVia.Contracts.Import;

namespace FMDatabase.Save;

/// <summary>
/// Picks out the players who are THIS career's youth intake.
///
/// Two strengths of inference are offered:
///
/// - <b>By name.</b> The captured pool record carries the prospect's name ids, which are
///   matched against the newgens in the current career.
///
/// - <b>By squad and birth year (an explicit approximation).</b> The youngest cohort in
///   the career's youth squads is taken to be the intake. This is named as an assumption,
///   not presented as a match.
/// </summary>
public static class IntakePoolResolver
{
    /// <summary>
    /// Upper bound on the age of a player still counted as part of the intake.
    /// </summary>
    private const int MaxCohortAge = 17;

    /// <summary>
    /// Resolves an archive's intake manifest against the current career's player index.
    /// </summary>
    /// <remarks>
    /// Candidates are walked in slot order. Each one may claim a single unclaimed newgen
    /// carrying his name ids (and his nationality, when it is known). When several qualify,
    /// players in the club's squads come first, then the closest attribute profile, then
    /// the closest current ability.
    /// </remarks>
    public static IntakePoolResolution ResolveFromCapture(
        IntakePoolCapture capture,
        IReadOnlyList<Person> people,
        IReadOnlySet<ushort> clubTeamCodes)
    {
        // Every argument is checked up front, so a null fails here rather than partway through
        // matching.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(people);
        ArgumentNullException.ThrowIfNull(clubTeamCodes);

        // Name ids index the people who have a bio. People without one can never be matched by
        // name.
        Dictionary<(uint First, uint Surname), List<Person>> byName = [];
        foreach (Person person in people)
        {
            if (person.Bio is { } b)
            {
                (uint First, uint Surname) key = (b.Name.FirstNameId, b.Name.SurnameId);
                if (!byName.TryGetValue(key, out List<Person>? list))
                    byName[key] = list = [];
                list.Add(person);
            }
        }

        // Holds the Uids already claimed, so no newgen is given to two candidates.
        HashSet<uint> taken = [];
        List<IntakePoolMatch> matches = [];

        // Slot order settles contention: when two candidates share name ids, the lower slot claims
        // first and the later one chooses from what is left.
        foreach (IntakePoolIdentity candidate in capture.Candidates.OrderBy(c => c.Slot))
        {
            if (!candidate.HasKey)
            {
                matches.Add(new IntakePoolMatch(candidate.Slot, candidate.Name, null,
                    "the captured pool record carried no name ids, so there is nothing to match on"));
                continue;
            }

            // An unknown name pair yields an empty list, which leads to the "no player carries his
            // name ids" explanation below.
            List<Person> sameName = byName.GetValueOrDefault((candidate.FirstNameId, candidate.SurnameId), []);

            IEnumerable<Person> pool = sameName.Where(p => p.IsNewgen);
            // A nation code of 0 means nationality is unknown, so this filter is skipped. Bio is
            // never null here, because byName only holds people with a bio.
            if (candidate.NationCode > 0)
                pool = pool.Where(p => p.Bio!.Value.NationCode == candidate.NationCode);

            // Materialised once so the count and the ordering see the same set, filtered by the
            // claims made in earlier slots.
            List<Person> options = pool
                .Where(p => !taken.Contains(p.Uid))
                .ToList();

            if (options.Count == 0)
            {
                string why = sameName.Count == 0
                    ? "no player in this save carries his name ids - either the intake has not been announced yet, or he is no longer in this career"
                    : $"{sameName.Count} player(s) carry his name ids but none is an unclaimed newgen of his nationality";
                matches.Add(new IntakePoolMatch(candidate.Slot, candidate.Name, null, why));
                continue;
            }

            // True sorts before false, so players in the club's squads lead. Ties then go to the
            // smaller attribute distance, then the smaller ability gap. Full ties keep the input
            // order.
            Person chosen = options
                .OrderByDescending(p => clubTeamCodes.Contains(p.TeamCode))
                .ThenBy(p => AttributeDistance(candidate.Attributes, p.Record.Attributes))
                .ThenBy(p => Math.Abs(p.Record.CurrentAbility - candidate.CurrentAbility))
                .First();

            taken.Add(chosen.Uid);
            matches.Add(new IntakePoolMatch(candidate.Slot, candidate.Name, chosen.Uid,
                options.Count > 1
                    ? $"matched on his name ids from the pool, chosen from {options.Count} players carrying them by squad and attribute profile"
                    : "matched on his name ids from the pool"));
        }

        // A single resolved candidate is enough to report Capture. None is reported only
        // when nothing matched.
        int resolved = matches.Count(m => m.Uid is not null);
        IntakePoolResolutionMethod method = resolved > 0
            ? IntakePoolResolutionMethod.Capture
            : IntakePoolResolutionMethod.None;

        // With no candidates at all, 0 equals 0 and the "All" wording is used.
        string summary = resolved == matches.Count
            ? $"All {resolved} of your intake were found in this save by the identity captured before the announcement on {capture.GameDate:d MMM yyyy}."
            : $"{resolved} of {matches.Count} were found. The rest either have not been created yet - the intake announcement may not have happened in this save - or have left the career.";

        return new IntakePoolResolution(method, matches, summary);
    }

    /// <summary>
    /// Used when no captured manifest exists: the youngest cohort in the career's youth
    /// squads is taken to be the intake, and that reading is named as one.
    /// </summary>
    public static IntakePoolResolution ResolveByBirthYearCohort(
        IReadOnlyList<Person> people,
        IReadOnlySet<ushort> clubTeamCodes,
        DateOnly gameDate)
    {
        ArgumentNullException.ThrowIfNull(people);
        ArgumentNullException.ThrowIfNull(clubTeamCodes);

        // Kept only: squad members who are newgens, have a known date of birth and are at most
        // MaxCohortAge on the game date.
        List<(Person Person, DateOnly Dob)> youth = people
            .Where(p => clubTeamCodes.Contains(p.TeamCode))
            .Where(p => p.IsNewgen)
            .Where(p => p.Bio?.DateOfBirth is not null)
            .Select(p => (Person: p, Dob: p.Bio!.Value.DateOfBirth!.Value))
            .Where(p => Age(p.Dob, gameDate) <= MaxCohortAge)
            .ToList();

        if (youth.Count == 0)
        {
            return new IntakePoolResolution(IntakePoolResolutionMethod.None, [],
                "No young newgens were found in your youth squads, so this save has no intake to work with yet.");
        }

        // The youngest cohort is the latest birth year. For example, with youths born in 2008 and
        // 2009, only the 2009-born form the cohort.
        int year = youth.Max(p => p.Dob.Year);
        // Highest potential first, so slot 0 is the strongest prospect.
        List<(Person Person, DateOnly Dob)> cohort = youth
            .Where(p => p.Dob.Year == year)
            .OrderByDescending(p => p.Person.Record.PotentialAbility)
            .ToList();

        // Newgens with no readable birth date, including those without a bio. They are not
        // age-filtered, since their age is unknown.
        int others = people.Count(p =>
            clubTeamCodes.Contains(p.TeamCode)
            && p.IsNewgen
            && p.Bio?.DateOfBirth is null);

        List<IntakePoolMatch> matches = cohort
            .Select((p, slot) => new IntakePoolMatch(slot, p.Person.Name, p.Person.Uid,
                $"born {p.Dob:yyyy}, the youngest cohort in your youth squads"))
            .ToList();

        string summary =
            $"{matches.Count} player(s) born in {year} were found in your youth squads and taken to be this year's intake. " +
            "This is a best guess, not an identity: upload a save from before the announcement next season and we can name them exactly." +
            (others > 0
                ? $" {others} other young player(s) there could not be read at all and are not included."
                : "");

        return new IntakePoolResolution(IntakePoolResolutionMethod.BirthYearCohort, matches, summary);
    }

    /// <summary>
    /// Builds the person list straight out of a save section.
    /// </summary>
    public static IReadOnlyList<Person> Describe(
        MappedFile section,
        NameTables names,
        IReadOnlyList<LiveRecord> live,
        IReadOnlyDictionary<uint, LiveBio> bioByUid,
        IReadOnlyDictionary<uint, long>? personFlagsByUid = null)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(bioByUid);

        List<Person> people = new(live.Count);
        foreach (LiveRecord rec in live)
        {
            // Records without a Uid are left out, so every Person built here has a real Uid.
            if (rec.Uid is not { } uid)
                continue;
            LiveBio? bio = bioByUid.TryGetValue(uid, out LiveBio bioValue) ? bioValue : null;
            ushort team = section.U16(rec.Offset + 20);
            // Without a bio there are no name ids, so a placeholder is built from the Uid.
            string name = bio is null ? $"Newgen {uid}" : names.DisplayName(bio.Value.Name);
            // Null means the flags are unknown, either because no map was given or because it has
            // no entry for this Uid.
            long? flags = personFlagsByUid is not null && personFlagsByUid.TryGetValue(uid, out long flagValue)
                ? flagValue
                : null;
            people.Add(new Person(rec, bio, team, name, flags));
        }

        return people;
    }

    /// <summary>
    /// Sum of absolute differences over the shorter list; extra entries are ignored. For example,
    /// [10,12] against [11,9,5] gives 1 + 3 = 4.
    /// </summary>
    private static int AttributeDistance(IReadOnlyList<int> captured, IReadOnlyList<int> current)
    {
        int total = 0;
        int n = Math.Min(captured.Count, current.Count);
        for (int i = 0; i < n; i++)
            total += Math.Abs(captured[i] - current[i]);
        return total;
    }

    /// <summary>
    /// One is subtracted until this year's birthday is reached. For example, someone born 10 Mar
    /// 2008 is 16 on 1 Mar 2025. AddYears moves 29 Feb to 28 Feb in non-leap years.
    /// </summary>
    private static int Age(DateOnly born, DateOnly on)
    {
        int age = on.Year - born.Year;
        return on < born.AddYears(age) ? age - 1 : age;
    }

    /// <summary>
    /// One person in the current career, with the stored bio when the index carries one.
    /// </summary>
    /// <param name="PersonFlags">
    /// The person flags, when the caller had them; <c>null</c> when they are unknown.
    /// </param>
    public sealed record Person(LiveRecord Record, LiveBio? Bio, ushort TeamCode, string Name, long? PersonFlags = null)
    {
        /// <summary><c>LiveRecord.Uid</c>, or 0 when it is not set.</summary>
        public uint Uid => Record.Uid ?? 0;

        public bool IsNewgen => YouthIntakeTransplant.IsNewgen(Uid, PersonFlags);
    }
}
