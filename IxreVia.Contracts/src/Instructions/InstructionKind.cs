namespace IxreVia.Contracts.Instructions;

/// <summary>What an instruction asks the host to do.</summary>
public enum InstructionKind
{
    /// <summary>
    /// Numbering starts at 2, so default 0 matches no kind, and the numbers must not change.
    /// </summary>
    Intake = 2,
    Legends = 3,
    Shortlists = 4,
    Sync = 5,
}
