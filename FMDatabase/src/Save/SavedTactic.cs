/*
 * Holds one saved tactic: its name, two words of team instruction bits, and per-slot position,
 * role and instruction values for both phases.
 */
namespace FMDatabase.Save;

public sealed record SavedTacticSlot(
    uint InPossessionPosition, ulong InPossessionRole,
    ulong InPossessionInstructions, uint OutOfPossessionPosition,
    ulong OutOfPossessionRole, ulong OutOfPossessionInstructions,
    int OutOfPossessionSlot);

public sealed record SavedTactic(
    int Index, string Name, ulong TeamInstructionsLow,
    ulong TeamInstructionsHigh,
    IReadOnlyList<SavedTacticSlot> Slots)
{
    public byte Flags { get; init; }
    public bool IsPreset => Flags == 1;
}
