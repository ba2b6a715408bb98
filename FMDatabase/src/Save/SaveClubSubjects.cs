namespace FMDatabase.Save;

/// <summary>Builds one save's club id to subject id map from its club records, checked against the save's news anchors.</summary>
public static class SaveClubSubjects
{
    /// <summary>The share of checked anchors that must agree with the club records before the map is kept.</summary>
    private const double MinimumAnchorAgreement = 0.9;

    /// <summary>Maps each club to its record ordinal. Where news anchors are given, anchors that disagree replace the record's ordinal; when fewer than the minimum share of checked anchors agree, an empty map is returned.</summary>
    /// <param name="newsAnchors">The same file's news anchors, or null.</param>
    public static SaveSubjectMap.Result Build(SaveClubRecords clubRecords, SaveSubjectMap.Result? newsAnchors = null)
    {
        ArgumentNullException.ThrowIfNull(clubRecords);

        var extrapolated = new Dictionary<uint, ushort>();
        foreach (var (club, localOrdinal) in clubRecords.OrdinalByClub)
        {
            // Ordinals above 65,535 cannot be subject ids and are dropped.
            if (localOrdinal <= ushort.MaxValue)
            {
                extrapolated[club] = (ushort)localOrdinal;
            }
        }

        if (newsAnchors is { SubjectByClub.Count: > 0 })
        {
            var checkedAnchors = 0;
            var agreeingAnchors = 0;
            var divergentOrdinals = new List<uint>();

            // Only clubs present in both the records and the anchors are checked.
            foreach (var (club, legacy) in newsAnchors.SubjectByClub)
            {
                if (extrapolated.TryGetValue(club, out var mapped))
                {
                    checkedAnchors++;
                    if (mapped == legacy)
                    {
                        agreeingAnchors++;
                    }
                    else
                    {
                        divergentOrdinals.Add(club);
                    }
                }
            }

            // For example, 17 agreeing out of 20 checked is 0.85 and empties both maps, while 18
            // out of 20 is kept.
            if (checkedAnchors > 0 && (double)agreeingAnchors / checkedAnchors < MinimumAnchorAgreement)
            {
                return new(
                    new Dictionary<ushort, uint>(),
                    new Dictionary<uint, ushort>());
            }

            // Clubs whose anchors disagree lose their record ordinal, so the anchor can take over
            // below.
            foreach (var ordinal in divergentOrdinals)
            {
                extrapolated.Remove(ordinal);
            }

            // An anchor is added only if its subject is not yet taken, so no subject gains a
            // second club here.
            var claimed = extrapolated.Values.ToHashSet();
            foreach (var (club, legacy) in newsAnchors.SubjectByClub)
            {
                if (!extrapolated.ContainsKey(club) && claimed.Add(legacy))
                {
                    extrapolated[club] = legacy;
                }
            }
        }

        var byOrdinal = new Dictionary<ushort, uint>();
        foreach (var (club, ordinal) in extrapolated)
        {
            // When records give two clubs one ordinal, the first enumerated keeps it here. Both
            // stay in the club-to-subject map.
            byOrdinal.TryAdd(ordinal, club);
        }

        return new(byOrdinal, extrapolated);
    }
}
