namespace FMDatabase.Save;
/// <summary>Result of a youth intake transplant.</summary>
/// <param name="OutputPath">The chosen output `.fm` path.</param>
public sealed record YouthIntakeResult(
    string OutputPath,
    YouthIntakePlan Plan,
    int EditsWritten,
    int EditsVerified,
    int FramesRewritten,
    long OutputBytes,
    string Log);
