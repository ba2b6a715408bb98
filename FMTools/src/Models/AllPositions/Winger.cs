/*
 * Lists the roles a winger can take, six in possession and seven out of possession, building new
 * role objects every time either property is read.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;

public class Winger : Position
{
    public override Role[] InPossessionRoles => 
    [
        new FMTools.Models.Roles.InPossession.Winger(),
        new FMTools.Models.Roles.InPossession.WideMidfielder(),
        new InsideWinger(),
        new PlaymakingWinger(),
        new WideForward(),
        new InsideForward()
    ];

    public override Role[] OutOfPossessionRoles => 
    [
        new FMTools.Models.Roles.OutOfPossession.TrackingWideMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.WideMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.WideOutletWideMidfielder(),
        new FMTools.Models.Roles.OutOfPossession.Winger(),
        new FMTools.Models.Roles.OutOfPossession.TrackingWinger(),
        new FMTools.Models.Roles.OutOfPossession.WideOutletWinger(),
        new FMTools.Models.Roles.OutOfPossession.InsideOutletWinger()
    ];
}
