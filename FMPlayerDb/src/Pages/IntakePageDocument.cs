using IxreVia.Contracts.Import;
using IxreVia.Contracts.Intake;
using FMDatabase.Save;

namespace FMPlayerDb.Pages;

/// <summary>
/// The intake page’s whole input, as one named unit: the dated intake snapshot, the page snapshot
/// shown, the pool resolution and the club's nation id.
///
/// <para><c>ClubNationId</c> defaults to <c>0</c>.</para>
/// </summary>
public sealed record IntakePageDocument(
    SaveIntakeSnapshot Snapshot,
    IntakeSnapshotDto Page,
    IntakePoolResolution Resolution,
    int ClubNationId = 0);
