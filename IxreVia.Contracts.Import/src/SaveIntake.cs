using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

/// <summary>
/// What the save intake read from one save.
/// </summary>
public sealed record SaveIntakeSnapshot(
    SaveIntakeStage Stage,
    string SavePath,
    string SaveName,
    DateOnly? GameDate,
    uint CareerId,
    DateTime SaveStampUtc,
    IReadOnlyList<IntakeCandidate> PoolCandidates,
    IReadOnlyList<PostIntakePlayer> Players,
    string Explanation)
{
    /// <summary>
    /// A snapshot that found nothing -- no save open, the game still writing, a
    /// register that would not parse.
    /// </summary>
    /// <remarks>
    /// The other fields still travel: a failure is one thing the panel can say, and
    /// "the save you chose" is the thing it is failing about.
    /// </remarks>
    public static SaveIntakeSnapshot Nothing(
        SaveIntakeStage stage,
        string explanation,
        string savePath = "",
        string saveName = "",
        DateOnly? date = default,
        uint careerId = 0,
        DateTime stamp = default) =>
        new(stage, savePath, saveName, date, careerId, stamp,
            Array.Empty<IntakeCandidate>(), Array.Empty<PostIntakePlayer>(), explanation);
}

/// <summary>
/// One player in the save after the intake.
/// </summary>
/// <param name="Identity">The one fact shared with the eligibility answer.</param>
public sealed record PostIntakePlayer(IntakeIdentity Identity)
{
    /// <summary>
    /// These read through Identity and have no backing fields of their own. They always agree with
    /// it, and record equality rests on Identity alone. A change to what the eligibility answer
    /// carries reaches the intake with no copy to update.
    /// </summary>
    public uint Uid => Identity.Uid;
    public string Name => Identity.Name;
    public int CurrentAbility => Identity.CurrentAbility;
    public int PotentialAbility => Identity.PotentialAbility;
}

/// <summary>One row's worth of consequence, in the database's own atoms.</summary>
public sealed record SaveIntakeEdit(
    uint Uid,
    IntakeChange Change,
    uint? RenameFirstNameId = null,
    uint? RenameSurnameId = null);

/// <summary>
/// What a write produced. <see cref="BackupPath"/> is the copy that lets the
/// player undo it.
/// </summary>
public sealed record SaveIntakeApplyResult(
    string SavePath,
    string BackupPath,
    int EditCount,
    int Verified,
    IReadOnlyList<string> Notes);
