/*
 * Declares three values, Only, Add and Leave, with no other members or logic.
 */
namespace IxreVia.Application.Intake;

public enum PositionWrite { Only, Add, Leave }
