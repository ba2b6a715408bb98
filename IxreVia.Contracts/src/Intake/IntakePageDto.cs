/*
 * Groups a snapshot, staged edits, instructions and legend options into one record; Capture
 * defaults to null when omitted.
 */
using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Intake;

public sealed record IntakePageDto(
    IntakeSnapshotDto Snapshot,
    IReadOnlyList<IntakeEditDto> Staged,
    IReadOnlyList<InstructionDto> Instructions,
    IReadOnlyList<LegendOptionDto> Legends,
    IntakeCaptureStateDto? Capture = null);
