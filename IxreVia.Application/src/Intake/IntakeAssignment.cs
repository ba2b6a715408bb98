using FMTools;
using FMTools.Builder;
using FMTools.Models;

namespace IxreVia.Application.Intake;

public sealed record IntakeRename(string Name, uint FirstNameId, uint SurnameId);

/// <summary>
/// CanWritePositions defaults to true, so callers that omit it allow positions to be written.
/// </summary>
public sealed record IntakeDesignSpec(
    BuildPositionOption Position,
    BuildRoleOption Role,
    int PotentialAbility,
    int TargetRoleScore,
    double? MatchEngineTarget,
    MaturityChoice Maturity,
    PositionWrite PositionWrite,
    bool CanWritePositions = true);

/// <param name="Attributes">Effective CA.m_attributes bag, same length and vocabulary as the target.</param>
/// <param name="CurrentAbility">m_curr_ability, used as the ceiling on every projection.</param>
/// <param name="PositionBlock">The player's position tendencies text block.</param>
public sealed record IntakeDesignBuild(
    IntakeDesignSpec Spec,
    PlayerBuildResult Result,
    Dictionary<string, int> Attributes,
    int CurrentAbility,
    Dictionary<string, int> PositionBlock,
    bool WasHandTuned,
    List<string> Details)
{
    /// <summary>
    /// These read through to Spec instead of storing copies, so a build made with a new Spec via
    /// "with" reports that spec's values.
    /// </summary>
    public BuildPositionOption Position => Spec.Position;
    public BuildRoleOption Role => Spec.Role;
    public MaturityChoice Maturity => Spec.Maturity;
    public PositionWrite PositionWrite => Spec.PositionWrite;
}
