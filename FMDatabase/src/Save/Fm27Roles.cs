/*
 * Maps a 64-bit role-flags value to role and duty names. The bits in DutyMask are cleared before
 * either role lookup and are the only bits Duty reads, so one flags value can carry a role and a
 * duty side by side. In- and out-of-possession roles use separate tables in which the same bit can
 * name different roles, so the caller must choose the method that matches how the flags were
 * stored.
 */
namespace FMDatabase.Save;

// In- and out-of-possession role names keyed by their role flag bit; the duty bits are masked off first.
public static class Fm27Roles
{
    /// <summary>
    /// Covers bits 21, 22, 23, 25, 26 and 34, and no key in either role table uses any of these
    /// bits.
    /// </summary>
    private const ulong DutyMask = 0x406E00000UL;

    /// <summary>
    /// The lookup needs exactly one listed role bit left after masking: flags 0x20 | 0x400000 give
    /// CentralMidfielder, while no role bit, or two role bits, give null.
    /// </summary>
    public static string? InPossession(ulong flags) => InPossessionRoles.GetValueOrDefault(flags & ~DutyMask);

    /// <summary>
    /// Reads the same flags through its own table, so 0x8 here is CentreBack where InPossession
    /// gives WingBack.
    /// </summary>
    public static string? OutOfPossession(ulong flags) => OutOfPossessionRoles.GetValueOrDefault(flags & ~DutyMask);

    /// <summary>
    /// Only a single duty bit gets a name: 0x400000 gives Support, but 0x400000 together with
    /// another masked bit such as 0x2000000 gives null.
    /// </summary>
    public static string? Duty(ulong flags) => (flags & DutyMask) switch
    {
        0x000200000 => "Defend",
        0x000400000 => "Support",
        0x000800000 => "Attack",
        _ => null
    };

    /// <summary>
    /// Keys are single bits; no key uses 0x100, 0x2000 or 0x400000000, so flags holding one of
    /// those alone give null.
    /// </summary>
    private static readonly Dictionary<ulong, string> InPossessionRoles = new()
    {
        [0x1] = "Goalkeeper",
        [0x2] = "CentreBack",
        [0x4] = "FullBack",
        [0x8] = "WingBack",
        [0x10] = "DefensiveMidfielder",
        [0x20] = "CentralMidfielder",
        [0x40] = "WideMidfielder",
        [0x80] = "Winger",
        [0x200] = "AttackingMidfielder",
        [0x400] = "DeepLyingForward",
        [0x800] = "CentreForward",
        [0x1000] = "BallPlayingGoalkeeper",
        [0x4000] = "AdvancedCentreBack",
        [0x8000] = "DeepLyingPlaymaker",
        [0x10000] = "BoxToBoxMidfielder",
        [0x20000] = "AdvancedPlaymaker",
        [0x40000] = "TargetForward",
        [0x80000] = "Poacher",
        [0x100000] = "CompleteForward",
        [0x1000000] = "BallPlayingCentreBack",
        [0x8000000] = "InsideForward",
        [0x10000000] = "BallWinningMidfielder",
        [0x20000000] = "NoNonsenseCentreBack",
        [0x40000000] = "DefensiveWinger",
        [0x80000000] = "ChannelForward",
        [0x100000000] = "FreeRole",
        [0x200000000] = "Anchor",
        [0x800000000] = "HalfBack",
        [0x1000000000] = "NoNonsenseFullBack",
        [0x2000000000] = "Enganche",
        [0x4000000000] = "AdvancedWingBack",
        [0x8000000000] = "Regista",
        [0x10000000000] = "FalseNine",
        [0x20000000000] = "SecondStriker",
        [0x40000000000] = "WideTargetForward",
        [0x80000000000] = "PlaymakingWinger",
        [0x100000000000] = "InsideWingBack",
        [0x200000000000] = "WideForward",
        [0x400000000000] = "BoxToBoxPlaymaker",
        [0x800000000000] = "Mezzala",
        [0x1000000000000] = "WideCentralMidfielder",
        [0x2000000000000] = "InsideWinger",
        [0x4000000000000] = "SegundoVolante",
        [0x8000000000000] = "WideCentreBack",
        [0x10000000000000] = "InsideFullBack",
        [0x20000000000000] = "NoNonsenseGoalkeeper",
        [0x40000000000000] = "OverlappingCentreBack",
        [0x80000000000000] = "PlaymakingWingBack",
        [0x100000000000000] = "ChannelMidfielder",
        [0x200000000000000] = "MidfieldPlaymaker"
    };

    /// <summary>
    /// Uses its own bit numbering; no key lies between 0x100000 and 0x8000000, so a lone 0x1000000
    /// here gives null.
    /// </summary>
    private static readonly Dictionary<ulong, string> OutOfPossessionRoles = new()
    {
        [0x1] = "Goalkeeper",
        [0x2] = "SweeperKeeper",
        [0x4] = "LineKeeper",
        [0x8] = "CentreBack",
        [0x10] = "StoppingCentreBack",
        [0x20] = "CoveringCentreBack",
        [0x40] = "WideCentreBack",
        [0x80] = "StoppingWideCentreBack",
        [0x100] = "CoveringWideCentreBack",
        [0x200] = "FullBack",
        [0x400] = "PressingFullBack",
        [0x800] = "HoldingFullBack",
        [0x1000] = "WingBack",
        [0x2000] = "PressingWingBack",
        [0x4000] = "HoldingWingBack",
        [0x8000] = "DefensiveMidfielder",
        [0x10000] = "DroppingDefensiveMidfielder",
        [0x20000] = "PressingDefensiveMidfielder",
        [0x40000] = "ScreeningDefensiveMidfielder",
        [0x80000] = "WideCoverDefensiveMidfielder",
        [0x100000] = "CentralMidfielder",
        [0x8000000] = "PressingCentralMidfielder",
        [0x10000000] = "ScreeningCentralMidfielder",
        [0x20000000] = "WideCoverCentralMidfielder",
        [0x40000000] = "AttackingMidfielder",
        [0x80000000] = "TrackingAttackingMidfielder",
        [0x100000000] = "CentralOutletAttackingMidfielder",
        [0x200000000] = "SplittingOutletAttackingMidfielder",
        [0x800000000] = "WideMidfielder",
        [0x1000000000] = "TrackingWideMidfielder",
        [0x2000000000] = "WideOutletWideMidfielder",
        [0x4000000000] = "Winger",
        [0x8000000000] = "TrackingWinger",
        [0x10000000000] = "InsideOutletWinger",
        [0x20000000000] = "WideOutletWinger",
        [0x40000000000] = "CentreForward",
        [0x80000000000] = "TrackingCentreForward",
        [0x100000000000] = "CentralOutletCentreForward",
        [0x200000000000] = "SplittingOutletCentreForward"
    };
}
