using IxreVia.Contracts;
using FMTools.Models;
using FMTools.Models.AllPositions;
using FMTools.Suitability;
namespace FMScoring;
/// <summary>
/// FMTools.Models.Positions describes a role as attribute <i>names</i>. Scoring reads <i>values</i>, so this
/// class turns that description into the one thing the hot path can use: a distinct set of stored indices,
/// computed once, through ScoringAttributes.IndexOf.
/// </summary>
public static class RolePlaybook
{
    /// <summary>
    /// Column order of the position familiarity columns a score row reads.
    /// </summary>
    public static readonly string[] PositionColumns =
    {
        "PosGoalkeeper",
        "PosDefenderLeft",
        "PosDefenderCentre",
        "PosDefenderRight",
        "PosWingBackLeft",
        "PosWingBackRight",
        "PosDefensiveMidfielder",
        "PosMidfielderLeft",
        "PosMidfielderCentre",
        "PosMidfielderRight",
        "PosAttackingMidfielderLeft",
        "PosAttackingMidfielderCentre",
        "PosAttackingMidfielderRight",
        "PosStriker"
    };

    /// <summary>
    /// The position familiarity columns each score column key is built from.
    /// </summary>
    private static readonly Dictionary<string, string[]> FamiliaritySources = new(StringComparer.Ordinal)
    {
        ["GK"] = new[] { "PosGoalkeeper" },
        ["CB"] = new[] { "PosDefenderCentre" },
        ["FB"] = new[]
        {
            "PosDefenderLeft",
            "PosDefenderRight"
        },
        ["WB"] = new[]
        {
            "PosWingBackLeft",
            "PosWingBackRight"
        },
        ["DM"] = new[] { "PosDefensiveMidfielder" },
        ["CM"] = new[] { "PosMidfielderCentre" },
        ["AM"] = new[] { "PosAttackingMidfielderCentre" },
        ["W"] = new[]
        {
            "PosMidfielderLeft",
            "PosMidfielderRight",
            "PosAttackingMidfielderLeft",
            "PosAttackingMidfielderRight"
        },
        ["ST"] = new[] { "PosStriker" }
    };

    /// <summary>
    /// The FMTools position type each score column key is built on.
    /// </summary>
    private static readonly Dictionary<string, Type> PositionTypes =
        new(StringComparer.Ordinal)
        {
            ["GK"] = typeof(Goalkeeper),
            ["CB"] = typeof(CentralDefender),
            ["FB"] = typeof(FullBack),
            ["WB"] = typeof(WingBack),
            ["DM"] = typeof(DefensiveMidfielder),
            ["CM"] = typeof(CentralMidfielder),
            ["AM"] = typeof(AttackingMidfielder),
            ["W"] = typeof(Winger),
            ["ST"] = typeof(Striker)
        };

    public static IReadOnlyList<ScoredPositionGroup> Groups { get; }
    public static IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Any exception here surfaces as a TypeInitializationException on first use of RolePlaybook,
    /// and the type then stays unusable for the rest of the process. A roster mismatch therefore
    /// fails fast instead of scoring partially.
    /// </summary>
    static RolePlaybook()
    {
        var warnings = new List<string>();
        // Maps each column name to its index in PositionColumns, and a duplicated name would make
        // ToDictionary throw. For example "W" later resolves to 7, 9, 10 and 12, and "FB" to 1 and
        // 3.
        var columnIndex = PositionColumns.Select((name, index) => (name, index))
                                         .ToDictionary(pair => pair.name, pair => pair.index, StringComparer.Ordinal);
        var groups = new List<ScoredPositionGroup>(PlayerScoreColumns.Positions.Count);

        // The positions and their column keys and display names are IxreVia's roster; the attribute
        // definitions below are FMTools'. Walking the roster and finding the definition by type makes FMTools
        // the side to be reconciled.
        foreach (var position in PlayerScoreColumns.Positions)
        {
            // Only PositionTypes is checked here. A roster key missing from FamiliaritySources
            // fails with KeyNotFoundException when the group is built below.
            if (!PositionTypes.TryGetValue(position.Key, out var positionType))
            {
                throw new InvalidOperationException(
                    $"Score column key '{position.Key}' has no FMTools position mapped to it.");
            }

            // This matches on the exact runtime type, so a subclass of the mapped type is not
            // accepted. If several definitions share the type, the first one wins.
            var definition = Positions.All.FirstOrDefault(p => p.GetType() == positionType)
                ?? throw new InvalidOperationException(
                    $"FMTools no longer defines the '{positionType.Name}' position that score column key " +
                    $"'{position.Key}' is built on.");

            // Familiarity columns become indices into PositionColumns, in the order
            // FamiliaritySources lists them.
            groups.Add(new ScoredPositionGroup(
                position.Key,
                position.DisplayName,
                positionType.Name,
                Compile(position.Key, ScoringPhase.InPossession, definition.InPossessionRoles, warnings),
                Compile(position.Key, ScoringPhase.OutOfPossession, definition.OutOfPossessionRoles, warnings),
                FamiliaritySources[position.Key].Select(name => columnIndex[name]).ToArray()));
        }

        // Walking the roster cannot notice an FMTools position that the roster leaves out, but
        // comparing the counts does.
        if (groups.Count != Positions.All.Length)
        {
            throw new InvalidOperationException(
                $"FMTools defines {Positions.All.Length} position groups but only {groups.Count} have score " +
                $"columns. Add the missing one to {nameof(PlayerScoreColumns)}.{nameof(PlayerScoreColumns.Positions)}.");
        }

        // Published only after every check has passed.
        Groups = groups;
        Warnings = warnings;
    }

    /// <summary>
    /// Compiles one phase's roles of a position against the role columns declared for it. Every FMTools role
    /// must have a column, and every declared column must be filled by a role.
    /// </summary>
    static ScoredRole[] Compile(string positionKey, ScoringPhase phase, Role[] roles, List<string> warnings)
    {
        // Keyed by RoleId, which must equal the role type's short name. Two columns with the same
        // RoleId for one position and phase make ToDictionary throw.
        var definitions = PlayerScoreColumns.Roles
            .Where(role => role.PositionKey == positionKey && role.Phase == phase)
            .ToDictionary(role => role.RoleId, StringComparer.Ordinal);
        // Kept in FMTools' role order, not in column order.
        var scored = new ScoredRole[roles.Length];
        for (var i = 0; i < roles.Length; i++)
        {
            var role = roles[i];
            var roleType = role.GetType().Name;
            if (!definitions.TryGetValue(roleType, out var definition))
            {
                throw new InvalidOperationException(
                    $"FMTools' {positionKey} {phase} roles include '{roleType}', which has no score column. " +
                    $"Add it to {nameof(PlayerScoreColumns)}.{nameof(PlayerScoreColumns.Roles)}.");
            }

            // IxreVia's display name must stay exactly FMTools' name for the type.
            var name = DisplayNameFormatter.Humanize(roleType);
            if (!string.Equals(definition.DisplayName, name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Role '{roleType}' is displayed as '{name}' here and as '{definition.DisplayName}' by " +
                    $"{nameof(PlayerScoreColumns)}. The two name formatters have diverged.");
            }

            scored[i] = new ScoredRole(
                roleType,
                name,
                definition.Column,
                Resolve(role, role.PrimaryAttributes, AttributeTier.Primary, warnings),
                Resolve(role, role.SecondaryAttributes, AttributeTier.Secondary, warnings),
                Resolve(role, role.TertiaryAttributes, AttributeTier.Tertiary, warnings));
        }

        // The loop proves every role has a column. Equal counts prove the reverse, that no
        // declared column is left over.
        if (scored.Length != definitions.Count)
        {
            throw new InvalidOperationException(
                $"{definitions.Count} {positionKey} {phase} role columns are declared but FMTools defines " +
                $"{scored.Length} such roles. The unmatched columns would never be filled.");
        }

        return scored;
    }

    /// <summary>
    /// The distinct stored indices for one tier of a role's attribute list. An attribute that is not stored is
    /// reported in the warnings and left out.
    /// </summary>
    static int[] Resolve(Role role, string[] names, AttributeTier tier, List<string> warnings)
    {
        var indices = new List<int>(names.Length);
        // Distinct keeps first-occurrence order and drops repeats within this tier only. An
        // attribute repeated in another tier is resolved again there.
        foreach (var name in names.Distinct(StringComparer.Ordinal))
        {
            var index = ScoringAttributes.IndexOf(name);
            // A negative index means the name is not stored. This is only a warning, so a tier
            // with no stored attributes yields an empty array.
            if (index < 0)
            {
                warnings.Add($"{role.GetType().Name}: {tier.ToString()} attribute '{name}' is not a stored " +
                             "attribute and was excluded from scoring.");
                continue;
            }
            indices.Add(index);
        }
        return indices.ToArray();
    }
}
