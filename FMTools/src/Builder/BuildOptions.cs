/*
 * Pairs positions and roles with ids and display names; ToString returns the display name, so an
 * option rendered as text shows that name.
 */
using FMTools.Models;

namespace FMTools.Builder;

public sealed record BuildRoleOption(
    Role Role,
    string Id,
    string DisplayName)
{
    public override string ToString() => DisplayName;
}

public sealed record BuildPositionOption(
    Position Position,
    string Id,
    string DisplayName,
    string MatchEnginePositionKey,
    IReadOnlyList<BuildRoleOption> Roles)
{
    public override string ToString() => DisplayName;
}
