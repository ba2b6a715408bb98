namespace FMDatabase.Save;

/// <summary>Resolves team codes to club ids from anchors whose code and id are both known, using the ids that lie between consecutive anchors.</summary>
public static class TeamCodeOrdering
{
    public const ushort FirstTeamCodeCeiling = 20_000;

    /// <summary>Club ids for the queried codes, keyed by code.</summary>
    /// <remarks>
    /// <paramref name="anchors"/> and <paramref name="queries"/> are in code order and <paramref name="candidates"/> in id order. Between two anchors whose id span equals their code span, each code maps to the id at the same distance from the lower anchor. Otherwise the candidate ids inside the span that are not anchors are used, but only when there is exactly one per queried code. A span that cannot be resolved gives no answers.
    /// </remarks>
    public static Dictionary<ushort, Answer> Resolve(
        IReadOnlyList<(ushort Code, uint Id)> anchors,
        IReadOnlyList<ushort> queries,
        IReadOnlyList<uint> candidates)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(candidates);

        var answers = new Dictionary<ushort, Answer>();
        // At least two anchors are needed to form a span.
        if (anchors.Count < 2 || queries.Count == 0) return answers;

        var anchored = new HashSet<uint>(anchors.Count);
        // Anchor ids are kept out of the candidates found between anchors.
        foreach (var (_, id) in anchors) anchored.Add(id);

        var q = 0;
        for (var a = 0; a + 1 < anchors.Count; a++)
        {
            var (lowCode, lowId) = anchors[a];
            var (highCode, highId) = anchors[a + 1];

            while (q < queries.Count && queries[q] <= lowCode) q++;
            var first = q;
            while (q < queries.Count && queries[q] < highCode) q++;
            // A span with no queries, or whose ids do not rise, gives no answers.
            if (first == q || highId <= lowId) continue;

            // With anchors (100, 5000) and (104, 5004), code 102 maps to 5002.
            if (highId - lowId == highCode - lowCode)
            {
                for (var i = 0; i < q - first; i++)
                {
                    var code = queries[first + i];
                    // code is greater than lowCode here, so the offset is positive.
                    answers[code] = new Answer(lowId + (uint)(code - lowCode), Reason.Affine);
                }
                continue;
            }

            var pages = Inside(candidates, lowId, highId, anchored);
            if (pages.Count == 0) continue;
            // One query with one candidate is marked Unique. The Ordered branch would give the
            // same id.
            if (q - first == 1 && pages.Count == 1) answers[queries[first]] = new Answer(pages[0], Reason.Unique);
            else if (q - first == pages.Count)
            {
                for (var i = 0; i < pages.Count; i++) answers[queries[first + i]] = new Answer(pages[i], Reason.Ordered);
            }
        }

        return answers;
    }

    /// <param name="Club">the club id the code resolves to.</param>
    public readonly record struct Answer(uint Club, Reason Reason);

    /// <summary>How an answer was reached, `<i>Affine</i>` being <c>id = lowId + (code − lowCode)</c>.</summary>
    public enum Reason { Affine, Unique, Ordered }

    /// <summary>The candidate ids in the open interval that are not anchors, in id order.</summary>
    private static List<uint> Inside(IReadOnlyList<uint> candidates, uint low, uint high, HashSet<uint> claimed)
    {
        var result = new List<uint>();
        var lo = 0;
        var hi = candidates.Count - 1;
        // The binary search needs candidates sorted ascending. It finds the first id above low,
        // and Count means there is none.
        var first = candidates.Count;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (candidates[mid] > low) { first = mid; hi = mid - 1; }
            else lo = mid + 1;
        }
        // The interval is open, so both anchor ids are excluded.
        for (var i = first; i < candidates.Count && candidates[i] < high; i++)
            if (!claimed.Contains(candidates[i])) result.Add(candidates[i]);
        return result;
    }
}
