/*
 * Lists nine position instances in one shared array and defines the abstract base they are typed
 * as, which exposes separate in-possession and out-of-possession role arrays.
 */
namespace FMTools.Models;

public static class Positions {
    public static readonly Position[] All = [
        new AllPositions.Goalkeeper(),
        new AllPositions.CentralDefender(),
        new AllPositions.FullBack(),
        new AllPositions.WingBack(),
        new AllPositions.DefensiveMidfielder(),
        new AllPositions.CentralMidfielder(),
        new AllPositions.AttackingMidfielder(),
        new AllPositions.Winger(),
        new AllPositions.Striker()
    ];
}

public abstract class Position {
    public abstract Role[] InPossessionRoles { get; }
    public abstract Role[] OutOfPossessionRoles { get; }
}
