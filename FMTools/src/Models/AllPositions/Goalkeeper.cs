/*
 * Supplies three goalkeeper roles for each phase of play; the prefixed Goalkeeper entries name the
 * role types rather than this position class.
 */
using FMTools.Models.Roles.InPossession;
using FMTools.Models.Roles.OutOfPossession;

namespace FMTools.Models.AllPositions;
using Roles;

public class Goalkeeper : Position
{
    public override Role[] InPossessionRoles => [new BallPlayingGoalkeeper(), new NoNonsenseGoalkeeper(), new Roles.InPossession.Goalkeeper()];
    public override Role[] OutOfPossessionRoles => [new SweeperGoalkeeper(), new Roles.OutOfPossession.Goalkeeper(), new LineHoldingGoalkeeper()];
}
