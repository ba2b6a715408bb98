/*
 * Scores how much tactical training a player has absorbed in eight areas, as a product of
 * step-table factors: recency, session intensity, coach quality, learning ability and weeks at the
 * team. Weight computes one record's weight in C#. Sql renders the same tables as SQL CASE
 * expressions, so a query can sum weights per UniqueId and area and clamp each total to 0–100.
 * Both paths read the same static tables, so editing a table changes both results together.
 */
using System.Globalization;
using System.Text;

namespace FMPlayerDb;

public static class TacticalTraining
{
    public const int AreaCount = 8;
    /// <summary>
    /// Areas 0–5 are individual settings, 6 is the in-possession shape and 7 the out-of-possession
    /// shape; this value also bounds the individual-area loop in Sql.
    /// </summary>
    public const int InPossessionShapeArea = 6;
    public const int OutOfPossessionShapeArea = 7;

    // (upper-bound days ago, score) step tables.
    static readonly (int Threshold, int Value)[] ClubAge =
    [
        (6, 12), (13, 9), (20, 7), (41, 6), (83, 4), (251, 2)
    ];

    static readonly (int Threshold, int Value)[] NationalAge =
    [
        (6, 12), (13, 9), (20, 7), (41, 5), (83, 4), (193, 3), (251, 2)
    ];

    /// <summary>
    /// Walks the table in ascending order and returns the first value whose threshold is at least
    /// days. For example, 30 days gives 6, and 150 days gives 3 nationally but 2 for a club. Past
    /// the last threshold the weight is 0.
    /// </summary>
    public static int AgeWeight(int days, bool national)
    {
        foreach ((int threshold, int value) in national ? NationalAge : ClubAge)
            if (days <= threshold) return value;

        return 0;
    }

    public static int SessionTypeCount => Intensity.Length;

    /// <summary>
    /// Indexed by session type; the array length defines the valid type range.
    /// </summary>
    static readonly float[] Intensity = [1f, 0.8f, 0.2f, 0.8f, 0.1f];

    static readonly (int Threshold, float Fraction)[] Coach =
    [
        (8, 0.75f), (10, 0.8f), (12, 0.85f), (14, 0.9f), (16, 0.95f), (18, 1f), (20, 1f)
    ];

    static readonly (int Threshold, float Fraction)[] Learning =
    [
        (8, 0.7f), (10, 0.75f), (12, 0.8f), (13, 0.85f), (14, 0.87f), (15, 0.9f), (16, 0.95f), (17, 0.97f), (18, 1f), (20, 1f)
    ];

    /// <summary>
    /// Unlike the coach and learning tables, this one is read by the largest threshold not above
    /// the value: 30 weeks earns 0.75, and 156 or more earns 1.
    /// </summary>
    static readonly (int Threshold, float Credit)[] Weeks =
    [
        (0, 0.6f), (4, 0.65f), (8, 0.7f), (26, 0.75f), (52, 0.8f), (78, 0.85f), (104, 0.9f), (130, 0.95f), (156, 1f)
    ];

    public static float Weight(float baseValue, int daysAgo, bool national, int sessionType, int coachQuality, int learningMedian, int weeksAtTeam)
    {
        // The uint cast turns a negative session type into a large value, so one comparison
        // rejects both ends.
        if (baseValue <= 0 || (uint)sessionType >= Intensity.Length) return 0;

        return baseValue * AgeWeight(daysAgo, national) * Intensity[sessionType]
             * FirstAtOrAbove(Coach, coachQuality) * FirstAtOrAbove(Learning, learningMedian) * LastAtOrBelow(Weeks, weeksAtTeam);
    }

    public static string Sql(System.Collections.Generic.IReadOnlyList<int> settings, string inPossessionKeys, string outOfPossessionKeys)
    {
        // Chosen setting per individual area.
        StringBuilder nearest = new("CASE Area");
        // Only the six individual areas have a chosen setting, so settings must hold at least six
        // entries.
        for (int area = 0; area < InPossessionShapeArea; area++)
            nearest.Append(CultureInfo.InvariantCulture, $" WHEN {area} THEN {settings[area]}");
        nearest.Append(" END");

        string claims =
            "(CASE WHEN IsShape = 0 AND Area < 6 THEN GREATEST(0.0, 1 - 0.1 * ABS((" + nearest + ") - Setting)) "// Individual: 0.1 off per step from the chosen setting, floored at zero
          + $"WHEN Area = {OutOfPossessionShapeArea} THEN CASE WHEN ShapeKey IN ({outOfPossessionKeys}) THEN 1.0 ELSE 0.0 END " // OOP shape: on for those keys
          + $"ELSE CASE WHEN ShapeKey IN ({inPossessionKeys}) THEN 1.0 ELSE 0.0 END END)";                                     // everything else: on for the IP keys

        // Recency steps down by days ago; national sessions have a longer tail.
        string ageFactor = $"(CASE WHEN National = 1 THEN {Steps(NationalAge, "DaysAgo")} ELSE {Steps(ClubAge, "DaysAgo")} END)";

        // Intensity per session type.
        string sessionFactor = "(CASE SessionType " + string.Join(" ", Intensity.Select((f, i) => string.Create(CultureInfo.InvariantCulture, $"WHEN {i} THEN {f}"))) + " ELSE 0.0 END)";

        // Sums the weights for one area, treating an area with no rows as 0, then rounds and
        // clamps to 0–100 before casting.
        static string Area(int area, string name) =>
            $"LEAST(100, GREATEST(0, ROUND(COALESCE(SUM(CASE WHEN Area = {area} THEN w END), 0))))::INTEGER AS {name}";

        // Coach quality, learning and team tenure scale the weight.
        string tenureFactor = StepsFrom(Weeks, "WeeksAtTeam");
        // Same product as Weight, with the claim expression standing in for baseValue.
        string rankWeight = $"{claims} * {ageFactor} * {sessionFactor} * {Steps(Coach, "CoachQuality")} * {Steps(Learning, "LearningMedian")} * {tenureFactor}";

        return $"""
            (SELECT UniqueId, {Area(0, "t0")}, {Area(1, "t1")}, {Area(2, "t2")}, {Area(3, "t3")}, {Area(4, "t4")},
                {Area(5, "t5")}, {Area(6, "tip")}, {Area(7, "toop")}
            FROM (SELECT UniqueId, Area, {rankWeight} AS w FROM save_training_records) tw GROUP BY UniqueId)
            """;
    }

    static float FirstAtOrAbove((int Threshold, float Fraction)[] table, int value)
    {
        // Values above the last threshold (20) get full credit.
        foreach ((int threshold, float fraction) in table) if (value <= threshold) return fraction;
        return 1f;
    }

    static float LastAtOrBelow((int Threshold, float Credit)[] table, int value)
    {
        for (int i = table.Length - 1; i >= 0; i--) if (table[i].Threshold <= value) return table[i].Credit;
        // Reached only for a negative week count, since the first threshold is 0.
        return 0.75f;
    }

    /// <summary>
    /// ELSE 0 matches AgeWeight returning 0 past the last threshold.
    /// </summary>
    static string Steps((int Threshold, int Value)[] table, string column) =>
        "(CASE " + string.Join(" ", table.Select(s => $"WHEN {column} <= {s.Threshold} THEN {s.Value}")) + " ELSE 0 END)";

    /// <summary>
    /// ELSE 1.0 matches the 1f fallback of FirstAtOrAbove; InvariantCulture keeps a dot as the
    /// decimal separator in the SQL text.
    /// </summary>
    static string Steps((int Threshold, float Value)[] table, string column) =>
        "(CASE " + string.Join(" ", table.Select(s => string.Create(CultureInfo.InvariantCulture, $"WHEN {column} <= {s.Threshold} THEN {s.Value}"))) + " ELSE 1.0 END)";

    // Increasing-credit table walked highest-first: the largest threshold met wins.
    static string StepsFrom((int Threshold, float Credit)[] table, string column) =>
        "(CASE " + string.Join(" ", table.Reverse().Select(s => string.Create(CultureInfo.InvariantCulture, $"WHEN {column} >= {s.Threshold} THEN {s.Credit}"))) + " ELSE 0.75 END)";
}
