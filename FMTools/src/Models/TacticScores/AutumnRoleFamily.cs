/*
 * Role families for tactic scores; Generic is first, so unset reads Generic.
 */
namespace FMTools.Models.TacticScores;

public enum AutumnRoleFamily
{
    Generic,
    Goalkeeper,
    CentralDefender,
    DefensiveMidfielder,
    WingBack,
    WideAttacker,
    CentralMidfielder,
    Striker,
    AttackingMidfielder,
}
