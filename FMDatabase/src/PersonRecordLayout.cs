namespace FMDatabase;

/// <summary>
/// The offsets within a person's record that differ between game versions.
/// </summary>
public sealed record PersonRecordLayout(
    string Name,
    int BioNationCode,
    int BioNation,
    int BioAdaptability,
    int BioRelationshipCount,
    int TechWage,
    int InternationalTrailingFfs)
{
    public int BioNationCode { get; init; } = BioNationCode;

    /// <summary>
    /// This is one past adaptability: 22 for FM26, 23 for FM27.
    /// </summary>
    public int BioHidden => BioAdaptability + 1;
    public int BioNation { get; init; } = BioNation;
    public int BioAdaptability { get; init; } = BioAdaptability;

    public int BioRelationshipCount { get; init; } = BioRelationshipCount;
    /// <summary>
    /// The list starts just after its count byte: 39 for FM26.
    /// </summary>
    public int BioRelationshipList => BioRelationshipCount + 1;
    public int TechWage { get; init; } = TechWage;

    /// <summary>
    /// The count of 0xFF bytes that end the international block's tail.
    /// </summary>
    public int InternationalTrailingFfs { get; init; } = InternationalTrailingFfs;

    /// <summary>
    /// Arguments in order: nation code 13, nation 17, adaptability 21, relationship count 38, wage
    /// 175, trailing 0xFF count 6.
    /// </summary>
    public static PersonRecordLayout Fm26 { get; } =
        new("fm26", 13, 17, 21, 38, 175, 6);

    public static PersonRecordLayout Fm27 { get; } =
        new("fm27", 14, 18, 22, 39, 177, 7);

    /// <summary>
    /// Detect keeps the first of equal scores, so FM26 wins ties.
    /// </summary>
    public static IReadOnlyList<PersonRecordLayout> Known { get; } = [Fm26, Fm27];

    /// <summary>
    /// Each layout with the lowest database version it applies from
    /// (<see cref="ForDatabaseVersion"/> picks the newest at or below a given version).
    /// </summary>
    public static IReadOnlyList<(int Version, PersonRecordLayout Layout)> Registry { get; } =
        [(0, Fm26), (2700, Fm27)];

    /// <summary>
    /// The layout a database of this version uses: the newest whose version it reaches, or
    /// FM26's when the version does not parse.
    /// </summary>
    public static PersonRecordLayout ForDatabaseVersion(string version)
    {
        if (!TryParseVersion(version, out var number))
        {
            return Fm26;
        }

        var layout = Fm26;
        // The last entry reached wins, so Registry must stay in ascending version order.
        foreach (var (major, candidate) in Registry)
        {
            if (number >= major)
            {
                layout = candidate;
            }
        }

        return layout;
    }

    /// <summary>
    /// The layout a save's records use, from its build string's major version alone.
    /// </summary>
    public static PersonRecordLayout ForSave(string? build)
    {
        var dot = build?.IndexOf('.') ?? -1;
        // "27.1" becomes "2700" and picks FM27. "9.1" becomes "900", which fails the four-digit
        // rule, and gives FM26, as does a build with no dot or a leading dot.
        return dot > 0 && int.TryParse(build.AsSpan(0, dot), out var major)
            ? ForDatabaseVersion($"{major}00")
            : Fm26;
    }

    /// <summary>
    /// The game a database version belongs to: the version's leading number divided by 100.
    /// </summary>
    public static int? GameOfDatabaseVersion(string version) =>
        TryParseVersion(version, out var number) ? number / 100 : null;

    /// <summary>The version's leading four digits as an integer. <c>false</c> when absent.</summary>
    private static bool TryParseVersion(string version, out int number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // Exactly four leading digits are required: "2700x" parses, while "27001" and "270" do
        // not.
        var digits = new string(version.TakeWhile(char.IsDigit).ToArray());
        return digits.Length == 4 && int.TryParse(digits, out number);
    }

    /// <summary>
    /// The acceptance bar for <see cref="Detect"/>.
    /// </summary>
    public const double AcceptableScore = 0.8;

    /// <summary>
    /// The fraction of the given records that a layout's nation, adaptability and relationship
    /// count predicates agree with.
    /// </summary>
    public double Score(MappedFile data, IReadOnlyList<(int UniqueId, int UidSlotOffset)> people,
        Func<int, bool> isKnownNation)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(isKnownNation);
        // An empty list scores 0, so Detect then returns FM26 with score 0.
        if (people.Count == 0)
        {
            return 0;
        }

        var hits = 0;
        foreach (var (_, uidSlotOffset) in people)
        {
            // The relationship count byte is the farthest read. A record whose offset puts it past
            // the file's end is skipped but still counts in the denominator.
            if (uidSlotOffset + BioRelationshipCount >= data.Length)
            {
                continue;
            }

            var nation = data.U32(uidSlotOffset + BioNation);
            if (nation > int.MaxValue || !isKnownNation((int)nation))
            {
                continue;
            }

            var plausible = true;
            // These are adaptability plus the seven hidden attributes, each on the 0 to 20 scale.
            for (var i = 0; i < 8 && plausible; i++)
            {
                plausible = data[uidSlotOffset + BioAdaptability + i] <= 20;
            }

            if (plausible && data[uidSlotOffset + BioRelationshipCount] <= 200)
            {
                hits++;
            }
        }

        return (double)hits / people.Count;
    }

    /// <summary>
    /// The known layout that scores highest on the given records, and its score.
    /// </summary>
    public static (PersonRecordLayout Layout, double Score) Detect(MappedFile data,
        IReadOnlyList<(int UniqueId, int UidSlotOffset)> people, Func<int, bool> isKnownNation)
    {
        var best = Fm26;
        // Starting at -1 lets the first candidate be taken even at score 0.
        var bestScore = -1.0;
        foreach (var candidate in Known)
        {
            var score = candidate.Score(data, people, isKnownNation);
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        return (best, bestScore);
    }
}
