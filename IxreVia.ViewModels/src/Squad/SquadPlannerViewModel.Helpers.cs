using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.ViewModels.Players;
using IxreVia.Contracts.Shortlists;
using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// The squad planner: the formation's slots with current and next-season picks for each,
/// drawn from the squad and the shortlist.
/// </summary>
public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>
    /// The default formation: each slot's tactic position, slot type and place on the pitch.
    /// </summary>
    private static readonly (string Tactic, string Slot, double Left, double Top)[] FormationTemplate =
    [
        ("GK", "Goalkeeper", SquadFormations.KeeperDepth, 50),
        ("RB", "FullBack", SquadFormations.DefenceDepth, 86), ("RCB", "CentralDefender", SquadFormations.DefenceDepth, 62),
        ("LCB", "CentralDefender", SquadFormations.DefenceDepth, 38), ("LB", "FullBack", SquadFormations.DefenceDepth, 14),
        ("RM", "Winger", SquadFormations.MidfieldDepth, 86), ("RCM", "CentralMidfielder", SquadFormations.MidfieldDepth, 62),
        ("LCM", "CentralMidfielder", SquadFormations.MidfieldDepth, 38), ("LM", "Winger", SquadFormations.MidfieldDepth, 14),
        ("ST", "Striker", SquadFormations.ForwardDepth, 32), ("ST", "Striker", SquadFormations.ForwardDepth, 68)
    ];

    /// <summary>
    /// Web defaults write camelCase property names, match names case-insensitively when reading,
    /// and read numbers from JSON strings as well.
    /// </summary>
    private static readonly JsonSerializerOptions DocumentJson = new(JsonSerializerDefaults.Web);

    private static readonly string[] RowColumns =
    [
        "Age", "PositionSummary", "ClubName", "Surname", "CommonName", "CurrentAbility",
        "PotentialAbility", "DevelopmentScore", "SquadStatusName", "ContractExpiryDate",
        "ContractStartDate", "BestPosition", "BestPositionScore", "LeftFoot", "RightFoot",
        "AskingPriceGbp"
    ];

    /// <summary>
    /// Resolved once, when the type is first used, and shared by every planner instance; the same
    /// holds for the next field.
    /// </summary>
    private static readonly SquadStatColumn PitchFit = SquadStatColumns.Find("roleScore");

    private static readonly SquadStatColumn PitchEffectiveCa = SquadStatColumns.Find("effectiveCa");

    /// <summary>
    /// True for any id with no entry in _byUniqueId, including ids that were never loaded.
    /// </summary>
    private bool IsNotInSquad(long id) => !_byUniqueId.ContainsKey(id);

    /// <summary>
    /// Checked separately from the squad, so a player can be in the squad and still count as not
    /// shortlisted.
    /// </summary>
    private bool IsNotShortlisted(long id) => !_shortlistByUniqueId.ContainsKey(id);

    /// <summary>Squared straight-line distance between a point on the pitch and a tactic phase's position.</summary>
    internal static double DistanceSquared((double Left, double Top) at, SquadTacticPhase to)
        => ((at.Left - to.Left) * (at.Left - to.Left))
         + ((at.Top - to.Top) * (at.Top - to.Top));

    /// <summary>
    /// A player picked as a target for a slot, either now or as a youth target.
    /// </summary>
    private sealed record SignedTarget(string SlotKey, long UniqueId, bool IsYouthTarget);
}
