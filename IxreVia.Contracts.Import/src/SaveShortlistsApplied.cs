using System.Collections.Generic;
using IxreVia.Contracts.Shortlists;

namespace IxreVia.Contracts.Import;

/// <summary>
/// What an apply against a save's shortlists actually did.
/// </summary>
/// <param name="Snapshot">What's in the save now.</param>
/// <param name="BackupPath">Where the original save was taken aside to.</param>
/// <param name="Notes">Informational notes about the write.</param>
public sealed record SaveShortlistsApplied(
    SaveShortlistSnapshotDto Snapshot,
    string BackupPath,
    IReadOnlyList<string> Notes);
