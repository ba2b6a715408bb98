namespace FMPlayerDb.Ingest.Holders;

/// <summary>
/// Resolves sightings against the player holder table.
/// Matching holders under the same uid are candidates; the nearest one in game date wins (ADR 0002).
/// </summary>
public sealed class HolderResolver
{
    private readonly Dictionary<uint, List<PlayerHolder>> _byUid = new();
    private readonly Func<uint, ShippedPerson?>? _shipped;
    /// <summary>
    /// New ids continue past the largest existing id. With no existing holders, the first id is 1.
    /// </summary>
    private long _lastId;

    public HolderResolver(IEnumerable<PlayerHolder> existing, Func<uint, ShippedPerson?>? shipped = null)
    {
        ArgumentNullException.ThrowIfNull(existing);

        _shipped = shipped;

        foreach (var holder in existing)
        {
            Add(holder);
            _lastId = Math.Max(_lastId, holder.HolderId);
        }
    }

    public IEnumerable<PlayerHolder> Holders => _byUid.Values.SelectMany(holders => holders);

    /// <summary>
    /// Returns the stored list itself, so holders started by later Resolve calls show up in it.
    /// </summary>
    public IReadOnlyList<PlayerHolder> HoldersOf(uint uniqueId)
        => _byUid.TryGetValue(uniqueId, out var holders) ? holders : [];

    public HolderResolution Resolve(HolderSighting sighting)
    {
        ArgumentNullException.ThrowIfNull(sighting);

        var holders = HoldersOf(sighting.UniqueId);

        if (holders.Count == 0)
        {
            // No holder yet: compare with the person the game's data shipped under this uid, if any.
            var replaced = false;
            var rule = HolderRule.None;

            // The shipped person is checked only while no holder exists for the uid. Later
            // sightings never check it again.
            if (_shipped?.Invoke(sighting.UniqueId) is { } shipped)
            {
                rule = HolderRule.Shipped;
                // A new holder is started whether or not the shipped person is replaced.
                replaced = !HolderMatch.IsShippedPerson(sighting, shipped);
            }

            var fresh = Start(sighting);

            return new HolderResolution(fresh.HolderId, IsNew: true, rule, Conflict: false, replaced);
        }

        PlayerHolder? matched = null;
        var matchedRule = HolderRule.None;
        var missedRule = HolderRule.None;

        foreach (var holder in holders)
        {
            if (!HolderMatch.IsSame(sighting, holder, out var tried))
            {
                // When nothing matches, the rule reported is the one from the last holder tried.
                missedRule = tried;
                continue;
            }

            // A strictly nearer holder wins. When distance and last-seen date are both equal, the
            // earlier holder in the list stays.
            if (matched is null || IsNearer(holder, matched, sighting.GameDate))
            {
                matched = holder;
                matchedRule = tried;
            }
        }

        if (matched is null)
        {
            var fresh = Start(sighting);

            return new HolderResolution(fresh.HolderId, IsNew: true, missedRule, Conflict: false, ShippedPersonReplaced: false);
        }

        // This must run before Observe, because widening the match's range to the sighting's date
        // would hide any skip.
        var conflict = SkipsAnotherHolder(matched, holders, sighting.GameDate);

        if (conflict)
        {
            matched.Conflicts += 1;
        }

        Observe(matched, sighting);

        return new HolderResolution(matched.HolderId, IsNew: false, matchedRule, conflict, ShippedPersonReplaced: false);
    }

    private PlayerHolder Start(HolderSighting sighting)
    {
        var holder = new PlayerHolder
        {
            HolderId = ++_lastId,
            UniqueId = sighting.UniqueId,
            FirstSeenGameDate = sighting.GameDate,
            LastSeenGameDate = sighting.GameDate,
        };

        Observe(holder, sighting, first: true);
        Add(holder);

        return holder;
    }

    private void Add(PlayerHolder holder)
    {
        if (!_byUid.TryGetValue(holder.UniqueId, out var holders))
        {
            _byUid[holder.UniqueId] = holders = [];
        }

        holders.Add(holder);
    }

    private static void Observe(PlayerHolder holder, HolderSighting sighting, bool first = false)
    {
        // Only a sighting at or after the last one seen updates the live record.
        var later = first || sighting.GameDate >= holder.LastSeenGameDate;

        // later is taken before the range widens. Taken after, every sighting would count as at or
        // after the last.
        if (sighting.GameDate < holder.FirstSeenGameDate)
        {
            holder.FirstSeenGameDate = sighting.GameDate;
        }

        if (sighting.GameDate > holder.LastSeenGameDate)
        {
            holder.LastSeenGameDate = sighting.GameDate;
        }

        if (later)
        {
            holder.PotentialAbility = sighting.PotentialAbility;
            holder.IsGoalkeeper = sighting.IsGoalkeeper;

            // A newer sighting with unknown sex keeps a sex that is already known.
            if (sighting.IsFemale is not null)
            {
                holder.IsFemale = sighting.IsFemale;
            }
        }
        else if (holder.IsFemale is null && sighting.IsFemale is not null)
        {
            // An older sighting only fills in unknown sex. It never overwrites ability or
            // goalkeeper status.
            holder.IsFemale = sighting.IsFemale;
        }

        // The latest sighting with usable identity sets the holder's identity.
        if (HolderMatch.HasUsableIdentity(sighting)
            && (holder.IdentityGameDate is null || sighting.GameDate >= holder.IdentityGameDate.Value))
        {
            // Identity is dated on its own, not by LastSeenGameDate, so an older sighting can set
            // it when none is known yet. On an equal date, the later call wins.
            holder.IdentityGameDate = sighting.GameDate;
            holder.IdentitySource = "save";
            holder.Name = sighting.Name;
            holder.DateOfBirth = sighting.DateOfBirth;
            holder.FirstNameId = sighting.FirstNameId;
            holder.SurnameId = sighting.SurnameId;
        }
    }

    /// <summary>
    /// Zero inside the seen range. Example: for a holder seen from 1 Jan to 30 Jun, a sighting on
    /// 10 Jul is 10 days away.
    /// </summary>
    private static int Distance(PlayerHolder holder, DateOnly date)
    {
        if (date < holder.FirstSeenGameDate)
        {
            return holder.FirstSeenGameDate.DayNumber - date.DayNumber;
        }

        if (date > holder.LastSeenGameDate)
        {
            return date.DayNumber - holder.LastSeenGameDate.DayNumber;
        }

        return 0;
    }

    /// <summary>A tie goes to the most recently seen holder.</summary>
    private static bool IsNearer(PlayerHolder candidate, PlayerHolder best, DateOnly date)
    {
        var candidateDistance = Distance(candidate, date);
        var bestDistance = Distance(best, date);

        return candidateDistance == bestDistance
            ? candidate.LastSeenGameDate > best.LastSeenGameDate
            : candidateDistance < bestDistance;
    }

    /// <summary>
    /// The match skips another holder when a different holder was seen between the match's seen range and the date.
    /// </summary>
    private static bool SkipsAnotherHolder(PlayerHolder matched, IReadOnlyList<PlayerHolder> holders, DateOnly date)
    {
        // Example: the match was seen 2020 to 2021, another holder in 2022, and the sighting is in
        // 2023, so this is a conflict. A date inside the match's range never conflicts.
        foreach (var other in holders)
        {
            if (ReferenceEquals(other, matched))
            {
                continue;
            }

            // The date lies past the match's end, and the other holder was seen in between.
            if (date > matched.LastSeenGameDate
                && other.LastSeenGameDate > matched.LastSeenGameDate && other.FirstSeenGameDate < date)
            {
                return true;
            }

            // The date lies before the match's start, and the other holder was seen in between.
            if (date < matched.FirstSeenGameDate
                && other.FirstSeenGameDate < matched.FirstSeenGameDate && other.LastSeenGameDate > date)
            {
                return true;
            }
        }

        return false;
    }
}
