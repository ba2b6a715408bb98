/*
 * Player columns nest as blocks holding subgroups, subgroups holding position groups, and position
 * groups holding phase groups. Each level flattens everything below it into one Columns sequence,
 * keeping declaration order. Each property access builds a fresh lazy query.
 */
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

public sealed record PlayerColumnPositionGroup(
    string Key,
    string Name,
    PlayerColumn Headline,
    IReadOnlyList<PlayerColumn> Summary,
    IReadOnlyList<PlayerColumnPhaseGroup> Phases)
{
    public IEnumerable<PlayerColumn> Figures => new[] { Headline }.Concat(Summary);

    /// <summary>
    /// Columns lists the headline, then the summary, then every phase group's columns in phase
    /// order.
    /// </summary>
    public IEnumerable<PlayerColumn> Columns => Figures.Concat(Phases.SelectMany(phase => phase.Columns));

    public bool HasRoles => Phases.Count > 0;
}

public sealed record PlayerColumnSubgroup(
    string Name,
    IReadOnlyList<PlayerColumn> Overall,
    IReadOnlyList<PlayerColumnPositionGroup> Positions)
{
    public IEnumerable<PlayerColumn> Columns => Overall.Concat(Positions.SelectMany(position => position.Columns));

    public bool HasPositions => Positions.Count > 0;
}

public sealed record PlayerColumnBlock(
    PlayerColumnSection Section,
    string Name,
    IReadOnlyList<PlayerColumnSubgroup> Subgroups)
{
    public IEnumerable<PlayerColumn> Columns => Subgroups.SelectMany(subgroup => subgroup.Columns);

    /// <summary>
    /// True as soon as any column in the block has a non-Neutral phase; this walks the whole nested
    /// tree each time.
    /// </summary>
    public bool IsSplitByPhase => Columns.Any(column => column.Phase != PlayerColumnPhase.Neutral);

    public IEnumerable<PlayerColumn> InPhase(PlayerColumnPhase phase) => Columns.Where(column => column.Phase == phase);
}
