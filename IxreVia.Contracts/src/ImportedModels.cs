namespace IxreVia.Contracts;

public sealed record ImportedSquadPlayer(
    PlayerRow Player,
    long SquadId,
    long CareerId,
    long ManagedClubId,
    string ManagedClubName,
    string ManagedClubShortName,
    long TeamCode,
    int TeamOrder,
    string BucketKey,
    string DisplayName,
    long? AvailableForTeamCode = null);

public sealed record NewRegenSighting(long UniqueId, long HolderId, string FirstSeenGameDate);

public sealed record ImportedCompetition(
    uint Id,
    int Ordinal,
    string Name,
    string ShortName,
    string Code,
    int Reputation,
    int Tier,
    int NationId,
    int Wins,
    DateOnly? LatestWinDate,
    string NationName = "");

// The column names and values for the join likelihood written onto players.
public static class JoinLikelihoodColumns
{
    public const string Score = "JoinLikelihood";
    public const string Percent = "JoinLikelihoodPercent";
    public const string Band = "JoinLikelihoodBand";
    public const string Basis = "JoinLikelihoodBasis";
    public const string Gate = "JoinLikelihoodGate";
    public const string RuledOut = "JoinLikelihoodRuledOut";
    public const string Confidence = "JoinLikelihoodConfidence";
    public const string Reasons = "JoinLikelihoodReasons";
    public const string Factors = "JoinLikelihoodFactors";
    public const string ClubName = "JoinLikelihoodClub";
    public const string ReportDate = "JoinLikelihoodReportDate";
    public const string LoanBand = "JoinLikelihoodLoanBand";
    public const string LoanBasis = "JoinLikelihoodLoanBasis";
    public const string LoanRuledOut = "JoinLikelihoodLoanRuledOut";
    public const string LoanReasons = "JoinLikelihoodLoanReasons";
    public const string LoanFactors = "JoinLikelihoodLoanFactors";

    public const string EitherBand = "JoinLikelihoodEitherBand";
    public const string EitherBasis = "JoinLikelihoodEitherBasis";
    public const string EitherVia = "JoinLikelihoodEitherVia";

    // The band column a filter of the given kind reads.
    public static string BandFor(JoinInterestKind kind) => kind switch
    {
        JoinInterestKind.Loan => LoanBand,
        JoinInterestKind.Either => EitherBand,
        _ => Band,
    };

    /// <summary>
    /// Any kind other than Loan or Either is named as transfer, as in BandFor.
    /// </summary>
    public static string KindName(JoinInterestKind kind) => kind switch
    {
        JoinInterestKind.Loan => "Loan only",
        JoinInterestKind.Either => "Transfer or loan",
        _ => "Transfer only",
    };

    public static string KindShort(JoinInterestKind kind) => kind switch
    {
        JoinInterestKind.Loan => "Loan",
        JoinInterestKind.Either => "Either",
        _ => "Transfer",
    };

    // Older band headings, mapped to the heading each is written under today.
    // Keyed case blind, so a heading carried in a hand edited save in whatever
    // case was typed still lands on the current one.
    private static readonly Dictionary<string, string> LegacyBands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Incredibly Interested"] = DefinitelyInterested,
        ["Extremely Interested"] = DefinitelyInterested,
        ["Very Interested"] = DefinitelyInterested,
        ["Interested"] = LikelyInterested,
        ["Slightly Interested"] = LikelyInterested,
        ["Probably open"] = LikelyInterested,
        ["Unsure"] = Unlikely,
        ["Dubious"] = Unlikely,
        ["Doubtful"] = Unlikely,
        ["May refuse"] = Unlikely,
        ["Extremely Doubtful"] = NotInterested,
        ["Extremely Uninterested"] = NotInterested,
        ["Likely to refuse"] = NotInterested,
    };

    // What a band is called today, whichever heading it was written down under.
    // Anything not on the old list is already a current one and comes back
    // unchanged.
    public static string CurrentBand(string band) =>
        LegacyBands.TryGetValue(band, out var current) ? current : band;

    /// <summary>
    /// Maps each band to its current heading and drops repeats case blind, keeping the first one
    /// seen. ["Very Interested", "definitely interested", "Dubious"] gives ["Definitely
    /// interested", "Unlikely"]. An empty input gives an empty list.
    /// </summary>
    public static List<string> CurrentBands(IEnumerable<string> bands) =>
        bands.Select(CurrentBand).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // Every way a band has been written down, its current heading included: a filter
    // carrying a saved list from an older FM has to still pass the rows whose column was
    // stamped back then.
    public static IEnumerable<string> StoredValuesFor(string band)
    {
        // The current heading comes first, then each old one that maps to it. "Interested" yields
        // "Likely interested", "Interested", "Slightly Interested", "Probably open". "Ruled out"
        // has no old headings, so it yields only itself.
        var now = CurrentBand(band);
        yield return now;

        foreach (var (old, current) in LegacyBands)
        {
            // This is case blind because a band not on the old list comes back from CurrentBand in
            // whatever case the caller passed.
            if (string.Equals(current, now, StringComparison.OrdinalIgnoreCase))
                yield return old;
        }
    }

    // Whether a band came out of the fitted model rather than out of FM's own answer.
    public static bool IsEstimateBasis(string? basis) =>
        string.Equals(basis, "Estimate", StringComparison.OrdinalIgnoreCase);

    // A short label for a band, with a star marking a reading that is our estimate.
    public static string Short(string? band, string? basis)
    {
        // Checked before the lookup, since a dictionary lookup with a null key throws.
        if (band is null or "")
            return "";

        var current = CurrentBand(band);
        // "Unlikely", "Ruled out" and any unknown word pass through as their current heading.
        var word = current switch
        {
            DefinitelyInterested => "Definitely",
            LikelyInterested => "Likely",
            NotInterested => "No",
            _ => current,
        };

        // The basis is matched case blind, so "estimate" also gets the star, and a null basis
        // never does. "Very Interested" with basis "Estimate" reads "Definitely*".
        return IsEstimateBasis(basis) ? $"{word}*" : word;
    }

    /// <summary>
    /// Each column's name and SQL type. Band, basis, gate, confidence and club columns compare
    /// ignoring case, matching the case-blind helpers above, while the free text and date columns
    /// keep the default collation.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> All { get; } =
    [
        (Score, "INTEGER"),
        (Percent, "INTEGER"),
        (Band, "TEXT COLLATE NOCASE"),
        (Gate, "TEXT COLLATE NOCASE"),
        (RuledOut, "TEXT COLLATE NOCASE"),
        (Confidence, "TEXT COLLATE NOCASE"),
        (Reasons, "TEXT"),
        (Factors, "TEXT"),
        (ClubName, "TEXT COLLATE NOCASE"),
        (Basis, "TEXT COLLATE NOCASE"),
        (ReportDate, "TEXT"),
        (LoanBand, "TEXT COLLATE NOCASE"),
        (LoanBasis, "TEXT COLLATE NOCASE"),
        (LoanRuledOut, "TEXT COLLATE NOCASE"),
        (LoanReasons, "TEXT"),
        (LoanFactors, "TEXT"),
        (EitherBand, "TEXT COLLATE NOCASE"),
        (EitherBasis, "TEXT COLLATE NOCASE"),
        (EitherVia, "TEXT COLLATE NOCASE"),
    ];

    /// <summary>
    /// Every entry here is also a column in All.
    /// </summary>
    public static IReadOnlyList<string> Indexed { get; } =
    [
        Score,
        Band,
        Basis,
        LoanBand,
        EitherBand,
    ];

    // The band words a search can match.
    public static IReadOnlyList<string> SearchableBands { get; } =
    [
        DefinitelyInterested,
        LikelyInterested,
        Unlikely,
        NotInterested,
        RuledOutWord,
    ];

    // The caveat shown with our estimated band.
    public const string EstimateCaveat = "Our estimate, not FM's: for players your club has not scouted we predict whether he would refuse to talk, fitted to FM's own interest filter. 'Definitely interested' agreed with FM 96 % of the time or more on eight careers; 'Likely interested' is closer to a coin flip at a small club. Scout him to see FM's own verdict.";

    // What FM names its own answers, and the words ours reuse so the two read alike.
    public const string DefinitelyInterested = "Definitely interested";
    public const string LikelyInterested = "Likely interested";
    public const string Unlikely = "Unlikely";
    public const string NotInterested = "Not interested";
    public const string RuledOutWord = "Ruled out";

    // The caveat for the loan columns.
    public const string LoanEstimateCaveat = "The loan estimate is fitted to FM's own Loan only filter on five careers so far: a League Two club, a League One club, a Serie A club, a 2. Bundesliga club and Real Madrid. On a career it was not fitted to, it agreed for 58-84 % of players, so treat it as a rough guide.";
}
