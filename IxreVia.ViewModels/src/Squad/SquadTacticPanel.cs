namespace IxreVia.ViewModels.Squad;

/// <summary>One phase of a planner formation panel: where the disc sits, which preset role it reads as, and that
/// role's FM on-screen name.</summary>
public sealed record SquadTacticPhase(string PositionTypeName, string RoleId, string FmRoleName, double Left, double Top);

/// <summary>One lineup the page supports: its label and its two team phases (in possession, out of possession).</summary>
public sealed record SquadTacticPanel(string Label, SquadTacticPhase InPossession, SquadTacticPhase OutOfPossession);
