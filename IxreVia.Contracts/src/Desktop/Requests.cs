/*
 * Immutable records carry ability-trajectory and staff-projection requests and responses, with
 * optional members defaulting to null.
 */
namespace IxreVia.Contracts.Desktop;

// ── Ability & development trajectory ────────────────────────────────────

public sealed record TrajectoryRequest(
    IReadOnlyList<string> Attributes,
    ProjectionWirePlayer Player,
    int TargetAge,
    string? Playing = null,
    IReadOnlyList<string>? Seasons = null);

public sealed record TrajectoryResponse(
    IReadOnlyList<string> Attributes,
    IReadOnlyList<TrajectoryWirePoint> Path,
    int PeakAge,
    int PeakAbility,
    string? Model = null);

/// <summary>
/// Attributes is an int array, so record equality compares the array reference, not its contents.
/// </summary>
public sealed record TrajectoryWirePoint(
    int Age,
    int CurrentAbility,
    int[] Attributes);

// ── Staff projection ───────────────────────────────────────────────────

public sealed record StaffProjectionRequest(
    int GameEdition,
    int Seasons,
    IReadOnlyList<string> Attributes,
    IReadOnlyList<StaffProjectionWirePerson> People,
    IReadOnlyList<int>? Only = null)
{
    /// <summary>
    /// These records don't enforce either limit, so a request with more People or Seasons still
    /// constructs.
    /// </summary>
    public const int MaxPeople = 2000;
    public const int MaxSeasons = 10;
}
