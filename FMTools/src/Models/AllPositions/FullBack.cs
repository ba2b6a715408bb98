/*
 * Supplies five in-possession and three out-of-possession roles for the full-back position; both
 * role namespaces and this class share the FullBack name, hence the prefixes.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;
using Roles;

public class FullBack : Position
{
    public override Role[] InPossessionRoles => [new Roles.InPossession.WingBack(), new Roles.InPossession.FullBack(), new InsideFullBack(), new InsideWingBack(), new PlaymakingWingBack()];
    public override Role[] OutOfPossessionRoles => [new PressingFullBack(), new Roles.OutOfPossession.FullBack(), new HoldingFullBack()];
}
