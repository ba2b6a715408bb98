/*
 * Supplies five in-possession and five out-of-possession roles for the defensive midfield
 * position, building new role objects on every read.
 */
namespace FMTools.Models.AllPositions;
using Roles;
using Models.Roles.InPossession;
using Models.Roles.OutOfPossession;

public class DefensiveMidfielder : Position
{
    /// <summary>
    /// Without the prefix, DefensiveMidfielder would resolve to this enclosing position class
    /// instead of the role.
    /// </summary>
    public override Role[] InPossessionRoles => [new HalfBack(), new Roles.InPossession.DefensiveMidfielder(), new BoxToBoxMidfielder(), new BoxToBoxPlaymaker(), new DeepLyingPlaymaker()];
    public override Role[] OutOfPossessionRoles => [ new WideCoveringDefensiveMidfielder(), new PressingDefensiveMidfielder(), new Roles.OutOfPossession.DefensiveMidfielder(), new DroppingDefensiveMidfielder(), new ScreeningDefensiveMidfielder() ];
}
