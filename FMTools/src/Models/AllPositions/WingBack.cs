/*
 * Supplies four in-possession roles for the wing-back position, plus the same three
 * out-of-possession roles, in the same order, as the FullBack position.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;
using Roles;

public class WingBack : Position
{
    public override Role[] InPossessionRoles => [new Roles.InPossession.WingBack(), new InsideWingBack(), new AdvancedWingBack(), new PlaymakingWingBack()];
    public override Role[] OutOfPossessionRoles => [new PressingFullBack(), new Roles.OutOfPossession.FullBack(), new HoldingFullBack()];
}
