namespace IxreVia.ViewModels.Squad;

/// <summary>One position option in a picker: the display name and the role id it sets. The display
/// name is what the option shows as text.</summary>
public sealed record SquadRoleOption(string DisplayName, string RoleId)
{
    /// <summary>
    /// Pickers that render items through ToString show the display name rather than the record's
    /// generated text.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>One role a specific slot can take: the position type's name and the role id.</summary>
public sealed record SquadSlotRoleChoice(string PositionTypeName, string RoleId);
