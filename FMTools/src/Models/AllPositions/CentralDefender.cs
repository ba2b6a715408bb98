/*
 * Supplies the roles offered for the central defender position, six for when the team has the ball
 * and six for when it does not.
 */
namespace FMTools.Models.AllPositions;
using Roles;
using Models.Roles.InPossession;
using Models.Roles.OutOfPossession;

public class CentralDefender : Position
{
    /// <summary>
    /// Both role namespaces are imported and both contain CentreBack and WideCentreBack types, so
    /// those entries need a namespace prefix to avoid an ambiguous-name compile error.
    /// </summary>
    public override Role[] InPossessionRoles => [new BallPlayingCentreBack(), new AdvancedCentreBack(), new OverlappingCentreBack(), new NoNonsenseCentreBack(), new Roles.InPossession.CentreBack(), new Roles.InPossession.WideCentreBack()];
    public override Role[] OutOfPossessionRoles => [new StoppingWideCentreBack(), new StoppingCentreBack(), new Roles.OutOfPossession.WideCentreBack(), new CoveringCentreBack(), new Roles.OutOfPossession.CentreBack(), new CoveringWideCentreBack()];
}
