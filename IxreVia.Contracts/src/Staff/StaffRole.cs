/*
 * Catalogues the staff roles the window can evaluate and the lookups over them. Each role pairs a
 * key with display text, the `Job` codes that select it, the attributes shown in its tooltip, an
 * error bar, and a CA column name derived from the key. `Find` resolves a role by key through a
 * dictionary built once from `All`, while `ForJob` scans `All` for a job code. `GameOf` needs at
 * least two characters starting with "27": "2701" gives FM27, while "2" or "26.3" give FM26.
 */
namespace IxreVia.Contracts.Staff;

/// <summary>
/// One staff role: its job codes in the database's `Job` column, its name
/// for the window, its short header, its key attributes for the tooltip
/// and its error bar.
/// </summary>
public sealed record StaffRole(
    string Key,
    string Label,
    IReadOnlyList<int> JobCodes,
    string Header,
    IReadOnlyList<string> KeyAttributes,
    int ErrorBar)
{
    /// <summary>
    /// Built by prefixing the key, so the key "FitnessCoach" gives "RoleCaFitnessCoach"; renaming a
    /// key also renames its column.
    /// </summary>
    public string Column => "RoleCa" + Key;
}

/// <summary>
/// The staff roles the window can evaluate, each with its role CA column and
/// weights in <see cref="StaffRoleWeights"/>.
/// </summary>
public static class StaffRoles
{
    /// <summary>
    /// Keys must be unique, because `ByKey` is built with `ToDictionary`, which throws on a
    /// duplicate key while the class is first being initialised. As listed, no job code appears
    /// under two roles, so `ForJob` finds at most one match; a repeated code would go to the role
    /// listed first.
    /// </summary>
    public static IReadOnlyList<StaffRole> All { get; } = new[]
    {
        new StaffRole("Manager", "Manager",
            new[] { 16, 18, 130 }, "Mgr",
            new[] { "JudgingPlayerAbility", "TacticalKnowledge", "JudgingPlayerPotential", "CoachingPossession", "CoachingTactical" },
            ErrorBar: 6),
        new StaffRole("AssistantManager", "Assistant Manager",
            new[] { 20 }, "Asst",
            new[] { "Motivating", "JudgingPlayerAbility", "PeopleManagement", "TacticalKnowledge", "CoachingTactical" },
            ErrorBar: 6),
        new StaffRole("Coach", "Coach",
            new[] { 2, 54 }, "Coach",
            new[] { "CoachingAttacking", "CoachingDefending", "CoachingPossession", "CoachingTactical", "CoachingTechnical" },
            ErrorBar: 6),
        new StaffRole("FitnessCoach", "Fitness Coach",
            new[] { 26 }, "Fit C",
            new[] { "CoachingFitness", "Motivating", "PeopleManagement", "Determination" },
            ErrorBar: 1),
        new StaffRole("GoalkeepingCoach", "Goalkeeping Coach",
            new[] { 34 }, "GK C",
            new[] { "CoachingGoalkeeping", "JudgingPlayerAbility", "PeopleManagement", "CoachingPossession", "Motivating" },
            ErrorBar: 3),
        new StaffRole("SetPieceCoach", "Set Piece Coach",
            new[] { 22 }, "SP C",
            new[] { "CoachingSetPieces", "Motivating", "CoachingTactical", "Determination" },
            ErrorBar: 1),
        new StaffRole("HeadPhysio", "Head Physio",
            new[] { 50 }, "H Phys",
            new[] { "Physiotherapy", "PeopleManagement", "Motivating", "SportsScience", "JudgingStaffAbility" },
            ErrorBar: 1),
        new StaffRole("Physio", "Physio",
            new[] { 12 }, "Phys",
            new[] { "Physiotherapy", "Motivating", "PeopleManagement", "SportsScience", "JudgingStaffAbility" },
            ErrorBar: 1),
        new StaffRole("HeadOfSportsScience", "Head of Sports Science",
            new[] { 40 }, "H SpSc",
            new[] { "SportsScience", "Determination", "Motivating", "CoachingFitness", "PeopleManagement" },
            ErrorBar: 2),
        new StaffRole("SportsScientist", "Sports Scientist",
            new[] { 48 }, "SpSc",
            new[] { "SportsScience", "CoachingFitness", "Motivating", "PeopleManagement", "Physiotherapy" },
            ErrorBar: 2),
        new StaffRole("ChiefScout", "Chief Scout",
            new[] { 44 }, "Ch Sc",
            new[] { "JudgingPlayerAbility", "TacticalKnowledge", "JudgingPlayerPotential", "Determination", "Adaptability" },
            ErrorBar: 3),
        new StaffRole("Scout", "Scout",
            new[] { 14 }, "Scout",
            new[] { "JudgingPlayerAbility", "TacticalKnowledge", "JudgingPlayerPotential", "Determination", "Adaptability" },
            ErrorBar: 3),
        new StaffRole("HeadOfPerformanceAnalysis", "Head of Performance Analysis",
            new[] { 62 }, "H Perf",
            new[] { "JudgingPlayerData", "JudgingPlayerAbility", "Determination", "TacticalKnowledge" },
            ErrorBar: 2),
        new StaffRole("PerformanceAnalyst", "Performance Analyst",
            new[] { 60 }, "Perf An",
            new[] { "JudgingPlayerData", "JudgingPlayerAbility", "TacticalKnowledge", "Determination" },
            ErrorBar: 1),
        new StaffRole("RecruitmentAnalyst", "Recruitment Analyst",
            new[] { 58 }, "Rec An",
            new[] { "JudgingPlayerData", "JudgingPlayerAbility", "TacticalKnowledge", "Determination" },
            ErrorBar: 1),
        new StaffRole("DirectorOfFootball", "Director of Football",
            new[] { 10 }, "DoF",
            new[] { "JudgingPlayerAbility", "JudgingPlayerPotential", "Negotiating", "PeopleManagement", "JudgingStaffAbility" },
            ErrorBar: 1),
        new StaffRole("TechnicalDirector", "Technical Director",
            new[] { 88 }, "TD",
            new[] { "Negotiating", "JudgingPlayerAbility", "JudgingPlayerPotential", "JudgingStaffAbility", "PeopleManagement" },
            ErrorBar: 2),
        new StaffRole("HeadOfYouthDevelopment", "Head of Youth Development",
            new[] { 64 }, "HoYD",
            new[] { "WorkingWithYoungsters", "JudgingPlayerPotential", "JudgingPlayerAbility", "JudgingStaffAbility", "Professionalism" },
            ErrorBar: 2),
        new StaffRole("HeadOfPlayerDevelopment", "Head of Player Development",
            new[] { 86 }, "HoPD",
            new[] { "JudgingPlayerPotential", "PeopleManagement", "JudgingPlayerAbility", "Motivating", "TacticalKnowledge" },
            ErrorBar: 1),
    };

    /// <summary>
    /// Static initialisers run in textual order, so this must stay below `All`; moved above it,
    /// `All` would still be null here and type initialisation would fail. Ordinal comparison makes
    /// lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, StaffRole> ByKey = All.ToDictionary(r => r.Key, StringComparer.Ordinal);

    /// <summary>
    /// A null key returns null instead of reaching the dictionary, which would throw on a null key.
    /// An unknown key, or one that differs only in case such as "coach", also returns null.
    /// </summary>
    public static StaffRole? Find(string? key) => key is null ? null : ByKey.GetValueOrDefault(key);

    /// <summary>
    /// A null job code, or a code no role lists, gives null. Otherwise the first role in `All`
    /// order whose codes contain it is returned: 54 gives Coach and 130 gives Manager.
    /// </summary>
    public static StaffRole? ForJob(int? jobCode) =>
        jobCode is { } code ? All.FirstOrDefault(r => r.JobCodes.Contains(code)) : null;

    /// <summary>
    /// The game a save's database version names: a version starting with "27"
    /// reads as FM27, anything else as FM26.
    /// </summary>
    public static StaffGame GameOf(string? databaseVersion) =>
        databaseVersion is { Length: >= 2 } v && v.StartsWith("27", StringComparison.Ordinal)
            ? StaffGame.Fm27 : StaffGame.Fm26;
}
