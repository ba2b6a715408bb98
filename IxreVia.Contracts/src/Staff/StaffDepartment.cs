namespace IxreVia.Contracts.Staff;

/// <summary>
/// An org-chart section of the club's technical staff. Role keys name
/// <see cref="StaffRole"/> entries.
/// </summary>
public sealed record StaffDepartment(string Key, string Label, IReadOnlyList<string> RoleKeys);

/// <summary>The staff departments, grouped the way the game groups them.</summary>
public static class StaffDepartments
{
    /// <summary>
    /// Every role key must equal a StaffRole.Key exactly, since lookups compare ordinally. Each
    /// role sits in one department, except Manager, which no department lists.
    /// </summary>
    public static IReadOnlyList<StaffDepartment> All { get; } = new[]
    {
        new StaffDepartment("Leadership", "Leadership", new[]
        {
            "AssistantManager", "DirectorOfFootball", "TechnicalDirector",
            "HeadOfPlayerDevelopment", "HeadOfYouthDevelopment",
        }),
        new StaffDepartment("Coaching", "Coaching", new[]
        {
            "Coach", "FitnessCoach", "GoalkeepingCoach", "SetPieceCoach",
        }),
        new StaffDepartment("Medical", "Medical and sports science", new[]
        {
            "HeadPhysio", "Physio", "HeadOfSportsScience", "SportsScientist",
        }),
        new StaffDepartment("Recruitment", "Recruitment", new[]
        {
            "ChiefScout", "Scout", "RecruitmentAnalyst",
        }),
        new StaffDepartment("Analysis", "Performance analysis", new[]
        {
            "HeadOfPerformanceAnalysis", "PerformanceAnalyst",
        }),
    };
}
