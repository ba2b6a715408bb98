/*
 * Immutable record grouping a position key, a role id and an integer minimum role fit.
 */
namespace IxreVia.ViewModels.Players;

public sealed record PlayerSearchScopeSnapshot(
    string PositionKey,
    string RoleId,
    int MinRoleFit);
