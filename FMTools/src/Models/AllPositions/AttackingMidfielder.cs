/*
 * Lists the roles an attacking midfielder can take, five in possession and four out of possession;
 * each property read builds new role objects.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;

public class AttackingMidfielder : Position
{
    public override Role[] InPossessionRoles => 
    [
        new AdvancedPlaymaker(),
        new ChannelMidfielder(),
        new SecondStriker(),
        new FreeRole(),
        new FMTools.Models.Roles.InPossession.AttackingMidfielder()
    ];

    public override Role[] OutOfPossessionRoles => 
    [
        new FMTools.Models.Roles.OutOfPossession.AttackingMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.TrackingAttackingMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.CentralOutletAttackingMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.SplittingOutletAttackingMidfielder()
    ];
}
