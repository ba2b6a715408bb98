/*
 * Names the five states an instruction for the host can hold.
 */
namespace IxreVia.Contracts.Instructions;

/// <summary>An instruction's lifecycle.</summary>
public enum InstructionStatus
{
    Pending,
    Delivered,
    Applied,
    Failed,
    Cancelled,
}
