namespace IxreVia.ViewModels.Squad;

using System.Collections.Generic;
using IxreVia.Contracts;

/// <summary>
/// One fixed on-pitch slot of a squad formation preview: a positional label plus
/// the position-type this formation thinks belongs there, and its percentage
/// position on the pitch image. Fixed per formation, unlike
/// <see cref="SquadSlot"/>'s roster slot.
/// </summary>
public sealed record SquadFormationSlot(string Label, string PositionTypeName, double Left, double Top);

/// <summary>
/// One named squad formation preview — a label plus a fixed spread of
/// <see cref="SquadFormationSlot"/>s, grouped by total defenders so a picker
/// can partition them.
/// </summary>
public sealed record SquadFormation(
    string Key,
    string Name,
    string Description,
    int Defenders,
    IReadOnlyList<SquadFormationSlot> Slots)
{
    /// <summary>The picker group this formation falls in, by defender count.</summary>
    public string GroupName => SquadFormations.GroupName(Defenders);

    /// <summary>
    /// Records otherwise print every member; returning Name lets a picker that shows items through
    /// ToString display the formation's name.
    /// </summary>
    public override string ToString() => Name;
}
