using System.Reflection;

namespace IxreVia.Contracts.Staff;

/// <summary>
/// The columns the coach search can show, and any of them can be sorted or asked about.
///
/// Besides the identity, contract, ability and attribute columns, every role has a Role CA column,
/// and the training stars have one column per training category when they are enabled.
/// </summary>
public static class StaffColumns
{
    /// <summary>
    /// The shared width for narrow columns. Every role, star, attribute and personality column, and
    /// ProjectedCa, uses it, so changing it resizes them all at once.
    /// </summary>
    private const string W = "64px";

    /// <summary>
    /// Every column, in the order the results page offers them.
    /// </summary>
    public static readonly IReadOnlyList<StaffColumn> All;

    /// <summary>
    /// The columns the table shows before the user has chosen any: those marked visible by default.
    ///
    /// Everything else is one click in the picker, so nothing is lost, but a first-time user is not
    /// met with a table they did not ask for.
    /// </summary>
    public static IReadOnlyList<string> DefaultProperties { get; }

    /// <summary>
    /// Case-insensitive, so Find("currentability") returns the CurrentAbility column.
    /// </summary>
    private static readonly Dictionary<string, StaffColumn> ByProperty;

    /// <summary>
    /// Maps each property to its index in All. Indexes after the fixed columns shift with the
    /// number of roles and with whether training stars are enabled. Anything kept between runs
    /// should name columns by property, not by index.
    /// </summary>
    private static readonly Dictionary<string, int> Positions;

    /// <summary>
    /// Finds a column by the property it reads, or null.
    /// </summary>
    public static StaffColumn? Find(string property) => ByProperty.GetValueOrDefault(property);

    /// <summary>
    /// The position of a column in <see cref="All"/>, or the number of columns for a property that
    /// has no column, so that unknown columns sort last.
    /// </summary>
    public static int IndexOf(string property) => Positions.GetValueOrDefault(property, All.Count);

    /// <summary>
    /// Reads one property off a row by reflection, as the search does when it filters.
    /// </summary>
    /// <returns>The value, or null for a property that has no reader.</returns>
    public static object? Value(StaffRow row, string property) =>
        Properties.TryGetValue(property, out PropertyInfo? p) ? p.GetValue(row) : null;

    /// <summary>
    /// All, the lookups and the reflection map are built here in one pass. No field in this class
    /// has an initializer, so no lookup is read before it is filled. An exception here leaves the
    /// whole class unusable for the rest of the process.
    /// </summary>
    static StaffColumns()
    {
        // The order here becomes the order of All: fixed columns first, then one column per role,
        // then the stars, then the attributes. IndexOf and the picker follow it.
        var all = new List<StaffColumn>
        {
            // Who he is.
            new("Name", "Name", StaffColumnGroup.Identity, StaffColumnFormat.Text, "200px", DefaultVisible: true),
            new("Age", "Age", StaffColumnGroup.Identity, StaffColumnFormat.Integer, "56px", DefaultVisible: true, RangeMin: 15, RangeMax: 90),
            new("NationName", "Nation", StaffColumnGroup.Identity, StaffColumnFormat.Text, "120px", DefaultVisible: true),

            // The job he holds.
            new("Job", "Job", StaffColumnGroup.Contract, StaffColumnFormat.Text, "150px", DefaultVisible: true),
            new("ClubName", "Club", StaffColumnGroup.Contract, StaffColumnFormat.Text, "170px", DefaultVisible: true),
            new("CoachingSpecialism", "Specialism", StaffColumnGroup.Contract, StaffColumnFormat.Text, "100px", Description: "The training category FM rates this coach best at"),
            new("PreferredJob", "Wants", StaffColumnGroup.Contract, StaffColumnFormat.Text, "140px", Description: "The role FM has him wanting - what an unattached member of staff would take"),
            new("WageGbpPerWeek", "Wage", StaffColumnGroup.Contract, StaffColumnFormat.Money, "100px", RangeMin: 0, RangeMax: 500000),
            new("ContractExpiryDate", "Contract to", StaffColumnGroup.Contract, StaffColumnFormat.Date, "100px"),

            // How good he is now against how good he could be.
            new("CurrentAbility", "CA", StaffColumnGroup.Ability, StaffColumnFormat.Integer, "56px", DefaultVisible: true, RangeMin: 0, RangeMax: 200),
            new("PotentialAbility", "PA", StaffColumnGroup.Ability, StaffColumnFormat.Integer, "56px", DefaultVisible: true, RangeMin: 0, RangeMax: 200),
            new("Headroom", "Room", StaffColumnGroup.Ability, StaffColumnFormat.Integer, "60px", Description: "PA minus CA: how far he can still grow (the top of a PA range)", RangeMin: 0, RangeMax: 200),
            new("CurrentReputation", "Reputation", StaffColumnGroup.Ability, StaffColumnFormat.Integer, "84px", RangeMin: 0, RangeMax: 10000),
            new("WorldReputation", "World rep", StaffColumnGroup.Ability, StaffColumnFormat.Integer, "84px", RangeMin: 0, RangeMax: 10000),

            // How good he is in a job, by the job (FM's own pass).
            new("JobRoleCa", "Role CA", StaffColumnGroup.Roles, StaffColumnFormat.Integer, "72px", DefaultVisible: true, Description: "Role CA in the job he holds: the CA FM gives him for it, from his attributes and that job's weights", RangeMin: 0, RangeMax: 200),
            new("JobRoleRank", "Rank", StaffColumnGroup.Roles, StaffColumnFormat.Integer, "60px", Description: "Where his Role CA ranks among everyone in the save doing the same job: 100 is the best", RangeMin: 0, RangeMax: 100),

            // FM's projection three seasons on, both halves of it.
            new("ProjectedCa", "CA in 3", StaffColumnGroup.Roles, StaffColumnFormat.Integer, W, Description: "His CA projected three seasons on (the pass)", RangeMin: 0, RangeMax: 200),
            new("ProjectedRoleCa", "Role CA in 3", StaffColumnGroup.Roles, StaffColumnFormat.Integer, "84px", Description: "Role CA projected three seasons on, for the role searched, else his job, else his best role (the pass)", RangeMin: 0, RangeMax: 200),

            // His best role and the Role CA he has in it.
            new("BestRole", "Best role", StaffColumnGroup.Roles, StaffColumnFormat.Text, "150px", DefaultVisible: true, Description: "The job his attributes are worth most in"),
            new("BestRoleCa", "Best CA", StaffColumnGroup.Roles, StaffColumnFormat.Integer, "68px", Description: "Role CA in his best role", RangeMin: 0, RangeMax: 200),
        };

        // Every role as a column, so the search can sort by role CA and use it as a filter value or
        // rank cross-reference. The roles the user cares about are his picker selection.
        all.AddRange(StaffRoles.All.Select(r => new StaffColumn(
            r.Column,
            r.Header,
            StaffColumnGroup.Roles,
            StaffColumnFormat.Integer,
            W,
            Description: $"Role CA as {r.Label}: the CA FM would give him in that job (within about {r.ErrorBar})",
            RangeMin: 0,
            RangeMax: 200)));

        // The training stars we score, one per training category, when they are enabled.
        all.AddRange(StaffTrainingStars.Enabled ? StaffTrainingStars.Areas.Select(a => new StaffColumn(
            "Stars" + a.Key,
            StarHeader(a.Key),
            StaffColumnGroup.TrainingStars,
            StaffColumnFormat.Stars,
            W,
            Description: $"Coaching stars for {a.Label}, coaching that area alone (FM26 model)",
            RangeMin: 0.5,
            RangeMax: 5)) : []);

        // Then the 0-20 attributes, grouped the way the profile tabs are.
        all.Add(A("CoachingAttacking", "Att", StaffColumnGroup.Coaching, visible: true, d: "Attacking"));
        all.Add(A("CoachingDefending", "Def", StaffColumnGroup.Coaching, visible: true, d: "Defending"));
        all.Add(A("CoachingFitness", "Fit", StaffColumnGroup.Coaching, visible: true, d: "Fitness"));
        all.Add(A("CoachingGoalkeeping", "GK", StaffColumnGroup.Coaching, visible: true, d: "Goalkeeping"));
        all.Add(A("CoachingPossession", "Pos", StaffColumnGroup.Coaching, visible: true, d: "Possession"));
        all.Add(A("CoachingTactical", "Tac", StaffColumnGroup.Coaching, visible: true, d: "Tactical"));
        all.Add(A("CoachingTechnical", "Tec", StaffColumnGroup.Coaching, visible: true, d: "Technical"));
        all.Add(A("CoachingSetPieces", "SP", StaffColumnGroup.Coaching, d: "Set Pieces"));
        all.Add(A("WorkingWithYoungsters", "WwY", StaffColumnGroup.Coaching, visible: true, d: "Working With Youngsters"));

        all.Add(A("Determination", "Det", StaffColumnGroup.Mental, visible: true, d: "Determination"));
        all.Add(A("Authority", "Aut", StaffColumnGroup.Mental, d: "Authority (Level of Discipline)"));
        all.Add(A("PeopleManagement", "PM", StaffColumnGroup.Mental, visible: true, d: "People Management (Man Management)"));
        all.Add(A("Motivating", "Mot", StaffColumnGroup.Mental, visible: true, d: "Motivating"));
        // Hidden columns stay in All, Find and IndexOf; only IsShownInNonCheat keeps them out of
        // the table when cheats are off.
        all.Add(A("MindGames", "MG", StaffColumnGroup.Mental, hidden: true, d: "Mind Games"));

        all.Add(A("TacticalKnowledge", "TK", StaffColumnGroup.Knowledge, visible: true, d: "Tactical Knowledge"));
        all.Add(A("JudgingPlayerAbility", "JPA", StaffColumnGroup.Knowledge, visible: true, d: "Judging Player Ability"));
        all.Add(A("JudgingPlayerPotential", "JPP", StaffColumnGroup.Knowledge, visible: true, d: "Judging Player Potential"));
        all.Add(A("JudgingPlayerData", "JPD", StaffColumnGroup.Knowledge, d: "Judging Player Data"));
        all.Add(A("JudgingStaffAbility", "JSA", StaffColumnGroup.Knowledge, d: "Judging Staff Ability"));
        all.Add(A("Negotiating", "Neg", StaffColumnGroup.Knowledge, d: "Negotiating"));

        all.Add(A("Physiotherapy", "Phy", StaffColumnGroup.Medical, d: "Physiotherapy"));
        all.Add(A("SportsScience", "SpS", StaffColumnGroup.Medical, d: "Sports Science"));

        // Every management-style column is hidden, which matches the "(hidden)" GroupLabel adds to
        // this group's heading.
        all.Add(A("BuyingPlayers", "Buy", StaffColumnGroup.Management, hidden: true, d: "Buying Players"));
        all.Add(A("HardnessOfTraining", "HoT", StaffColumnGroup.Management, hidden: true, d: "Hardness of Training"));
        all.Add(A("SquadRotation", "Rot", StaffColumnGroup.Management, hidden: true, d: "Squad Rotation"));
        all.Add(A("Versatility", "Ver", StaffColumnGroup.Management, hidden: true, d: "Versatility"));
        all.Add(A("Eccentricity", "Ecc", StaffColumnGroup.Management, hidden: true, d: "Eccentricity"));

        // The hidden groups: tactical style, board and personality.
        all.Add(A("StyleAttacking", "Atk", StaffColumnGroup.TacticalStyle, hidden: true, d: "Attacking"));
        // Some of these descriptions repeat coaching ones: StyleAttacking and CoachingAttacking
        // are both "Attacking", so their Labels match. Only the short Header and the group heading
        // tell them apart.
        all.Add(A("StyleDepth", "Dep", StaffColumnGroup.TacticalStyle, hidden: true, d: "Depth"));
        all.Add(A("StyleDirectness", "Dir", StaffColumnGroup.TacticalStyle, hidden: true, d: "Directness"));
        all.Add(A("StyleFlexibility", "Flx", StaffColumnGroup.TacticalStyle, hidden: true, d: "Flexibility"));
        all.Add(A("StyleLineOfEngagement", "LoE", StaffColumnGroup.TacticalStyle, hidden: true, d: "Line of Engagement"));
        all.Add(A("StylePhysicality", "Phs", StaffColumnGroup.TacticalStyle, hidden: true, d: "Physicality of Play"));
        all.Add(A("StyleTempo", "Tmp", StaffColumnGroup.TacticalStyle, hidden: true, d: "Tempo"));
        all.Add(A("StyleWidth", "Wid", StaffColumnGroup.TacticalStyle, hidden: true, d: "Width"));

        all.Add(A("Business", "Bus", StaffColumnGroup.Board, hidden: true, d: "Business"));
        all.Add(A("Interference", "Int", StaffColumnGroup.Board, hidden: true, d: "Interference"));
        all.Add(A("Patience", "Pat", StaffColumnGroup.Board, hidden: true, d: "Patience"));
        all.Add(A("Resources", "Res", StaffColumnGroup.Board, hidden: true, d: "Resources (wealth)"));

        // Personality uses Integer rather than the attribute helper. The value shows without a
        // decimal place, and without the Attribute format it is never passed to StaffAttribute
        // when cheats are off.
        all.Add(new StaffColumn("Adaptability", "Ada", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Adaptability", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Ambition", "Amb", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Ambition", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Loyalty", "Loy", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Loyalty", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Pressure", "Pre", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Pressure", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Professionalism", "Pro", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Professionalism", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Sportsmanship", "Spo", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Sportsmanship", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Temperament", "Tem", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Temperament", RangeMin: 1, RangeMax: 20));
        all.Add(new StaffColumn("Controversy", "Con", StaffColumnGroup.Personality, StaffColumnFormat.Integer, W, Hidden: true, Description: "Controversy", RangeMin: 1, RangeMax: 20));

        All = [.. all];

        // ToDictionary throws on a repeated key, and the comparer ignores case. A role or star
        // column whose name matches another column, even in a different case, fails the type
        // initializer.
        ByProperty = All.ToDictionary(c => c.Property, StringComparer.OrdinalIgnoreCase);

        // Same keys as ByProperty, mapped to position. With 80 columns, Name is 0 and a property
        // with no column gets 80 from IndexOf.
        Positions = All.Select((c, i) => (c.Property, i)).ToDictionary(e => e.Property, e => e.i, StringComparer.OrdinalIgnoreCase);

        // Kept in the order of All, so the default table shows identity, contract and ability
        // first, then Role CA, Best role and the visible coaching, mental and knowledge
        // attributes.
        DefaultProperties = All.Where(c => c.DefaultVisible).Select(c => c.Property).ToArray();

        // Takes every public property of StaffRow, without regard to case, so a property added to
        // StaffRow can be read by name through Value with no change here. A column whose Property
        // matches none of them reads null and shows empty.
        Properties = typeof(StaffRow).GetProperties().ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a 1-20 attribute column. The Attribute format gives one decimal place in Display and
    /// masking through StaffAttribute when cheats are off. Both visible and hidden default to
    /// false.
    /// </summary>
    private static StaffColumn A(string p, string h, StaffColumnGroup g, bool visible = false, bool hidden = false, string? d = null) =>
        new(p, h, g, StaffColumnFormat.Attribute, W, DefaultVisible: visible, Hidden: hidden, Description: d, RangeMin: 1, RangeMax: 20);

    private static readonly Dictionary<string, PropertyInfo> Properties;

    /// <summary>
    /// The short column headings for the training stars, by training category; an unknown category
    /// is its own heading.
    /// </summary>
    private static string StarHeader(string key) => key switch
    {
        "AttackingTactical" => "Att Tac",
        "AttackingTechnical" => "Att Tec",
        "DefendingTactical" => "Def Tac",
        "DefendingTechnical" => "Def Tec",
        "PossessionTactical" => "Pos Tac",
        "PossessionTechnical" => "Pos Tec",
        "Goalkeeping" => "GK",
        "Fitness" => "Fit",
        "SetPieces" => "SP",
        _ => key,
    };

    /// <summary>
    /// A group's heading in the picker and the results page.
    /// </summary>
    public static string GroupLabel(StaffColumnGroup group) => group switch
    {
        StaffColumnGroup.Roles => "Role CA",
        StaffColumnGroup.TrainingStars => "Training stars (FM26 model)",
        StaffColumnGroup.TacticalStyle => "Tactical style (hidden)",
        StaffColumnGroup.Board => "Board (hidden)",
        StaffColumnGroup.Personality => "Personality (hidden)",
        StaffColumnGroup.Management => "Management style (hidden)",
        _ => group.ToString(),
    };
}
