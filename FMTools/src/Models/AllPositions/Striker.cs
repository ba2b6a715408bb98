/*
 * Lists the roles a striker can take, six in possession and four out of possession; each property
 * read returns freshly built role objects.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;

public class Striker : Position
{
    public override Role[] InPossessionRoles => 
    [
        new Models.Roles.InPossession.FalseNine(),
        new DeepLyingForward(),
        new ChannelForward(),
        new FMTools.Models.Roles.InPossession.CentreForward(),
        new Poacher(),
        new TargetForward()
    ];

    public override Role[] OutOfPossessionRoles => 
    [
        new FMTools.Models.Roles.OutOfPossession.TrackingCentreForward(),
        new FMTools.Models.Roles.OutOfPossession.CentreForward(),
        new FMTools.Models.Roles.OutOfPossession.SplittingOutletCentreForward(),
        new FMTools.Models.Roles.OutOfPossession.CentralOutletCentreForward()
    ];
}
