/*
 * Lists the roles a central midfielder can take, six in possession and four out of possession,
 * creating new role objects on every property read.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;

public class CentralMidfielder : Position
{
    public override Role[] InPossessionRoles => 
    [
        new FMTools.Models.Roles.InPossession.CentralMidfielder(),
        new FMTools.Models.Roles.InPossession.WideCentralMidfielder(),
        new FMTools.Models.Roles.InPossession.ChannelMidfielder(),
        new MidfieldPlaymaker(),
        new AdvancedPlaymaker(),
        new FMTools.Models.Roles.InPossession.AttackingMidfielder()
    ];

    public override Role[] OutOfPossessionRoles => 
    [
        new FMTools.Models.Roles.OutOfPossession.WideCoveringCentralMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.CentralMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.PressingCentralMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.ScreeningCentralMidfielder()
    ];
}
